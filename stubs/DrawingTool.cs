// Stand-in for the NinjaTrader 8 host API (NinjaTrader.NinjaScript.DrawingTools): the drawing tool
// base class, its anchors and the hit-test helper. Its hooks are empty virtuals and its properties
// are plain ones that the host sets; anchors and hit tests work out their answers from their state.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using NinjaTrader.Cbi;
using NinjaTrader.Gui.Chart;

namespace NinjaTrader.NinjaScript.DrawingTools
{
	public enum DrawingState
	{
		Building,
		Normal,
		Editing,
		Moving
	}

	public class AttachedTo
	{
		public Instrument Instrument { get; set; }
	}

	public abstract class DrawingTool
	{
		public string Name { get; set; }

		public string Description { get; set; }

		public State State { get; set; }

		public abstract IEnumerable<ChartAnchor> Anchors { get; }

		public virtual object Icon
		{
			get { return null; }
		}

		public DrawingState DrawingState { get; set; }

		public bool IsLocked { get; set; }

		public bool IsSelected { get; set; }

		public bool IsVisible { get; set; }

		public bool IsInHitTest { get; set; }

		public int PanelIndex { get; set; }

		public AttachedTo AttachedTo { get; set; }

		public ChartAnchor InitialMouseDownAnchor { get; set; }

		public SharpDX.Direct2D1.RenderTarget RenderTarget { get; set; }

		public string Tag { get; set; }

		protected virtual void OnStateChange()
		{
		}

		public virtual Cursor GetCursor(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, Point point)
		{
			return null;
		}

		public virtual Point[] GetSelectionPoints(ChartControl chartControl, ChartScale chartScale)
		{
			return new Point[0];
		}

		public virtual void OnMouseDown(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint)
		{
		}

		public virtual void OnMouseMove(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint)
		{
		}

		public virtual void OnMouseUp(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint)
		{
		}

		public virtual void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
		}

		/// <summary>
		/// The anchor nearest to the point, if it lies within the sensitivity in pixels; else null.
		/// </summary>
		public ChartAnchor GetClosestAnchor(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, double sensitivity, Point point)
		{
			ChartAnchor closest = null;
			double closestDistance = sensitivity;

			foreach (ChartAnchor anchor in Anchors)
			{
				double distance = (anchor.GetPoint(chartControl, chartPanel, chartScale) - point).Length;

				if (distance <= closestDistance)
				{
					closest = anchor;
					closestDistance = distance;
				}
			}
			return closest;
		}

		// The stand-in holds no device resources to release.
		public void Dispose()
		{
		}
	}

	/// <summary>
	/// A point of a drawing tool: a chart slot (bar) and a price.
	/// </summary>
	public class ChartAnchor
	{
		private ChartAnchor moveStart;
		private double movedSlots;
		private double movedPrice;

		public bool IsEditing { get; set; }

		public DrawingTool DrawingTool { get; set; }

		public string DisplayName { get; set; }

		public double SlotIndex { get; set; }

		public double Price { get; set; }

		public Point GetPoint(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale)
		{
			return new Point(SlotIndex * chartControl.BarDistance, chartScale.GetYByValue(Price));
		}

		public void CopyDataValues(ChartAnchor target)
		{
			target.SlotIndex = SlotIndex;
			target.Price = Price;
		}

		/// <summary>
		/// Moves the anchor as far as the mouse has gone from the mouse-down anchor, less what
		/// earlier calls of the same move have already added.
		/// </summary>
		public void MoveAnchor(ChartAnchor initialMouseDownAnchor, ChartAnchor currentAnchor, ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, DrawingTool drawingTool)
		{
			if (initialMouseDownAnchor != moveStart)
			{
				moveStart = initialMouseDownAnchor;
				movedSlots = 0;
				movedPrice = 0;
			}

			double slots = currentAnchor.SlotIndex - initialMouseDownAnchor.SlotIndex;
			double price = currentAnchor.Price - initialMouseDownAnchor.Price;

			SlotIndex += slots - movedSlots;
			Price += price - movedPrice;
			movedSlots = slots;
			movedPrice = price;
		}
	}

	public static class MathHelper
	{
		/// <summary>
		/// Whether the point lies within the sensitivity in pixels of the segment from the anchor
		/// along the vector.
		/// </summary>
		public static bool IsPointAlongVector(Point point, Point anchor, Vector vector, double sensitivity)
		{
			Vector toPoint = point - anchor;
			double along = vector.LengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, (toPoint * vector) / vector.LengthSquared));

			return (toPoint - along * vector).Length <= sensitivity;
		}
	}
}
