// Stand-in for the NinjaTrader 8 host API (NinjaTrader.Data): bars, their periods and the
// trading-hours templates, holding what the host loads into them.
using System;
using System.Collections.Generic;

namespace NinjaTrader.Data
{
	public enum BarsPeriodType
	{
		Tick,
		Minute
	}

	public class BarsPeriod
	{
	}

	public class Bars
	{
		private readonly List<DateTime> times = new List<DateTime>();

		public bool IsFirstBarOfSession { get; set; }

		public void Add(DateTime time)
		{
			times.Add(time);
		}

		public DateTime GetTime(int barIndex)
		{
			return times[barIndex];
		}
	}

	public class TradingHours
	{
		public static TradingHours[] All { get; set; }

		public string Name { get; set; }
	}
}
