// Stand-in for the NinjaTrader 8 host API (NinjaTrader.Gui.Chart): the chart, its panels, its
// price scale and its visible bars, holding what the host sets and mapping bars and prices to
// pixels from that.
using System;
using System.Collections.Generic;
using NinjaTrader.Gui.NinjaScript;

namespace NinjaTrader.Gui.Chart
{
	public enum ScaleJustification
	{
		Right
	}

	public class ChartControl
	{
		public ChartControl()
		{
			ChartPanels = new List<ChartPanel>();
			Indicators = new List<IndicatorRenderBase>();
		}

		public List<ChartPanel> ChartPanels { get; private set; }

		public List<IndicatorRenderBase> Indicators { get; private set; }

		public SharpDX.Direct2D1.Brush SelectionBrush { get; set; }

		/// <summary>
		/// Pixels from one bar to the next.
		/// </summary>
		public float BarDistance { get; set; }

		// The stand-in charts one series, so its bar indices are the chart's slots, slot 0 at x 0.
		public int GetXByBarIndex(ChartBars chartBars, int barIndex)
		{
			return (int)Math.Round(barIndex * BarDistance);
		}
	}

	public class ChartScale
	{
		public double MaxValue { get; set; }

		public double MinValue { get; set; }

		public int Height { get; set; }

		// MaxValue is at the top (y 0) and MinValue at the bottom (y Height).
		public int GetYByValue(double value)
		{
			return (int)Math.Round((MaxValue - value) / (MaxValue - MinValue) * Height);
		}
	}

	public class ChartPanel
	{
		public int W { get; set; }

		public int H { get; set; }
	}

	public class ChartBars
	{
		public int FromIndex { get; set; }

		public int ToIndex { get; set; }
	}
}
