// Stand-in for the NinjaTrader 8 host API (NinjaTrader.Gui.NinjaScript and
// NinjaTrader.NinjaScript.Indicators): the indicator base class. Its hooks are empty virtuals and
// its properties are plain ones that the host sets; the host itself is not rebuilt here.
using System;
using NinjaTrader.Cbi;
using NinjaTrader.Code;
using NinjaTrader.Data;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.NinjaScript;

namespace NinjaTrader.Gui.NinjaScript
{
	public class IndicatorRenderBase
	{
	}
}

namespace NinjaTrader.NinjaScript.Indicators
{
	public class Indicator : IndicatorRenderBase
	{
		public string Name { get; set; }

		public string Description { get; set; }

		public State State { get; set; }

		public Calculate Calculate { get; set; }

		public bool IsOverlay { get; set; }

		public bool DisplayInDataBox { get; set; }

		public bool DrawOnPricePanel { get; set; }

		public bool DrawHorizontalGridLines { get; set; }

		public bool DrawVerticalGridLines { get; set; }

		public bool PaintPriceMarkers { get; set; }

		public ScaleJustification ScaleJustification { get; set; }

		public bool IsSuspendedWhileInactive { get; set; }

		public Instrument Instrument { get; set; }

		public BarsPeriod BarsPeriod { get; set; }

		public double TickSize
		{
			get { return Instrument.MasterInstrument.TickSize; }
		}

		public int BarsInProgress { get; set; }

		public int[] CurrentBars { get; set; }

		public Bars[] BarsArray { get; set; }

		/// <summary>
		/// The bars of the series now updating, or null before any are loaded.
		/// </summary>
		public Bars Bars
		{
			get { return BarsArray == null ? null : BarsArray[BarsInProgress]; }
		}

		public Series<double> Close { get; set; }

		public Series<double> High { get; set; }

		public Series<double> Low { get; set; }

		public Series<double> Volume { get; set; }

		public ChartControl ChartControl { get; set; }

		public ChartBars ChartBars { get; set; }

		public ChartPanel ChartPanel { get; set; }

		public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }

		public virtual string DisplayName
		{
			get { return Name; }
		}

		protected virtual void OnStateChange()
		{
		}

		protected virtual void OnBarUpdate()
		{
		}

		protected virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
		}

		/// <summary>
		/// Stands for the vendor's licence server, which cannot be reached here: it always refuses.
		/// </summary>
		protected void VendorLicense(string vendor, string product, string url, string email, object customLicense)
		{
			throw new InvalidOperationException(string.Format("No licence for {0} {1}: the licence server refused.", vendor, product));
		}

		// The host loads the series that these add; the stand-in loads no data.
		protected void AddDataSeries(BarsPeriodType barsPeriodType, int barsPeriodValue)
		{
		}

		protected void AddDataSeries(string instrumentName, BarsPeriod barsPeriod, string tradingHoursName)
		{
		}

		protected void Print(string text)
		{
			Output.Process(text, PrintTo.OutputTab1);
		}
	}
}
