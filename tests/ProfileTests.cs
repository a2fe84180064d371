using System;
using System.Collections.Generic;
using System.Reflection;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript.Indicators.ixvivik_studio;
using Xunit;

namespace VolumeProfile.Tests
{
	// Both files sum volume into a private nested Profile class, which loads under Mono where its
	// outer class does not, so these fill it and call it by reflection as GetVolumeProfile does.
	public class ProfileTests
	{
		private static readonly MasterInstrument CentTicks = new MasterInstrument { TickSize = 0.01 };

		// Four 0.01 ticks a row, as ProfileTickSize * TickSize gives it: not exact in binary.
		private static readonly double Row = 4 * CentTicks.TickSize;

		[Fact]
		public void IndicatorProfileFindsValueAreaAndNodeOnCentTicks()
		{
			object profile = Build("NinjaTrader.NinjaScript.Indicators.ixvivik_studio.SessionVolumeProfile+Profile");

			Call(profile, "GetPeaks", Row, 5, CentTicks);
			Call(profile, "SetValueArea", 68.0, Row, CentTicks);

			AssertValueAreaAndNode(profile);
		}

		[Fact]
		public void AnchoredProfileFindsValueAreaAndNodeOnCentTicks()
		{
			object profile = Build("NinjaTrader.NinjaScript.DrawingTools.ixvivik_studio.AnchoredVolumeProfile+Profile");

			Call(profile, "GetPeaks", Row, 5, CentTicks);
			Call(profile, "SetValueArea", Row, 68.0, CentTicks);

			AssertValueAreaAndNode(profile);
		}

		// Row keys as GetProfilePrice makes them: a multiple of the row, rounded to the tick.
		private static double Key(int row)
		{
			return CentTicks.RoundToTickSize(row * Row);
		}

		// Rows 100.00 to 101.24; volume rises by 5 a row to 100 at 100.60, then falls again.
		private static object Build(string typeName)
		{
			object profile = Activator.CreateInstance(typeof(SessionVolumeProfile.BarData).Assembly.GetType(typeName, true), true);
			var priceData = (Dictionary<double, double>)Field(profile, "PriceData");

			for (int row = 2500; row <= 2531; row++)
				priceData.Add(Key(row), 100 - 5 * Math.Abs(row - 2515));

			Set(profile, "MaxVolume", 100.0);
			Set(profile, "POCPrice", Key(2515));
			Set(profile, "MaxPrice", Key(2531));
			Set(profile, "MinPrice", Key(2500));
			return profile;
		}

		// 68% of the 1920 total is reached after eight rows on each side of the POC.
		private static void AssertValueAreaAndNode(object profile)
		{
			Assert.Equal(Key(2523), Field(profile, "VAHPrice"));
			Assert.Equal(Key(2507), Field(profile, "VALPrice"));
			Assert.Equal(new[] { Key(2515) }, (List<double>)Field(profile, "Peaks"));
		}

		private static object Field(object profile, string name)
		{
			return profile.GetType().GetField(name).GetValue(profile);
		}

		private static void Set(object profile, string name, double value)
		{
			profile.GetType().GetField(name).SetValue(profile, value);
		}

		private static void Call(object profile, string name, params object[] arguments)
		{
			profile.GetType().GetMethod(name).Invoke(profile, arguments);
		}
	}
}
