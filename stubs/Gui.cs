// Stand-in for the NinjaTrader 8 host API (NinjaTrader.Gui and NinjaTrader.Gui.Tools): strokes,
// brush serialisation, the property-editor attribute, the Direct2D helpers and the tool icon, as
// far as the files in src/ call them. WPF and SharpDX are the real libraries.
using System;
using System.Windows;
using System.Windows.Media;

namespace NinjaTrader.Gui
{
	public enum DashStyleHelper
	{
		Solid = (int)SharpDX.Direct2D1.DashStyle.Solid,
		DashDot = (int)SharpDX.Direct2D1.DashStyle.DashDot
	}

	public class Stroke
	{
		private readonly DashStyleHelper dashStyle;
		private SharpDX.Direct2D1.RenderTarget renderTarget;
		private SharpDX.Direct2D1.Brush brushDX;
		private SharpDX.Direct2D1.StrokeStyle strokeStyle;

		public Stroke(Brush brush, DashStyleHelper dashStyle, float width) : this(brush, dashStyle, width, 100)
		{
		}

		public Stroke(Brush brush, DashStyleHelper dashStyle, float width, int opacity)
		{
			Brush = brush;
			this.dashStyle = dashStyle;
			Width = width;
			Opacity = opacity;
		}

		public Brush Brush { get; set; }

		public float Width { get; set; }

		/// <summary>
		/// Percent, 0 to 100, applied to BrushDX.
		/// </summary>
		public int Opacity { get; set; }

		public SharpDX.Direct2D1.RenderTarget RenderTarget
		{
			get { return renderTarget; }
			set
			{
				if (value == renderTarget)
					return;

				// Device brushes and stroke styles belong to one render target, so they are made
				// anew for the next one.
				if (brushDX != null)
				{
					brushDX.Dispose();
					brushDX = null;
				}
				if (strokeStyle != null)
				{
					strokeStyle.Dispose();
					strokeStyle = null;
				}
				renderTarget = value;
			}
		}

		public SharpDX.Direct2D1.Brush BrushDX
		{
			get
			{
				if (brushDX == null && renderTarget != null)
					brushDX = Brush.ToDxBrush(renderTarget);
				if (brushDX != null)
					brushDX.Opacity = Opacity * 0.01f;
				return brushDX;
			}
		}

		public SharpDX.Direct2D1.StrokeStyle StrokeStyle
		{
			get
			{
				if (strokeStyle == null && renderTarget != null)
					strokeStyle = new SharpDX.Direct2D1.StrokeStyle(renderTarget.Factory, new SharpDX.Direct2D1.StrokeStyleProperties { DashStyle = (SharpDX.Direct2D1.DashStyle)dashStyle });
				return strokeStyle;
			}
		}
	}

	public static class Serialize
	{
		public static string BrushToString(Brush brush)
		{
			return new BrushConverter().ConvertToInvariantString(brush);
		}

		public static Brush StringToBrush(string value)
		{
			return (Brush)new BrushConverter().ConvertFromInvariantString(value);
		}
	}

	[AttributeUsage(AttributeTargets.Property)]
	public class PropertyEditorAttribute : Attribute
	{
		public PropertyEditorAttribute(string editorKey)
		{
			EditorKey = editorKey;
		}

		public string EditorKey { get; private set; }
	}

	public static class RenderExtensions
	{
		public static SharpDX.Direct2D1.Brush ToDxBrush(this Brush brush, SharpDX.Direct2D1.RenderTarget renderTarget)
		{
			Color color = ((SolidColorBrush)brush).Color;
			return new SharpDX.Direct2D1.SolidColorBrush(renderTarget, new SharpDX.Color(color.R, color.G, color.B, (byte)(color.A * brush.Opacity)));
		}

		public static SharpDX.Vector2 ToVector2(this Point point)
		{
			return new SharpDX.Vector2((float)point.X, (float)point.Y);
		}
	}
}

namespace NinjaTrader.Gui.Tools
{
	public static class Icons
	{
		// The host draws its tool icons itself; the stand-in names the icon.
		public static object DrawVolumeProfile
		{
			get { return "DrawVolumeProfile"; }
		}
	}
}
