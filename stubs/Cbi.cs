// Stand-in for the NinjaTrader 8 host API (NinjaTrader.Cbi): only the members that the files in
// src/ call. The host fills these in; nothing here connects to a broker or a data feed.
using System;

namespace NinjaTrader.Cbi
{
	public class Instrument
	{
		public string FullName { get; set; }

		public MasterInstrument MasterInstrument { get; set; }
	}

	public class MasterInstrument
	{
		public double TickSize { get; set; }

		public double RoundToTickSize(double price)
		{
			return Math.Round(price / TickSize, MidpointRounding.AwayFromZero) * TickSize;
		}
	}

	public class Connection
	{
		public static Connection PlaybackConnection { get; set; }

		public DateTime Now { get; set; }
	}

	public enum LogLevel
	{
		Information,
		Warning
	}
}
