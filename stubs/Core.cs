// Stand-in for the NinjaTrader 8 host API (NinjaTrader.Core and NinjaTrader.Code): the host's
// clock, its DirectWrite factory and its output window, as far as the files in src/ call them.
using System;
using NinjaTrader.NinjaScript;

namespace NinjaTrader.Core
{
	public static class Globals
	{
		private static SharpDX.DirectWrite.Factory directWriteFactory;

		public static DateTime Now
		{
			get { return DateTime.Now; }
		}

		public static DateTime MinDate
		{
			get { return DateTime.MinValue; }
		}

		public static SharpDX.DirectWrite.Factory DirectWriteFactory
		{
			get
			{
				if (directWriteFactory == null)
					directWriteFactory = new SharpDX.DirectWrite.Factory();
				return directWriteFactory;
			}
		}
	}
}

namespace NinjaTrader.Code
{
	public static class Output
	{
		// The host's output window has tabs; here each line names its tab on the console.
		public static void Process(string message, PrintTo printTo)
		{
			Console.WriteLine("[{0}] {1}", printTo, message);
		}
	}
}
