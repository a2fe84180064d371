// Stand-in for the NinjaTrader 8 host API (NinjaTrader.NinjaScript): the script states, the
// output tabs, the log and the price series, as far as the files in src/ call them.
using System;
using System.Collections.Generic;
using NinjaTrader.Cbi;

namespace NinjaTrader.NinjaScript
{
	public enum State
	{
		SetDefaults,
		Configure,
		DataLoaded,
		Terminated
	}

	public enum Calculate
	{
		OnBarClose
	}

	public enum PrintTo
	{
		OutputTab1,
		OutputTab2
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class NinjaScriptPropertyAttribute : Attribute
	{
	}

	public static class NinjaScript
	{
		public static void Log(string message, LogLevel logLevel)
		{
			Console.Error.WriteLine("{0}: {1}", logLevel, message);
		}
	}

	/// <summary>
	/// One value a bar, the newest last; the indexer counts bars back from the newest.
	/// </summary>
	public class Series<T>
	{
		private readonly List<T> values = new List<T>();

		public void Add(T value)
		{
			values.Add(value);
		}

		public T this[int barsAgo]
		{
			get { return values[values.Count - 1 - barsAgo]; }
		}
	}
}
