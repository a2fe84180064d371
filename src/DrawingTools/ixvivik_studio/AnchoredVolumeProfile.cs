/*
 * Sums per-bar price and volume data, read by reflection from a Session Volume Profile indicator
 * on the same chart, over the bar slots between two anchors, and draws the result as horizontal
 * volume rows. The mouse handlers move the tool through Building, Normal, Editing and Moving
 * states; when a build, drag or move ends, GetVolumeProfile rebuilds the Profile from the anchors'
 * slot indexes. OnRender looks for the indicator until it finds it and rebuilds a missing profile.
 * It then draws the anchor line, or a hint when no indicator was found, and then the rows, colored
 * by point of control and value area, with optional high volume node lines. GetBVD returns data
 * only after FindSessionVolumeProfile has stored the indicator and both field handles. The nested
 * Profile class holds the summed volume per price and computes peaks and the value area from it.
 */
#region Using declarations
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.Gui.NinjaScript;
using NinjaTrader.NinjaScript;
using SharpDX;
using NinjaTrader.NinjaScript.Indicators.ixvivik_studio;
using Factory = SharpDX.Direct2D1.Factory;
using Point = System.Windows.Point;
using TextAlignment = System.Windows.TextAlignment;
#endregion

namespace NinjaTrader.NinjaScript.DrawingTools.ixvivik_studio
{
	/// <summary>
	/// Keeps the anchors, the found indicator and the last built Profile between mouse and render
	/// callbacks; a mouse down in Normal state discards the profile, and it is rebuilt on mouse up
	/// or at the next render.
	/// </summary>
	public class AnchoredVolumeProfile : DrawingTool
	{
		#region Variables
		/// <summary>
		/// Pixel distance used by the hit tests for anchors and for the linking line.
		/// </summary>
		private const int			_cursorSensitivity = 15;
		/// <summary>
		/// Anchor dragged in Editing state; set in OnMouseDown, cleared in OnMouseUp, and compared
		/// with StartAnchor to choose the resize cursor.
		/// </summary>
		private ChartAnchor			_editingAnchor;
		/// <summary>
		/// Null until GetVolumeProfile gets data; OnRender calls GetVolumeProfile again on each
		/// render while it stays null.
		/// </summary>
		private Profile				_anchoredProfile;
		
		// 'AnchorLineStroke' Opacity variable
		private int					_anchorLineOpacity;
		
		// Session Volume Profile variables
		private object						_sessionVolumeProfile;
		/// <summary>
		/// Handle to the indicator's BVD field; GetBVD needs both this and the PriceData handle
		/// below, or it returns null.
		/// </summary>
		private FieldInfo					_fieldBVD;
		private FieldInfo					_fieldPriceData;
		#endregion

		#region Properties
		[Display(Order = 1)]
		public ChartAnchor StartAnchor
		{ get; set; }

		[Display(Order = 2)]
		public ChartAnchor EndAnchor
		{ get; set; }
		#endregion

		#region ChartAnchor
		/// <summary>
		/// Start comes first and End second; moving the tool applies MoveAnchor to both in this
		/// order.
		/// </summary>
		public override IEnumerable<ChartAnchor> Anchors { get { return new[] { StartAnchor, EndAnchor }; } }
		#endregion

		#region Icon
		public override object Icon { get { return Gui.Tools.Icons.DrawVolumeProfile; } }
		#endregion

		#region Properties: General
		[Display(GroupName = "Lines", Order = 20, Name = "Anchors Linking Line Style")]
		public Stroke AnchorLineStroke
		{ get; set; }
		#endregion

		#region Properties: Volume Profile
		/// <summary>
		/// Row height in ticks, turned into a price step by _profileTickSize; 4 ticks with a 0.25
		/// tick size gives rows 1.0 apart.
		/// </summary>
		[NinjaScriptProperty]
		[Display(GroupName = "Volume Profile", Order = 20, Name = "Row Height, ticks")]
		[Range(1, int.MaxValue)]
		public int ProfileTickSize
		{ get; set; }
		
		[NinjaScriptProperty]
		[Display(GroupName = "Volume Profile", Order = 30, Name = "Profile Width, pxl")]
		[Range(1, int.MaxValue)]
		public float ProfileWidth
		{ get; set; }
		
		[XmlIgnore]
		[Display(GroupName = "Volume Profile", Order	= 40, Name = "Profile Color")]
		public Brush ProfileColor
		{ get; set; }

		/// <summary>
		/// ProfileColor is XmlIgnore, so this string form is what carries the brush through save
		/// and load.
		/// </summary>
		[Browsable(false)]
		public string ProfileColorSerialize
		{
			get { return Serialize.BrushToString(ProfileColor); }
			set { ProfileColor = Serialize.StringToBrush(value); }
		}
		
		/// <summary>
		/// Rows get an opacity interpolated linearly between this minimum and the maximum, in
		/// proportion to volume over MaxVolume.
		/// </summary>
		[Display(GroupName = "Volume Profile", Order		= 41, Name = " > Min Opacity, %")]
		[Range(0, 100)]
		public float ProfileMinOpacity
		{ get; set; }

		[Display(GroupName = "Volume Profile", Order			= 42, Name	= " > Max Opacity, %")]
		[Range(0, 100)]
		public float ProfileMaxOpacity
		{ get; set; }

		[NinjaScriptProperty]
		[Display(GroupName = "Volume Profile", Order		= 50, Name = "Show Value Area")]
		public bool ShowValueArea
		{ get; set; }
				
		/// <summary>
		/// SetValueArea keeps adding rows while the running volume is at most total volume times
		/// this value times 0.01.
		/// </summary>
		[NinjaScriptProperty]
		[Display(GroupName = "Volume Profile", Order		= 51, Name = " > Value Area %")]
		[Range(0, 100)]
		public int ValueAreaRangePct
		{ get; set; }

		[XmlIgnore]
		[Display(GroupName = "Volume Profile", Order		= 52, Name = " > Color")]
		public Brush ValueAreaColor
		{ get; set; }

		[Browsable(false)]
		public string ValueAreaColorSerialize
		{
			get { return Serialize.BrushToString(ValueAreaColor); }
			set { ValueAreaColor = Serialize.StringToBrush(value); }
		}
		
		[Display(GroupName = "Volume Profile", Order		= 53, Name = " > POC Line Style")]
		public Stroke POCLineStyle
		{ get; set; }
		
		[Display(GroupName = "Volume Profile", Order		= 54, Name = " > VAH Line Style")]
		public Stroke VAHLineStyle
		{ get; set; }
						
		[Display(GroupName = "Volume Profile", Order		= 55, Name = " > VAL Line Style")]
		public Stroke VALLineStyle
		{ get; set; }

		[NinjaScriptProperty]
		[Display(GroupName = "Volume Profile", Order		= 60, Name = "Show High Volume Nodes")]
		public bool ShowPeaks
		{ get; set; }
						
		/// <summary>
		/// Number of rows a peak or valley must lead by before GetPeaks confirms it.
		/// </summary>
		[NinjaScriptProperty]
		[Display(GroupName = "Volume Profile", Order 		= 61, Name = " > Detection Strength")]
		[Range(1, int.MaxValue)]
		public int PeakStrength
		{ get; set; }
				
		[Display(GroupName = "Volume Profile", Order		= 62, Name = " > Line Style")]
		public Stroke PeakLineStyle
		{ get; set; }
		#endregion

		#region Properties
		/// <summary>
		/// Null while the tool is not attached, which makes _tickSize and _profileTickSize zero.
		/// </summary>
		private Instrument _instrument
		{
			get
			{
				if (AttachedTo == null)
					return null;
				return AttachedTo.Instrument;
			}
		}
		
		private double _tickSize
		{
			get
			{
				if (_instrument == null)
					return 0;
				return _instrument.MasterInstrument.TickSize;
			}
		}
		
		/// <summary>
		/// Row size in price units used by the render loop, GetPeaks and SetValueArea.
		/// </summary>
		private double _profileTickSize
		{
			get { return ProfileTickSize * _tickSize; }
		}
		#endregion

		#region OnStateChange
		protected override void OnStateChange()
		{
			if (State == NinjaTrader.NinjaScript.State.SetDefaults)
			{
				Description								= "";
				Name									= "Anchored Volume Profile";
				
				// Both anchors start in editing mode so the first two clicks in Building state
				// place them.
				StartAnchor								= new ChartAnchor { IsEditing = true, DrawingTool = this, DisplayName = "Start" };
				EndAnchor								= new ChartAnchor { IsEditing = true, DrawingTool = this, DisplayName = "End" };
				
				AnchorLineStroke						= new Stroke(Brushes.DarkBlue, DashStyleHelper.DashDot, 2);
				
				// Profile
				ProfileTickSize							= 4;
				ProfileWidth							= 180;
				ProfileColor							= Brushes.Silver;
				ProfileMinOpacity						= 36;
				ProfileMaxOpacity						= 69;
				ShowValueArea							= true;
				ValueAreaRangePct						= 68;
				ValueAreaColor							= Brushes.CornflowerBlue;
				POCLineStyle							= new Stroke(Brushes.Orange, DashStyleHelper.DashDot, 2);
				VAHLineStyle							= new Stroke(Brushes.CornflowerBlue, DashStyleHelper.DashDot, 2);
				VALLineStyle							= new Stroke(Brushes.CornflowerBlue, DashStyleHelper.DashDot, 2);
				ShowPeaks								= false;
				PeakStrength							= 10;
				PeakLineStyle							= new Stroke(Brushes.Gray, DashStyleHelper.Solid, 1, 50);
			}
			else if (State == NinjaTrader.NinjaScript.State.Terminated)
				Dispose();
		}
		#endregion

		#region GetCursor
		/// <summary>
		/// While a build, move or edit is under way the cursor depends only on the state; otherwise
		/// it hit tests the anchors, then the line. A null result means the pointer is not over the
		/// tool, which OnMouseDown relies on.
		/// </summary>
		public override Cursor GetCursor(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, Point point)
		{
			switch (DrawingState)
			{
				case DrawingState.Building:
					return Cursors.Pen;

				case DrawingState.Moving:
					if (IsLocked)
						return Cursors.No;
					return Cursors.SizeAll;

				case DrawingState.Editing:
					if (IsLocked)
						return Cursors.No;
					// The start anchor always gets the NESW resize cursor and the end anchor the
					// NWSE one, in both branches.
					if (_editingAnchor == StartAnchor)
						return Cursors.SizeNESW;
					return Cursors.SizeNWSE;
			}

			Point		startPoint = StartAnchor.GetPoint(chartControl, chartPanel, chartScale)
							,endPoint;
			Vector		startEnd;

			// Check if the mouse pointer position is hovering an anchor point
			ChartAnchor anchor = GetClosestAnchor(chartControl, chartPanel, chartScale, _cursorSensitivity, point);
			if (anchor != null)
			{
				// Return the cursor resize style of the anchor
				if (IsLocked)
					return null;
				if (anchor == StartAnchor)
					return Cursors.SizeNESW;
				return Cursors.SizeNWSE;
			}
			
			// Check if the mouse pointer position is hovering somewhere along the line segment
			endPoint = EndAnchor.GetPoint(chartControl, chartPanel, chartScale);
			startEnd = endPoint - startPoint;
			// Points farther than _cursorSensitivity pixels from the segment between the anchors
			// are not over the tool.
			if (MathHelper.IsPointAlongVector(point, startPoint, startEnd, _cursorSensitivity) == false)
				return null;

			if (!IsLocked)
				return Cursors.SizeAll;
			return Cursors.Arrow;
		}
		#endregion

		#region GetSelectionPoints
		/// <summary>
		/// Returns start, midpoint and end; anchors at (100,50) and (300,150) give a midpoint at
		/// (200,100).
		/// </summary>
		public override Point[] GetSelectionPoints(ChartControl chartControl, ChartScale chartScale)
		{
			ChartPanel	chartPanel		= chartControl.ChartPanels[PanelIndex];
			
			Point		startPoint		= StartAnchor.GetPoint(chartControl, chartPanel, chartScale)
						,endPoint		= EndAnchor.GetPoint(chartControl, chartPanel, chartScale)
						,midPoint		= new Point((startPoint.X + endPoint.X) / 2, (startPoint.Y + endPoint.Y) / 2);

			return new[] { startPoint, midPoint, endPoint };
		}
		#endregion

		#region MouseDown
		public override void OnMouseDown(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint)
		{
			Point												p;
			
			switch(DrawingState)
			{
				// The first click copies the point into both anchors, and OnMouseMove then moves
				// EndAnchor with the pointer. The second click fixes EndAnchor; once neither
				// anchor is editing, the tool goes to Normal and builds its profile.
				case DrawingState.Building:

					// Set the correct Init state for the starting and ending anchor
					if (StartAnchor.IsEditing)
					{
						dataPoint.CopyDataValues(StartAnchor);
						dataPoint.CopyDataValues(EndAnchor);
						StartAnchor.IsEditing					= false;
					}
					else if (EndAnchor.IsEditing)
					{
						dataPoint.CopyDataValues(EndAnchor);
						EndAnchor.IsEditing						= false;
					}

					if (!StartAnchor.IsEditing && !EndAnchor.IsEditing)
					{
						DrawingState							= DrawingState.Normal;
						IsSelected								= false;
						
						GetVolumeProfile();
					}
					break;

				// Each click re-searches the chart for the indicator and clears the profile, so
				// the next render rebuilds it.
				case DrawingState.Normal:

					// Find and load Session Volume Profile indicator on chart
					FindSessionVolumeProfile(chartControl);

					// Reset variable
					_anchoredProfile							= null;
					
					p = dataPoint.GetPoint(chartControl, chartPanel, chartScale);

					_editingAnchor = GetClosestAnchor(chartControl, chartPanel, chartScale, _cursorSensitivity, p);

					// Start editing the anchor under the mouse pointer
					if (_editingAnchor != null)
					{
						_editingAnchor.IsEditing				= true;
						DrawingState							= DrawingState.Editing;
						break;
					}

					// If no anchor is found, check if we are hovering on the line, if so, prepare to start moving the line based on mouse movements
					if (GetCursor(chartControl, chartPanel, chartScale, p) != null)
						DrawingState							= DrawingState.Moving;
					break;
			}
		}
		#endregion

		#region MouseMove
		public override void OnMouseMove(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint)
		{
			// A locked tool only follows the mouse while it is being built.
			if (IsLocked)
			{
				if (DrawingState != DrawingState.Building)
					return;
			}
			
			if (DrawingState == DrawingState.Building)
			{
				if (EndAnchor.IsEditing)
					dataPoint.CopyDataValues(EndAnchor);
				return;
			}	

			if (DrawingState == DrawingState.Editing && _editingAnchor != null)
			{
				dataPoint.CopyDataValues(_editingAnchor);
				return;
			}
			
			// MoveAnchor shifts each anchor by the pointer's offset from InitialMouseDownAnchor,
			// so both keep their spacing.
			if (DrawingState == DrawingState.Moving)
				foreach (ChartAnchor anchor in Anchors)
					anchor.MoveAnchor(InitialMouseDownAnchor, dataPoint, chartControl, chartPanel, chartScale, this);
		}
		#endregion

		#region MouseUp
		public override void OnMouseUp(ChartControl chartControl, ChartPanel chartPanel, ChartScale chartScale, ChartAnchor dataPoint)
		{
			// Ending a drag returns to Normal and rebuilds the profile from the anchors' new slot
			// indexes.
			if (DrawingState == DrawingState.Moving || DrawingState == DrawingState.Editing)
			{
				DrawingState											= DrawingState.Normal;

				GetVolumeProfile();
			}
						
			if (_editingAnchor != null)
				_editingAnchor.IsEditing				= false;
			_editingAnchor								= null;
		}
		#endregion
		
		#region OnRender
		public override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
			ChartPanel	chartPanel	= chartControl.ChartPanels[PanelIndex];

			// Until the indicator is found, every render searches for it again and builds the
			// profile as soon as it appears.
			if (_sessionVolumeProfile == null)
			{
				// Find and load Session Volume Profile indicator on chart
				FindSessionVolumeProfile(chartControl);

				if (_sessionVolumeProfile != null)
					GetVolumeProfile();
			}

			if (!IsVisible)
				return;
			
			if (_anchoredProfile == null)
				GetVolumeProfile();
				
			// The saved antialias mode is restored on each return path below.
			SharpDX.Direct2D1.AntialiasMode		oldAntialiasMode	= RenderTarget.AntialiasMode;
			RenderTarget.AntialiasMode			= SharpDX.Direct2D1.AntialiasMode.Aliased;

			Point		startPoint	= StartAnchor.GetPoint(chartControl, chartPanel, chartScale)
						,endPoint	= EndAnchor.GetPoint(chartControl, chartPanel, chartScale);

			POCLineStyle.RenderTarget	= RenderTarget;
			VAHLineStyle.RenderTarget	= RenderTarget;
			VALLineStyle.RenderTarget	= RenderTarget;
			PeakLineStyle.RenderTarget	= RenderTarget;
			AnchorLineStroke.RenderTarget	= RenderTarget;
			
			// The user's AnchorLineStroke opacity, restored right after the line is drawn
			_anchorLineOpacity				= AnchorLineStroke.Opacity;
			// Dim the opacity for these hints for better aesthethics
			AnchorLineStroke.Opacity			= IsSelected == false ? 10 : _anchorLineOpacity;
			
			// Helper lines: draw line from StartAnchor to EndAnchor
			RenderTarget.DrawLine(startPoint.ToVector2(), endPoint.ToVector2(), IsInHitTest ? chartControl.SelectionBrush : AnchorLineStroke.BrushDX, AnchorLineStroke.Width, AnchorLineStroke.StrokeStyle);
			AnchorLineStroke.Opacity			= _anchorLineOpacity;
			
			// Display hint text if Session Volume Profile indicator is NOT found
			if (_sessionVolumeProfile == null)
			{
				Point hintPoint = StartAnchor.GetPoint(chartControl, chartPanel, chartScale);

				using (SharpDX.Direct2D1.SolidColorBrush hintBrush = new SharpDX.Direct2D1.SolidColorBrush(RenderTarget, new SharpDX.Color(255, 140, 0, 200)))
				using (SharpDX.DirectWrite.TextFormat textFormat = new SharpDX.DirectWrite.TextFormat(NinjaTrader.Core.Globals.DirectWriteFactory, "Arial", 12))
				{
					RenderTarget.DrawText("Add 'Session Volume Profile' indicator to this chart", textFormat, new SharpDX.RectangleF((float) hintPoint.X + 5, (float) hintPoint.Y + 5, 400, 20), hintBrush);
				}
				RenderTarget.AntialiasMode	= oldAntialiasMode;
				return;
			}
			
			// While an anchor is dragged, only the linking line is drawn and the rows are hidden.
			bool editingAnchors		= Anchors.Any(a => a.IsEditing);
			if (editingAnchors)
			{
				RenderTarget.AntialiasMode	= oldAntialiasMode;
				return;
			}

			if (_anchoredProfile != null)
			{
				float				yLoc			= 0;

				// Rows are drawn downward from MaxPrice. Each row's height is the pixel distance
				// of one row size at that price. Each step is rounded to the tick, so the row
				// prices match the keys when the row size is not exact in binary.
				for (double price = _anchoredProfile.MaxPrice; price >= _anchoredProfile.MinPrice; price = _instrument.MasterInstrument.RoundToTickSize(price - _profileTickSize))
				{
					// Height is the pixel span from price to price plus one row, and y centers the
					// row on its price. After the first drawn row, top continues from the previous
					// row's bottom (yLoc), so rows stack without pixel gaps.
					float	y2p		= chartScale.GetYByValue(price)
							,y2		= chartScale.GetYByValue(price + _profileTickSize)
							,height	= y2p - y2
							,y		= chartScale.GetYByValue(price) - height / 2
							,top	= yLoc != 0 ? yLoc : y;

					// Skip rows out of drawing area
					if (top + height < 0 || top > chartPanel.H)
						continue;

					// Rows with no entry are given zero volume and draw nothing.
					double	volume			= _anchoredProfile.PriceData.ContainsKey(price) ? _anchoredProfile.PriceData[price] : 0;
					// Width is proportional to volume; 50 out of a MaxVolume of 200 at a width of
					// 180 gives 45 pixels.
					float	width			= ProfileWidth * (float) (volume / _anchoredProfile.MaxVolume);
					// Rows always start at the left-hand anchor, whichever anchor that is.
					float	x				= (float) Math.Min(startPoint.X, endPoint.X);
					
					if (volume > 0)
					{
						SharpDX.RectangleF rect		= new SharpDX.RectangleF(x, top, width, height);
						Brush brush					= ProfileColor;
						// With the defaults 36 and 69 and a volume ratio of 0.25, opacity is 36 +
						// 33 × 0.25 = 44.25 percent, scaled to 0.4425 for Direct2D below.
						float opacity				= (float) (ProfileMinOpacity + (ProfileMaxOpacity - ProfileMinOpacity) * (volume / _anchoredProfile.MaxVolume));

						if (ShowValueArea)
						{
							// Highlight POC
							if (price == _anchoredProfile.POCPrice)
							{
								brush		= POCLineStyle.Brush;
							}
							// Highlight Value Area
							else if (price >= _anchoredProfile.VALPrice && price <= _anchoredProfile.VAHPrice)
							{
								brush		= ValueAreaColor;
							}
						}

						// A new Direct2D brush is made for each row and disposed right after the
						// fill.
						SharpDX.Direct2D1.Brush	brushDx	= brush.ToDxBrush(RenderTarget);
						brushDx.Opacity					= opacity * .01f;
						RenderTarget.FillRectangle(rect, brushDx);
						brushDx.Dispose();

						// Marker lines span the full ProfileWidth whatever the row's own width.
						float	x2		= x + ProfileWidth
								,lineY	= top + height / 2;

						// Draw Volume Profile Point of Control
						if (ShowValueArea && price == _anchoredProfile.POCPrice)
							RenderTarget.DrawLine(new Vector2(x, lineY), new Vector2(x2, lineY), POCLineStyle.BrushDX, POCLineStyle.Width, POCLineStyle.StrokeStyle);
						// Draw Volume Profile Value Area High
						else if (ShowValueArea && price == _anchoredProfile.VAHPrice)
							RenderTarget.DrawLine(new Vector2(x, lineY), new Vector2(x2, lineY), VAHLineStyle.BrushDX, VAHLineStyle.Width, VAHLineStyle.StrokeStyle);
						// Draw Volume Profile Value Area Low
						else if (ShowValueArea && price == _anchoredProfile.VALPrice)
							RenderTarget.DrawLine(new Vector2(x, lineY), new Vector2(x2, lineY), VALLineStyle.BrushDX, VALLineStyle.Width, VALLineStyle.StrokeStyle);
						// Draw High Volume Nodes (HVN)
						else if (ShowPeaks && _anchoredProfile.Peaks.Contains(price))
							RenderTarget.DrawLine(new Vector2(x, lineY), new Vector2(x2, lineY), PeakLineStyle.BrushDX, PeakLineStyle.Width, PeakLineStyle.StrokeStyle);
					}

					// The next row starts at this row's bottom edge.
					yLoc								= top + height;
				}
			}

			RenderTarget.AntialiasMode					= oldAntialiasMode;
		}
		#endregion

		#region FindSessionVolumeProfile
		// Function to find Session Volume Profile indicator on chart
		void FindSessionVolumeProfile(ChartControl chartControl)
		{
			// The references are cleared first, so a failed search leaves _sessionVolumeProfile null
			// and OnRender shows the hint text instead.
			_sessionVolumeProfile	= null;
			_fieldBVD				= null;
			_fieldPriceData			= null;

			// Matches by full type name and keeps the first matching indicator with a BVD field.
			foreach (IndicatorRenderBase ind in chartControl.Indicators)
			{
				if (ind.GetType().FullName != "NinjaTrader.NinjaScript.Indicators.ixvivik_studio.SessionVolumeProfile")
					continue;

				Type type = ind.GetType();
				
				// FlattenHierarchy and NonPublic let a public or private instance BVD field be
				// found.
				FieldInfo fieldBVD = type.GetField("BVD", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);

				if (fieldBVD == null)
					continue;
				
				// If BarData or its PriceData field is missing, the indicator is still stored, so
				// no hint is shown, but GetBVD returns null and no profile is built.
				Type barData = type.GetNestedType("BarData", BindingFlags.Public | BindingFlags.NonPublic);
				
				FieldInfo fieldPriceData = null;
				
				if (barData != null)
				{
					fieldPriceData = barData.GetField("PriceData", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				}
				
				// Save Session Volume Profile indicator reference
				_sessionVolumeProfile	= ind;
				
				_fieldBVD			= fieldBVD;
				_fieldPriceData = fieldPriceData;
				
				return;
			}
		}
		#endregion
		
		#region Volume and Price data processing
		/// <summary>
		/// Builds a map from bar index to a copy of that bar's price to volume dictionary. It reads
		/// BVD as an IDictionary, casts its keys to int and reads each value's PriceData by
		/// reflection. It returns null when a handle is missing or BVD is null, and skips null
		/// bars.
		/// </summary>
		private Dictionary<int, Dictionary<double, double>> GetBVD()
		{
			if (_sessionVolumeProfile == null || _fieldBVD == null || _fieldPriceData == null)
				return null;

			try
			{
				object						bvd;
				Dictionary<int, Dictionary<double, double>>	result;

				bvd = _fieldBVD.GetValue(_sessionVolumeProfile);
				
				if (bvd == null)
				{
					result = null;
				}
				else
				{
					result = new Dictionary<int, Dictionary<double, double>>();
					
					// Each per-bar dictionary is copied, so later summing does not depend on the
					// indicator changing its data during enumeration. The indicator adds to it under
					// a lock on the same dictionary, so the copy is taken under that lock.
					lock (bvd)
					{
						foreach (object key in ((IDictionary)bvd).Keys)
						{
							object value = ((IDictionary)bvd)[key];
							if (value == null)
								continue;
						
							Dictionary<double, double> priceData = (Dictionary<double, double>)_fieldPriceData.GetValue(value);

							if (priceData != null)
								result[(int)key] = new Dictionary<double, double>(priceData);
						}
					}
				}
				
				return result;
			}
			catch (InvalidOperationException)
			{
			}

			return null;
		}

		/// <summary>
		/// On null data the previous _anchoredProfile is kept rather than replaced.
		/// </summary>
		private void GetVolumeProfile()
		{
			// Collect all saved price/volume data and add them up
			Dictionary<int, Dictionary<double, double>>			BVD			= GetBVD();

			if (BVD == null)
				return;
			
			_anchoredProfile				= new Profile();

			// Filter profile data for Anchored Volume Profile
			int		slotStart	= (int)Math.Min(StartAnchor.SlotIndex, EndAnchor.SlotIndex)
					,slotEnd	= (int)Math.Max(StartAnchor.SlotIndex, EndAnchor.SlotIndex);

			for (int i = slotStart; i <= slotEnd; i++)
			{
				if (BVD.ContainsKey(i))
				{
					foreach (KeyValuePair<double, double> pair in BVD[i])
					{
						if (_anchoredProfile.PriceData.ContainsKey(pair.Key))
							_anchoredProfile.PriceData[pair.Key]	= _anchoredProfile.PriceData[pair.Key] + pair.Value;	// Sum up volume data for a price
						else
							_anchoredProfile.PriceData.Add(pair.Key, pair.Value);

						// Only a strictly larger sum moves the POC, so on a tie the price reached
						// first keeps it.
						if (_anchoredProfile.MaxVolume == 0 || _anchoredProfile.PriceData[pair.Key] > _anchoredProfile.MaxVolume)
						{
							_anchoredProfile.MaxVolume			= _anchoredProfile.PriceData[pair.Key];
							_anchoredProfile.POCPrice			= pair.Key;
						}
						
						// Zero marks an unset bound, so the first price seen sets both MaxPrice
						// and MinPrice.
						_anchoredProfile.MaxPrice				= _anchoredProfile.MaxPrice == 0 ? pair.Key : Math.Max(_anchoredProfile.MaxPrice, pair.Key);
						_anchoredProfile.MinPrice				= _anchoredProfile.MinPrice == 0 ? pair.Key : Math.Min(_anchoredProfile.MinPrice, pair.Key);
					}
				}
			}

			// Calculate High Volume Nodes (HVN)
			_anchoredProfile.GetPeaks(_profileTickSize, PeakStrength, _instrument.MasterInstrument);
			
			// Calculate Value Area [High, Low]
			_anchoredProfile.SetValueArea(_profileTickSize, ValueAreaRangePct, _instrument.MasterInstrument);
		}
		#endregion

		#region Misc Methods
		/// <summary>
		/// Rounds a price up to the next multiple of the row size. With a row size of 1.0, 100.25
		/// leaves a remainder of 0.25 and becomes 101; with ProfileTickSize 1 the price is only
		/// rounded to the tick.
		/// </summary>
		private double GetRangeTickPrice(double price)
		{
			if (_instrument == null)
				return 0;
			
			if (ProfileTickSize == 1)
			{
				return _instrument.MasterInstrument.RoundToTickSize(price);
			}
		
			double	remainder			= price - (int)(price / _profileTickSize) * _profileTickSize;

			if (remainder > 0)
			{
				return _instrument.MasterInstrument.RoundToTickSize((int)Math.Ceiling(price / _profileTickSize) * _profileTickSize);
			}

			return _instrument.MasterInstrument.RoundToTickSize(price);
		}
		#endregion
		
		#region DEBUG: Print(), Profile class
		/// <summary>
		/// Writes a tagged, time-stamped line to Output tab 2, and also to the log when log is
		/// true, at warning level if warning is true.
		/// </summary>
		private void DebugMessage(string text, bool log = false, bool warning = false)
		{
			string tag	= string.Format("[{0}]", Tag);
			string time	= Now.ToString();

			if (log == true)
				NinjaTrader.NinjaScript.NinjaScript.Log(string.Format("{0} {1}", tag, text), (warning == false ? NinjaTrader.Cbi.LogLevel.Information : NinjaTrader.Cbi.LogLevel.Warning));
			
			NinjaTrader.Code.Output.Process(string.Format("{0} {1} : {2}", tag, time, text), NinjaTrader.NinjaScript.PrintTo.OutputTab2);
		}

		/// <summary>
		/// Uses the playback connection's time when one exists, else the platform clock.
		/// </summary>
		private DateTime Now
		{
			get { return Cbi.Connection.PlaybackConnection != null ? Cbi.Connection.PlaybackConnection.Now : Globals.Now; }
		}
	
		// Anchored Volume Profile data
		private class Profile
		{
			/// <summary>
			/// Keys are row prices and values the volume summed over the anchored bars.
			/// </summary>
			public Dictionary<double, double>					PriceData;
			
			/// <summary>
			/// Prices of the high volume nodes found by GetPeaks, checked by the render loop.
			/// </summary>
			public List<double>									Peaks;
			
			/// <summary>
			/// Largest summed row volume, the volume at POCPrice; used for row width, opacity and
			/// as the value area's starting total.
			/// </summary>
			public double										MaxVolume;
			public double										MaxPrice;
			public double										MinPrice;
			
			public double										POCPrice;
			public double										VAHPrice;
			public double										VALPrice;
			
			public Profile()
			{
				PriceData					= new Dictionary<double, double>();
				Peaks						= new List<double>();
			}

			/// <summary>
			/// Walks the rows from top to bottom, alternating between looking for a peak and a
			/// valley. A peak is confirmed when at least peakStrength rows have passed since the
			/// running maximum and more than twice peakStrength rows have been scanned in this
			/// phase. A valley is confirmed the same way from the running minimum. With a strength
			/// of 2, a peak needs 2 lower rows after it and at least 5 rows in its phase.
			/// </summary>
			public void GetPeaks(double profileTickSize, int peakStrength, MasterInstrument masterInstrument)
			{
				if (PriceData == null)
					return;

				double		peakPrice		= 0;
				double		maxVolume		= double.MinValue;
				int			rowsSinceMax	= 0;
				int			peakRows		= 0;
				double		minVolume		= double.MaxValue;
				int			rowsSinceMin	= 0;
				int			valleyRows		= 0;
				bool		searchPeak		= true;

				// Rows are walked from the highest price down in steps of the row size, each
				// rounded to the tick so that it matches the keys. Prices absent from PriceData
				// count as zero volume, so gaps act as valleys.
				for (double price = MaxPrice; price >= MinPrice; price = masterInstrument.RoundToTickSize(price - profileTickSize))
				{
					double	volume			= PriceData.ContainsKey(price) ? PriceData[price] : 0;

					if (searchPeak)
					{
						// Using >= means that, on a tie, the lower row becomes the peak. Resetting
						// the minimum here restarts valley tracking below the new maximum.
						if (volume >= maxVolume)
						{
							peakPrice			= price;
							maxVolume			= volume;
							rowsSinceMax		= 0;
							minVolume			= volume;
							rowsSinceMin		= 0;
							valleyRows			= 0;
						}
						else
						{
							// The sentinel check keeps rows before any maximum from being counted.
							if (maxVolume > double.MinValue)
								rowsSinceMax	+= 1;

							if (volume < minVolume)
							{
								minVolume		= volume;
								rowsSinceMin	= 0;
							}
							else if (minVolume < double.MaxValue)
								rowsSinceMin	+= 1;

							valleyRows			+= 1;
						}

						peakRows				+= 1;

						// Recording the peak switches to valley search and clears the peak
						// trackers for the next cycle.
						if (rowsSinceMax >= peakStrength && peakRows > peakStrength * 2)
						{
							Peaks.Add(peakPrice);

							searchPeak			= false;
							maxVolume			= double.MinValue;
							rowsSinceMax		= 0;
							peakRows			= 0;
						}
					}
					else
					{
						// A new or equal low moves the valley down and resets the peak trackers,
						// so the next peak is measured from this valley.
						if (volume <= minVolume)
						{
							minVolume			= volume;
							rowsSinceMin		= 0;
							maxVolume			= volume;
							rowsSinceMax		= 0;
							peakRows			= 0;
						}
						else
						{
							if (minVolume < double.MaxValue)
								rowsSinceMin	+= 1;

							if (volume > maxVolume)
							{
								peakPrice		= price;
								maxVolume		= volume;
								rowsSinceMax	= 0;
							}
							else if (maxVolume > double.MinValue)
								rowsSinceMax	+= 1;

							peakRows			+= 1;
						}

						valleyRows				+= 1;

						// Once a valley is confirmed, the search goes back to looking for a peak;
						// valleys themselves are not recorded.
						if (rowsSinceMin >= peakStrength && valleyRows > peakStrength * 2)
						{
							searchPeak			= true;
							minVolume			= double.MaxValue;
							rowsSinceMin		= 0;
							valleyRows			= 0;
						}
					}
				}
			}
			
			/// <summary>
			/// Grows the value area out from the POC one row at a time, each time taking the larger
			/// neighbor. With a total of 1000 and 68 percent the target is 680. Starting at a POC
			/// of 200, with 150 above and 120 below, the row above is added, giving 350. The loop
			/// runs while the total is at most the target, so the final total can pass it by the
			/// last row added.
			/// </summary>
			public void SetValueArea(double profileTickSize, double valueAreaRangePct, MasterInstrument masterInstrument)
			{
				double	totalVolume			= PriceData.Values.Sum(),
						runningTotalVol		= MaxVolume, // At the beginning, the running volume is the volume of the row with the POC
						vahPrice			= POCPrice,
						valPrice			= POCPrice;
				int		upIterator			= 1, // Counters that help to calculate VAH and VAL price levels
						downIterator		= 1;

				// Add the bigger of the next rows above and below until the value area percentage of the total volume is reached
				while (runningTotalVol <= totalVolume * valueAreaRangePct * 0.01)
				{
					double		price	= masterInstrument.RoundToTickSize(POCPrice + upIterator * profileTickSize),
								price2	= masterInstrument.RoundToTickSize(POCPrice - downIterator * profileTickSize);

					// Rows are looked up by exact double keys at POC plus or minus multiples of
					// the row size, rounded to the tick. A gap row with no entry stops that side,
					// and if both neighbours are missing the loop ends early even below the target.
					if (PriceData.ContainsKey(price) && PriceData.ContainsKey(price2))
					{
						// If VAH level volume is bigger than VAL level volume, estimate new VAH price
						if (PriceData[price] > PriceData[price2])
						{
							runningTotalVol			= runningTotalVol + PriceData[price];
							vahPrice				= price;
							upIterator				+= 1;
						}
						// If VAL level volume is bigger than VAH level volume, estimate new VAL price
						else if (PriceData[price] < PriceData[price2])
						{
							runningTotalVol			= runningTotalVol + PriceData[price2];
							valPrice				= price2;
							downIterator			+= 1;
						}
						// Otherwise estimate both same time
						else
						{
							runningTotalVol			= runningTotalVol + PriceData[price];
							vahPrice				= price;
							upIterator				+= 1;

							runningTotalVol			= runningTotalVol + PriceData[price2];
							valPrice				= price2;
							downIterator			+= 1;
						}
					}
					else if (PriceData.ContainsKey(price))
					{
						runningTotalVol			= runningTotalVol + PriceData[price];
						vahPrice				= price;
						upIterator				+= 1;
					}
					else if (PriceData.ContainsKey(price2))
					{
						runningTotalVol			= runningTotalVol + PriceData[price2];
						valPrice				= price2;
						downIterator			+= 1;
					}
					else
						break;
				}
					
				VAHPrice							= vahPrice;
				VALPrice							= valPrice;
			}

			/// <summary>
			/// Writes the text unchanged to Output tab 2.
			/// </summary>
			private void Print(string text)
			{
				NinjaTrader.Code.Output.Process(string.Format("{0}", text), NinjaTrader.NinjaScript.PrintTo.OutputTab2);
			}
		}
		#endregion
	}
}
