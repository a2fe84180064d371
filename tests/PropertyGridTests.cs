/*
 * Checks the session profile indicator's two property-grid converters against the text the grid
 * shows. The second test writes the static TradingHours.All, which later readers of that list then
 * see.
 */
using System;
using System.ComponentModel;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators.ixvivik_studio;
using Xunit;

namespace VolumeProfile.Tests
{
	// Under Mono only the indicator's nested types load (its Brush fields need PresentationCore),
	// so these drive the two property-grid converters directly, as the grid does.
	public class PropertyGridTests
	{
		[Fact]
		public void DisplayModeIsChosenByItsDescription()
		{
			var converter = new SessionVolumeProfile.EnumDescriptionConverter(typeof(SessionVolumeProfile.DISPLAY_MODE));
			// Paired by index with Enum.GetValues, which orders by underlying value, so reordering
			// the enum means reordering this array.
			string[] texts = { "Every Session", "Current Session", "Previous Session", "Current Week", "Previous Week", "Off" };
			var modes = (SessionVolumeProfile.DISPLAY_MODE[])Enum.GetValues(typeof(SessionVolumeProfile.DISPLAY_MODE));

			Assert.Equal(texts, converter.GetStandardValues(null).Cast<string>());
			for (int i = 0; i < texts.Length; i++)
			{
				Assert.Equal(modes[i], converter.ConvertFrom(null, null, texts[i]));
				Assert.Equal(texts[i], converter.ConvertTo(null, null, modes[i], typeof(string)));
			}
		}

		[Fact]
		public void SessionHoursOffersCurrentThenEveryTemplate()
		{
			var converter = new SessionVolumeProfile.TradingHoursConverter();
			TradingHours.All = new[] { new TradingHours { Name = "US Equities RTH" }, new TradingHours { Name = "CME US Index Futures ETH" } };

			// A null context yields no list; the stub context below is enough to get one.
			Assert.Null(converter.GetStandardValues(null));
			Assert.Equal(new[] { "<Current>", "US Equities RTH", "CME US Index Futures ETH" }, converter.GetStandardValues(new GridContext()).Cast<string>());
		}

		/// <summary>
		/// Gives null or a no-op for every member, so the converter sees a non-null context with no
		/// instance or property.
		/// </summary>
		private class GridContext : ITypeDescriptorContext
		{
			public IContainer Container { get { return null; } }

			public object Instance { get { return null; } }

			public PropertyDescriptor PropertyDescriptor { get { return null; } }

			public bool OnComponentChanging() { return true; }

			public void OnComponentChanged() { }

			public object GetService(Type serviceType) { return null; }
		}
	}
}
