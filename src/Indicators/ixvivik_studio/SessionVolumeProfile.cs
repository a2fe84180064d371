/*
 * Builds volume-at-price profiles from a 1-tick or 1-minute secondary series and draws them as
 * horizontal histograms on the price panel. OnBarUpdate puts each secondary bar's volume into rows
 * of ProfileTickSize ticks, stored per primary bar index in BVD. When the session-boundary series
 * updates, it opens a new SessionData at each session start and folds the closed primary bar's
 * rows into it. OnRender asks GetVolumeProfile for the profile matching the display mode, which
 * sums per-bar or per-session rows and then computes high-volume nodes and the value area;
 * DrawChartProfile paints the rows from the top down. BVD is also the lock shared by the update
 * and render paths, so it must exist (DataLoaded) before any bar is processed.
 */
#region Using declarations
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using SharpDX;
using DashStyleHelper = NinjaTrader.Gui.DashStyleHelper;
#endregion
//This namespace holds Indicators in this folder and is required. Do not change it. 
namespace NinjaTrader.NinjaScript.Indicators.ixvivik_studio 

{
	/// <summary>
	/// Overlay indicator. The volume data lives in BVD and _sessions, filled during bar updates and
	/// read during rendering under the same lock.
	/// </summary>
	public class SessionVolumeProfile : Indicator
	{

        #region Parameters

		// GroupName = "Parameters":

        [Browsable(false)]
        [XmlIgnore()]
		public Dictionary<int, BarData> BVD;
		
		/// <summary>
		/// Row height in price units, ProfileTickSize times TickSize. Example: 4 ticks on a 0.25
		/// tick gives 1.0. Set in DataLoaded, when TickSize is known.
		/// </summary>
		private double _profileTickSize;
        /// <summary>
        /// Sessions in the order they began, oldest first. An entry is appended only when the
        /// session series reports the first bar of a session.
        /// </summary>
        private List<SessionData> _sessions;
		
		private Dictionary<double, double> _profile;
        /// <summary>
        /// ToIndex of the right edge when _chartProfile was last built in the single-profile modes.
        /// Rendering rebuilds the profile only when this value differs from the current ToIndex.
        /// </summary>
        private int _lastBarIdx;
        private double _profileMaxVolume;
        private double _profileMaxPrice;
        private double _profileMinPrice;
        private double _profilePOCPrice;
        private double _profileVAHPrice;
        private double _profileVALPrice;
        private List<double> _peaks;
        /// <summary>
        /// The profile most recently built by OnRender. DrawChartProfile reads it, so OnRender must
        /// assign it before each draw call.
        /// </summary>
        private Profile _chartProfile;

        /// <summary>
        /// Index of the series whose session starts split the data. It is 0 (the primary series)
        /// for "&lt;Current&gt;", or 2, the series added with the chosen trading hours.
        /// </summary>
        private int _sessionBars;

        [Display(GroupName = "Parameters", Order = 10, Name = "Volume Data Source")]
        public SOURCE Source {get; set;}

        /// <summary>
        /// The dropdown offers "&lt;Current&gt;" or a trading hours template name.
        /// "&lt;Current&gt;" keeps session boundaries on the primary bars and adds no extra series.
        /// </summary>
        [TypeConverter(typeof(TradingHoursConverter))]
        [Display(GroupName = "Parameters", Order = 20, Name = "Session Hours")]
        public string SessionHours {get; set;}

        /// <summary>
        /// The display strings come from the Description attributes of DISPLAY_MODE through
        /// EnumDescriptionConverter.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [TypeConverter(typeof(EnumDescriptionConverter))]
        [PropertyEditor("NinjaTrader.Gui.Tools.StringStandardValuesEditorKey")]
        [Display(GroupName = "Parameters", Order = 21, Name = "Display Mode")]
        public DISPLAY_MODE DisplayMode {get; set;}

        /// <summary>
        /// Number of instrument ticks merged into one profile row. It must be at least 1, because
        /// GetProfilePrice divides by the resulting row size.
        /// </summary>
        [Display(GroupName = "Parameters", Order = 30, Name = "Row Height, ticks")]
        [Range(1, int.MaxValue)]
        public int ProfileTickSize {get; set;}

        [Display(GroupName = "Parameters", Order = 40, Name = "Profile Alignment")]
        public ALIGNMENT ProfileAlignment {get; set;}

        /// <summary>
        /// Pixel width given to the row with the largest volume. Other rows scale linearly, so a
        /// row with half the maximum volume gets half this width.
        /// </summary>
        [Display(GroupName = "Parameters", Order = 41, Name = "Profile Width, px")]
        [Range(1, int.MaxValue)]
        public float ProfileWidth {get; set;}

        [XmlIgnore]
        [Display(GroupName = "Parameters", Order = 50, Name = "Profile Color")]
        public Brush ProfileColor {get; set;}

        /// <summary>
        /// Brushes cannot be saved directly, so the brush is stored as a string in the saved
        /// workspace and rebuilt from it on load.
        /// </summary>
        [Browsable(false)]
        public string ProfileColorSerialize
        {
            get { return Serialize.BrushToString(ProfileColor); }
            set { ProfileColor = Serialize.StringToBrush (value); }
        }

        /// <summary>
        /// Row opacity is interpolated between the minimum and maximum percentages by the row's
        /// share of the largest row volume.
        /// </summary>
        [Display(GroupName = "Parameters", Order = 51, Name = " > Min Opacity, %")]
        [Range(0, 100)]
        public float ProfileMinOpacity {get; set;}

        [Display(GroupName = "Parameters", Order = 52, Name = " > Max Opacity, %")]
        [Range(0, 100)]
        public float ProfileMaxOpacity {get; set;}

        [NinjaScriptProperty]
        [Display(GroupName = "Parameters", Order = 60, Name = "Show Value Area")]
        public bool ShowValueArea {get; set;}

        [NinjaScriptProperty]
        [Display(GroupName = "Parameters", Order = 61, Name = " > Value Area %")]
        [Range(0, 100)]
        public int ValueAreaRangePct {get; set;}

        [XmlIgnore]
        [Display(GroupName = "Parameters", Order = 62, Name = " > Color")]
        public Brush ValueAreaColor {get; set;}

        [Browsable(false)]
        public string ValueAreaColorSerialize
        {
            get { return Serialize.BrushToString(ValueAreaColor); }
            set { ValueAreaColor = Serialize.StringToBrush (value); }
        }

        [Display(GroupName = "Parameters", Order = 63, Name = " > POC Line Style")]
        public Stroke POCLineStyle { get; set; }

        [Display(GroupName = "Parameters", Order = 64, Name = " > VAH Line Style")]
        public Stroke VAHLineStyle { get; set; }

        [Display(GroupName = "Parameters", Order = 65, Name = " > VAL Line Style")]
        public Stroke VALLineStyle { get; set; }

        [NinjaScriptProperty]
        [Display(GroupName = "Parameters", Order = 70, Name = "Show High Volume Nodes")]
        public bool ShowPeaks {get; set;}

        [NinjaScriptProperty]
        [Display(GroupName = "Parameters", Order = 71, Name = " > Detection Strength")]
        [Range(1, int.MaxValue)]
        public int PeakStrength {get; set;}

        [Display(GroupName = "Parameters", Order = 72, Name = " > Line Style")]
        public Stroke PeakLineStyle { get; set; }

        #endregion

		#region OnStateChange

		/// <summary>
		/// SetDefaults fills parameter defaults. Configure adds the secondary series. DataLoaded
		/// creates the shared collections and the row size, before any OnBarUpdate call.
		/// </summary>
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults)
			{
				Name                                    = "Session Volume Profile";
				Description                             = "Session-based Volume Profile with left/right anchoring. 6 display modes, POC, VAH/VAL, HVN detection.";
                Calculate                               = Calculate.OnBarClose;

				IsOverlay                               = true;
				DisplayInDataBox                        = true;
				DrawOnPricePanel                        = true;
				DrawHorizontalGridLines                 = true;
				DrawVerticalGridLines                   = true;
				PaintPriceMarkers                       = true;
				ScaleJustification                      = ScaleJustification.Right;
				IsSuspendedWhileInactive                = true;

                VendorLicense("ixvivikstudio", "SessionVolumeProfile", "https://vendor.example/", "support@vendor.example", null);

                Source                                  = SOURCE.Minutes;
                DisplayMode                             = DISPLAY_MODE.PreviousSession;
                SessionHours                            = "<Current>";
                ProfileTickSize                         = 4;
                ProfileAlignment                        = ALIGNMENT.Left;
                ProfileWidth                            = 180;
                ProfileColor                            = Brushes.Silver;
                ProfileMinOpacity                       = 36;
                ProfileMaxOpacity                       = 69;
                ShowValueArea                           = true;
                ValueAreaRangePct                       = 68;
                ValueAreaColor                          = Brushes.CornflowerBlue;

                POCLineStyle = new Stroke(Brushes.Orange, DashStyleHelper.DashDot, 2);
                VAHLineStyle = new Stroke(Brushes.CornflowerBlue, DashStyleHelper.DashDot, 2);
                VALLineStyle = new Stroke(Brushes.CornflowerBlue, DashStyleHelper.DashDot, 2);

                ShowPeaks                               = false;
                PeakStrength                            = 5;

                PeakLineStyle = new Stroke(Brushes.Gray, DashStyleHelper.Solid, 1, 50);
			}

			else if (State == State.Configure)
			{
                // The volume series is added first, so it is always series 1, the index
                // OnBarUpdate reads volume from. Both SOURCE values add one here.
                if (Source == SOURCE.Ticks)
                    AddDataSeries(BarsPeriodType.Tick, 1);
                else if (Source == SOURCE.Minutes)
                    AddDataSeries(BarsPeriodType.Minute, 1);

                // With "<Current>", session boundaries come from the primary series (index 0), and
                // no extra series is added.
                if(SessionHours == "<Current>")
                    _sessionBars = 0;
                else
                {
                    // Same instrument and primary bar period, but with the chosen trading hours.
                    // Its session starts mark the profile boundaries.
                    AddDataSeries(this.Instrument.FullName, BarsPeriod, SessionHours);
                    _sessionBars = 2;
                }
            }

			else if (State == State.DataLoaded)
			{
                // Created here rather than in SetDefaults, so each run starts with empty data. BVD
                // must be non-null before OnBarUpdate locks it.
                BVD = new Dictionary<int, BarData>();
                _sessions = new List<SessionData>();

                this._profileTickSize = ProfileTickSize * TickSize;
            }
		}

        #endregion

        #region Data Series Update

        public override string DisplayName
		{
			// Shows only the indicator name, without parameter values, as the chart label.
			get { return String.Format("{0}", Name); }
		}

        /// <summary>
        /// Series 1 fills BVD with row volumes for the primary bar being formed. The session series
        /// opens sessions and folds closed primary bars into the newest one. When _sessionBars is
        /// 0, the primary series plays that role.
        /// </summary>
        protected override void OnBarUpdate()
        {            
            // OnRender reads the same dictionaries and session list on another thread.
            lock (BVD)
            {
                if (BarsInProgress == 1)
                {
                    // Volume from the secondary series is credited to the index one past the last
                    // processed primary bar, which is the primary bar still forming. The session
                    // branch below reads it back once that primary bar has become CurrentBars[0].
                    int barIdx = CurrentBars[0] + 1;

                    if (!BVD.ContainsKey(barIdx))
                        BVD.Add(barIdx, new BarData()); 

                    if(Source == SOURCE.Ticks)
                    {
                        // In tick mode each tick's whole volume goes to the row containing its
                        // price.
                        double tickPrice = GetProfilePrice(Close[0]);

                        if (!BVD[barIdx].PriceData.ContainsKey(tickPrice))
                            BVD[barIdx].PriceData.Add(tickPrice, Volume[0]);
                        else
                            BVD[barIdx].PriceData[tickPrice] += Volume[0];
                    }
                    else if(Source == SOURCE.Minutes)
                    {
                        // With no price range (High equals Low), the whole bar volume goes to a single
                        // level. Otherwise it is split evenly over the levels from Low to High, both
                        // included. Example: 100 contracts over a 4-tick range gives 20 added to each
                        // of the 5 levels the loop visits.
                        double levelVolume = Volume[0];
                        double priceBinRange = (High[0] - Low[0]) / TickSize;

                        if (priceBinRange > 0)
                            levelVolume = Volume[0] / (priceBinRange + 1);

                        // The loop visits every tick from Low up to High inclusive. Several ticks can
                        // fall into the same row, so a row can collect several shares. Each step is
                        // rounded to the tick, so a tick size that is not exact in binary does not
                        // drift past High or across a row boundary.
                        for (double priceLevel = Low[0]; priceLevel <= High[0] + TickSize / 2; priceLevel = Instrument.MasterInstrument.RoundToTickSize(priceLevel + TickSize)) 
                        {
                            // Several consecutive ticks map to the same row key, so a row of 4
                            // ticks can collect up to 4 shares from one bar.
                            double tickPrice = GetProfilePrice(priceLevel);

                            if (!BVD[barIdx].PriceData.ContainsKey(tickPrice))
                                BVD[barIdx].PriceData.Add(tickPrice, levelVolume);
                            else
                                BVD[barIdx].PriceData[tickPrice] += levelVolume;
                        }
                    }
                }
                else if (BarsInProgress == _sessionBars)
                {
                    // A new SessionData starts at the current primary bar index. Later updates
                    // extend its EndIdx as bars arrive.
                    if (BarsArray[_sessionBars].IsFirstBarOfSession)
                        _sessions.Add(new SessionData(CurrentBars[0]));

                    // Bars that arrive before the first session start are left out of every
                    // session. A bar with no volume entry in BVD does not extend the session's
                    // EndIdx.
                    if (_sessions.Count > 0 && BVD.ContainsKey(CurrentBars[0]))
                        _sessions[_sessions.Count - 1].Update(CurrentBars[0], BVD[CurrentBars[0]]);
                }
            }
        }

        #endregion

        #region Draw Profile

        /// <summary>
        /// Dispatches on DisplayMode. Every-session mode builds and draws one profile per visible
        /// session. The other modes draw one profile for the rightmost visible bar, anchored to a
        /// panel edge. Off draws nothing.
        /// </summary>
        protected override void OnRender(ChartControl chartControl, ChartScale chartScale)
		{
            if (this.Bars == null || this.ChartControl == null)
                return;

			// Aliased mode is used only for this indicator's drawing. The saved mode is restored
			// at the end, so other chart objects render unchanged.
			var savedAntialiasMode = RenderTarget.AntialiasMode;

            RenderTarget.AntialiasMode = SharpDX.Direct2D1.AntialiasMode.Aliased;

			base.OnRender(chartControl, chartScale);
            
            if (DisplayMode == DISPLAY_MODE.EverySession)
            {
                for (int idx = 0; idx < _sessions.Count; idx++)
                {
                    // Draws only the sessions that overlap the visible bar range [FromIndex,
                    // ToIndex].
                    if (_sessions[idx].EndIdx >= ChartBars.FromIndex && _sessions[idx].StartIdx <= ChartBars.ToIndex) 
                    {
                        // A profile is rebuilt for each visible session on every render. The
                        // result is not cached in this mode.
                        _chartProfile = GetVolumeProfile(_sessions[idx].StartIdx);

                        DrawChartProfile(_sessions[idx].StartIdx, _sessions[idx].EndIdx, chartControl, chartScale);
                    }
                }
            }
            else if (DisplayMode != DISPLAY_MODE.Off)
            {
                // In single-profile modes the profile is rebuilt only when the right edge moves to
                // another bar index. Otherwise the cached _chartProfile is drawn again.
                if (this._lastBarIdx != ChartBars.ToIndex)
                {
                    int idx = ChartBars.ToIndex;

                    // When the right edge is past the last processed primary bar, the profile is
                    // built for one bar earlier.
                    if (ChartBars.ToIndex > CurrentBars[0])
                        idx = idx - 1;

                    _chartProfile = GetVolumeProfile(idx);
                    _lastBarIdx = ChartBars.ToIndex;
                }

                // In single-profile modes DrawChartProfile ignores the bar indices and anchors to
                // the panel edges, so passing the same index twice is enough.
                DrawChartProfile(_lastBarIdx, _lastBarIdx, chartControl, chartScale);
            }

            this.RenderTarget.AntialiasMode = savedAntialiasMode;
        }
		
		/// <summary>
		/// Draw the profile
		/// </summary>
		private void DrawChartProfile(int startIdx, int endIdx, ChartControl chartControl, ChartScale chartScale)
		{
            // GetVolumeProfile returns null when no session fits the bar or the mode does not
            // apply, and then nothing is drawn.
            if (_chartProfile == null)
                    return;

            // Render canvases
            POCLineStyle.RenderTarget = RenderTarget;
            VAHLineStyle.RenderTarget = RenderTarget;
            VALLineStyle.RenderTarget = RenderTarget; 
            PeakLineStyle.RenderTarget = RenderTarget; 

            // Rows are visited from MaxPrice downward, one row size at a time. The profile keys
            // lie on that same grid, so the exact dictionary lookups below match.
            double priceLevel = _chartProfile.MaxPrice;

            float previousRowBottom = 0;

            while (priceLevel >= _chartProfile.MinPrice) 
            {
                float y1 = chartScale.GetYByValue(priceLevel);
                // Pixel y grows downward, so the row above has the smaller y and rowHeight comes
                // out positive.
                float y2 = chartScale.GetYByValue(priceLevel + _profileTickSize);
                
                float rowHeight = y1 - y2;
                // The row spans half a row height above and below its price level, so it is
                // centred on the key price.
                float y = y1 - rowHeight / 2;
                
                // After the first drawn row, each row starts exactly at the previous row's bottom,
                // so rounding in GetYByValue leaves no gaps or overlaps. A value of 0 means "no
                // row drawn yet".
                float rowTop = previousRowBottom != 0 ? previousRowBottom : y;

                // Rows entirely above or below the panel are skipped. previousRowBottom is updated
                // only for drawn rows.
                if (!(rowTop + rowHeight < 0) && !(rowTop > this.ChartPanel.H))
                {
                    double volume = _chartProfile.PriceData.ContainsKey(priceLevel) ? _chartProfile.PriceData[priceLevel] : 0;

                    // Example: volume 250 against a maximum of 500, with a width of 180 px, gives
                    // 90 px.
                    float width = ProfileWidth * (float)(volume / _chartProfile.MaxVolume);

                    float x;

                    if (DisplayMode != DISPLAY_MODE.EverySession)
                    {
                        if(ProfileAlignment == ALIGNMENT.Left)
                            x = 0;
                        else
                            x = this.ChartPanel.W - width;
                    } 
                    else // every session: align the profile with the first bar of its session
                    {
                        x = chartControl.GetXByBarIndex(ChartBars, startIdx);
                    }

                    if (volume > 0) // prevent drawing open trade volumes as 0
                    {
                        // If the Value Area is to be displayed, color the rows that fall within the VA
                        Brush brush = ProfileColor;

                        if (this.ShowValueArea)
                        {
                            // The POC row is filled with the POC line's brush. Other rows between
                            // VAL and VAH take the value area color, and rows outside keep
                            // ProfileColor.
                            if (priceLevel == _chartProfile.POCPrice)
                            {
                                brush = POCLineStyle.Brush;
                            }
                            else if (priceLevel >= _chartProfile.VALPrice && priceLevel <= _chartProfile.VAHPrice) 
                            {
                                brush = ValueAreaColor;
                            }
                        }

                        using (var brushDx = brush.ToDxBrush(RenderTarget))
                        {
                            // Example: min 36, max 69 and half the maximum volume give 36 + 33 ×
                            // 0.5 = 52.5%, or an opacity of 0.525.
                            brushDx.Opacity = (ProfileMinOpacity + (ProfileMaxOpacity - ProfileMinOpacity) * (float)(volume / _chartProfile.MaxVolume)) * 0.01f;
                            RenderTarget.FillRectangle(new SharpDX.RectangleF(x, rowTop, width, rowHeight), brushDx);
                        }

                        float lineStartX;
                        float lineEndX;

                        // Marker lines start past the drawn bar and run to the far edge: from the
                        // bar's end to the right edge when left-aligned, from 0 to the bar's start
                        // when right-aligned. In every-session mode they span from the session's
                        // first bar to its last.
                        if (DisplayMode != DISPLAY_MODE.EverySession)
                        {
                            if (ProfileAlignment == ALIGNMENT.Left)
                                lineStartX = width;
                            else
                                lineStartX = 0;
                        }
                        else
                        {
                            lineStartX = x;
                        }

                        if (DisplayMode != DISPLAY_MODE.EverySession)
                        {
                            if (ProfileAlignment == ALIGNMENT.Left)
                                lineEndX = this.ChartPanel.W;
                            else
                                lineEndX = x;
                        }
                        else
                        {
                            lineEndX = chartControl.GetXByBarIndex(ChartBars, endIdx);
                        }

                        float lineY = rowTop + rowHeight / 2;
                        
                        // A row gets at most one line, in this order of precedence: POC, VAH, VAL,
                        // then high-volume node. If the value area never grew upward, VAH equals
                        // POC and only the POC line appears.
                        if (this.ShowValueArea && priceLevel == _chartProfile.POCPrice) 
                        {
                            POCLineStyle.RenderTarget.DrawLine(new SharpDX.Vector2(lineStartX, lineY), new SharpDX.Vector2(lineEndX, lineY), POCLineStyle.BrushDX, POCLineStyle.Width, POCLineStyle.StrokeStyle);
                        }
                        else if (this.ShowValueArea && priceLevel == _chartProfile.VAHPrice) 
                        {
                            VAHLineStyle.RenderTarget.DrawLine(new SharpDX.Vector2(lineStartX, lineY), new SharpDX.Vector2(lineEndX, lineY), VAHLineStyle.BrushDX, VAHLineStyle.Width, VAHLineStyle.StrokeStyle);
                        }
                        else if (this.ShowValueArea && priceLevel == _chartProfile.VALPrice)
                        {
                            VALLineStyle.RenderTarget.DrawLine(new SharpDX.Vector2(lineStartX, lineY), new SharpDX.Vector2(lineEndX, lineY), VALLineStyle.BrushDX, VALLineStyle.Width, VALLineStyle.StrokeStyle);
                        } 
                        else if (this.ShowPeaks && this._chartProfile.Peaks.Contains(priceLevel))
                        {
                            PeakLineStyle.RenderTarget.DrawLine(new SharpDX.Vector2(lineStartX, lineY), new SharpDX.Vector2(lineEndX, lineY), PeakLineStyle.BrushDX, PeakLineStyle.Width, PeakLineStyle.StrokeStyle);
                        }
                    }

                    // Rows with zero volume still advance previousRowBottom, keeping the stacking
                    // continuous across empty levels.
                    previousRowBottom = rowTop + rowHeight;
                }

                // Rounding each step to the tick keeps the repeated subtraction on the key grid
                // when the row size is not exact in binary.
                priceLevel = Instrument.MasterInstrument.RoundToTickSize(priceLevel - _profileTickSize);
            }
		}
        /// <summary>
        /// Aggregated row volumes for one displayed profile, with their extremes, POC, value area
        /// bounds and peak prices. A MaxPrice, MinPrice or MaxVolume of 0 is read as "not set yet"
        /// while rows are summed.
        /// </summary>
        private class Profile
        {
            public Dictionary<double, double> PriceData;
            public List<double> Peaks;
            public double MaxVolume;
            public double MaxPrice;
            public double MinPrice;
            public double POCPrice;
            public double VAHPrice;
            public double VALPrice;

            public Profile()
            {
                PriceData = new Dictionary<double, double>();
                Peaks = new List<double>();
            }

            /// <summary>
            /// Scans from the top row down, alternating between searching for a local maximum and
            /// for the following trough. A peak is accepted once at least peakStrength rows below
            /// it stay under its volume and more than twice peakStrength rows have been counted
            /// since the search began. The trough phase then waits under the same rule before the
            /// next peak search. Missing rows count as zero volume. Each row price is rounded to
            /// the tick, so it matches the keys when the row size is not exact in binary.
            /// </summary>
            public void GetPeaks(double profileTickSize, int peakStrength, MasterInstrument masterInstrument)
            {
                if (PriceData == null)
                    return;

                double peakPrice = 0.0;

                // The first row scanned always meets volume >= double.MinValue, so it becomes the
                // first peak candidate.
                double maxVolume = double.MinValue;
                double minVolume = double.MaxValue;

                int rowsSinceMax = 0;
                int rowsSinceMin = 0;
                int peakRows = 0;
                int valleyRows = 0;

                bool searchPeak = true;

                double price = MaxPrice;

                while (price >= MinPrice)
                {
                    double volume = PriceData.ContainsKey(price) ? PriceData[price] : 0;

                    if (searchPeak == true)
                    {
                        // Using >= moves the candidate down to the lower of two equal rows and
                        // restarts all the counters from there.
                        if (volume >= maxVolume)
                        {
                            peakPrice = price;

                            maxVolume = volume;
                            minVolume = volume;

                            rowsSinceMax = 0;
                            rowsSinceMin = 0;
                            valleyRows = 0;
                        }
                        else
                        {
                            // rowsSinceMax only counts once a candidate exists. After a peak is
                            // accepted, maxVolume goes back to double.MinValue until the trough
                            // phase sets it again.
                            if (maxVolume > double.MinValue)
                            {
                                rowsSinceMax++;
                            }

                            if (volume < minVolume)
                            {
                                minVolume = volume;
                                rowsSinceMin = 0;
                            }
                            else
                            {
                                if (minVolume < double.MaxValue)
                                {
                                    rowsSinceMin++;
                                }
                            }

                            valleyRows++;
                        }

                        peakRows++;

                        // Example with PeakStrength 5: the candidate must sit at least 5 rows
                        // above the current row, and at least 11 rows must have been scanned in
                        // this search, before it is added.
                        if ((rowsSinceMax >= peakStrength) && (peakRows > (peakStrength * 2)))
                        {
                            Peaks.Add(peakPrice);

                            searchPeak = false;
                            maxVolume = double.MinValue; 
                            rowsSinceMax = 0;
                            peakRows = 0;
                        }
                    }
                    else
                    {
                        // Using <= moves the trough down on ties. Each new low also resets the
                        // running peak candidate to this row, so any rise is measured from the
                        // latest low.
                        if (volume <= minVolume)
                        {
                            minVolume = volume;
                            rowsSinceMin = 0;

                            maxVolume = volume;
                            rowsSinceMax = 0;
                            peakRows = 0;
                        }
                        else
                        {
                            if (minVolume < double.MaxValue)
                            {
                                rowsSinceMin++;
                            }

                            // While looking for the trough, the phase keeps tracking the highest
                            // row seen since the last low. The next peak search therefore
                            // continues from that candidate and its peakRows count, rather than
                            // starting fresh.
                            if (volume > maxVolume)
                            {
                                peakPrice = price;

                                maxVolume = volume;
                                rowsSinceMax = 0;
                            }
                            else
                            {
                                if (maxVolume > double.MinValue)
                                {
                                    rowsSinceMax++;
                                }
                            }

                            peakRows++;
                        }

                        valleyRows++;

                        // The trough phase ends under the same strength rule as a peak. Only
                        // minVolume and its counters reset; the tracked peak candidate carries
                        // over.
                        if ((rowsSinceMin >= peakStrength) && (valleyRows > (peakStrength * 2)))
                        {
                            searchPeak = true;

                            minVolume = double.MaxValue;

                            rowsSinceMin = 0;
                            valleyRows = 0;
                        }
                    }

                    price = masterInstrument.RoundToTickSize(price - profileTickSize);
                }
            }
            /// <summary>
            /// Grows the value area outward from the POC one row at a time, always taking the
            /// larger neighbour, or both on a tie. It continues while the accumulated volume is at
            /// most the target share of the total. Example: a total of 1000 at 68% gives a target
            /// of 680. A side stops growing at the first missing row. When both sides are missing,
            /// the area stops short of the target. Row prices are rounded to the tick, so they
            /// match the keys when the row size is not exact in binary.
            /// </summary>
            public void SetValueArea(double valueAreaRangePct, double profileTickSize, MasterInstrument masterInstrument)
            {
                // With no rows, the total is 0 and the loop below stops on its first pass, so VAH
                // and VAL stay at POCPrice.
                double totalVol = PriceData.Values.Sum();

                int valIdxUp = 1;
                int valIdxLow = 1;
                // The area starts with the POC row alone. The POC row's volume is MaxVolume, by
                // how GetVolumeProfile picks POCPrice.
                double vaVolume = MaxVolume;
                double vahPrice = POCPrice;
                double valPrice = POCPrice;

                // The test uses <=, so one more row is added even after the target is reached
                // exactly. With 100%, the loop runs until both sides hit a missing row.
                while (vaVolume <= totalVol * valueAreaRangePct * 0.01)
                {
                    double priceLevelUp = masterInstrument.RoundToTickSize(POCPrice + valIdxUp * profileTickSize);
                    double priceLevelDwn = masterInstrument.RoundToTickSize(POCPrice - valIdxLow * profileTickSize);

                    if (PriceData.ContainsKey(priceLevelUp) && PriceData.ContainsKey(priceLevelDwn))
                    {
                        // Example with a target of 680 and a POC row of 300: up 150 against down
                        // 120 adds the upper row, making 450. Next, up 100 against down 120 adds
                        // the lower row, making 570, and so on.
                        if (PriceData[priceLevelUp] > PriceData[priceLevelDwn])
                        {
                            vaVolume  += PriceData[priceLevelUp];
                            vahPrice   = priceLevelUp;
                            valIdxUp  += 1;
                        }
                        else if (PriceData[priceLevelUp] < PriceData[priceLevelDwn])
                        {
                            vaVolume  += PriceData[priceLevelDwn];
                            valPrice   = priceLevelDwn;
                            valIdxLow += 1;
                        }
                        else if (PriceData[priceLevelUp] == PriceData[priceLevelDwn])
                        {
                            vaVolume  += PriceData[priceLevelUp];
                            vahPrice   = priceLevelUp;
                            valIdxUp  += 1;

                            vaVolume  += PriceData[priceLevelDwn];
                            valPrice   = priceLevelDwn;
                            valIdxLow += 1;
                        }
                    }
                    else if (PriceData.ContainsKey(priceLevelUp))
                    {
                        vaVolume  += PriceData[priceLevelUp];
                        vahPrice   = priceLevelUp;
                        valIdxUp  += 1;
                    }
                    else if (PriceData.ContainsKey(priceLevelDwn))
                    {
                        vaVolume  += PriceData[priceLevelDwn];
                        valPrice   = priceLevelDwn;
                        valIdxLow += 1;
                    }
                    else
                    {
                        // Both neighbours are missing rows, so the area cannot grow any further.
                        break;
                    }
                }

                this.VAHPrice = vahPrice;
                this.VALPrice = valPrice;
            }

            /// <summary>
            /// Sends text to the second NinjaScript output tab.
            /// </summary>
            private void Print(string text) 
            {
                NinjaTrader.Code.Output.Process(string.Format("{0}", text), PrintTo.OutputTab2);
            }
        }
        /// <summary>
        /// Finds the session relevant to barIdx and sums row volumes according to DisplayMode, then
        /// computes peaks and the value area. It returns null when no session fits or the mode is
        /// Off. Any exception is printed, and the profile built so far is returned.
        /// </summary>
        private Profile GetVolumeProfile(int barIdx)
		{
            Profile profile = new Profile();

            try
            {
                // OnBarUpdate adds to the same dictionaries and session list on another thread.
                lock (BVD)
                {
                    int sessionFound = -1;

                    // Searches from the newest session back. A bar inside a session selects that
                    // session. A bar after a session's end, and before the next start or past the
                    // last session, selects the following index. That index can equal
                    // _sessions.Count, meaning a session not yet recorded. Example: sessions
                    // [0..99] and [100..199] with barIdx 250 give 2. A bar before every session
                    // gives -1.
                    for (int sessionIdx = _sessions.Count - 1; sessionIdx >= 0; sessionIdx--)
                    {
                        if (barIdx >= _sessions[sessionIdx].StartIdx && barIdx <= _sessions[sessionIdx].EndIdx)
                        {
                            sessionFound = sessionIdx;
                            break;
                        }
                        else if (barIdx > _sessions[sessionIdx].EndIdx && (sessionIdx == _sessions.Count - 1 || barIdx <= _sessions[sessionIdx + 1].StartIdx))
                        {
                            // barIdx lies after this session
                            sessionFound = sessionIdx + 1;
                            break;
                        }
                    }

                    if (sessionFound == -1)
                        return null;

                    switch (DisplayMode)
                    {
                        // Every-session mode sums the per-bar data across the whole session.
                        case DISPLAY_MODE.EverySession:
                            {
                                for (int idx = _sessions[sessionFound].StartIdx; idx <= _sessions[sessionFound].EndIdx; idx++)
                                {
                                    if (!BVD.ContainsKey(idx))
                                        continue;

                                    foreach (var kv in BVD[idx].PriceData)
                                    {
                                        if (!profile.PriceData.ContainsKey(kv.Key))
                                            profile.PriceData.Add(kv.Key, kv.Value);
                                        else
                                            profile.PriceData[kv.Key] += kv.Value;

                                        // A row total only grows as bars are added, so a running
                                        // maximum ends equal to the final maximum row. On equal
                                        // totals the first price to reach the maximum stays the
                                        // POC.
                                        if (profile.MaxVolume == 0 || profile.PriceData[kv.Key] > profile.MaxVolume)
                                        {
                                            profile.MaxVolume = profile.PriceData[kv.Key];
                                            profile.POCPrice = kv.Key;
                                        }

                                        // Exactly 0 counts as unset, so the first key seen
                                        // initialises both bounds.
                                        profile.MaxPrice = profile.MaxPrice == 0 ? kv.Key : Math.Max(profile.MaxPrice, kv.Key);
                                        profile.MinPrice = profile.MinPrice == 0 ? kv.Key : Math.Min(profile.MinPrice, kv.Key);
                                    }
                                }

                                break;
                            }
                        case DISPLAY_MODE.CurrentSession:
                            {
                                // A bar after the last recorded session has no current session to
                                // show.
                                if (sessionFound >= _sessions.Count)
                                    return null;

                                // Sums only up to barIdx, so the profile shows the session as it
                                // stood at the rightmost visible bar.
                                for (int idx = _sessions[sessionFound].StartIdx; idx <= barIdx; idx++)
                                {
                                    if (!BVD.ContainsKey(idx))
                                        continue;

                                    foreach(var kv in BVD[idx].PriceData)
                                    {
                                        if (!profile.PriceData.ContainsKey(kv.Key))
                                            profile.PriceData.Add(kv.Key, kv.Value);
                                        else
                                            profile.PriceData[kv.Key] += kv.Value;

                                        if (profile.MaxVolume == 0 || profile.PriceData[kv.Key] > profile.MaxVolume)
                                        {
                                            profile.MaxVolume = profile.PriceData[kv.Key];
                                            profile.POCPrice = kv.Key;
                                        }

                                        profile.MaxPrice = profile.MaxPrice == 0 ? kv.Key : Math.Max(profile.MaxPrice, kv.Key);
                                        profile.MinPrice = profile.MinPrice == 0 ? kv.Key : Math.Min(profile.MinPrice, kv.Key);
                                    }
                                }

                                break;
                            }
                        case DISPLAY_MODE.PreviousSession:
                            {
                                // With no earlier session there is nothing to show. When barIdx is
                                // past the last recorded session, the last recorded session is the
                                // "previous" one.
                                if (sessionFound == 0)
                                    return null;

                                SessionData previous = _sessions[sessionFound - 1];

                                for (int idx = previous.StartIdx; idx <= previous.EndIdx; idx++)
                                {
                                    if (!BVD.ContainsKey(idx))
                                        continue;

                                    foreach (var kv in BVD[idx].PriceData)
                                    {
                                        if (!profile.PriceData.ContainsKey(kv.Key))
                                            profile.PriceData.Add(kv.Key, kv.Value);
                                        else
                                            profile.PriceData[kv.Key] += kv.Value;

                                        if (profile.MaxVolume == 0 || profile.PriceData[kv.Key] > profile.MaxVolume)
                                        {
                                            profile.MaxVolume = profile.PriceData[kv.Key];
                                            profile.POCPrice = kv.Key;
                                        }

                                        profile.MaxPrice = profile.MaxPrice == 0 ? kv.Key : Math.Max(profile.MaxPrice, kv.Key);
                                        profile.MinPrice = profile.MinPrice == 0 ? kv.Key : Math.Min(profile.MinPrice, kv.Key);
                                    }
                                }
                                break;
                            }
                        case DISPLAY_MODE.CurrentWeek:
                            {
                                DateTime dt = BarsArray[0].GetTime(barIdx);
                                // DayOfWeek counts Sunday as 0, so this steps back to the Sunday
                                // that starts the week. Example: a Wednesday date goes back 3
                                // days.
                                DateTime start = dt.Date.AddDays(-(int)dt.DayOfWeek); // sunday

                                int firstSession = sessionFound;

                                // Walks back from the current session while sessions still start
                                // on or after that Sunday. It stops at the first older one,
                                // leaving firstSession as the earliest session of the week. An
                                // index equal to _sessions.Count is skipped.
                                for (int i = sessionFound; i >= 0; i--)
                                {
                                    if (i < _sessions.Count)
                                    {
                                        if (BarsArray[0].GetTime(_sessions[i].StartIdx).Date < start)
                                            break;

                                        firstSession = i;
                                    }
                                }

                                // Completed sessions of the week use their pre-summed SessionData
                                // totals. The current session is added separately from per-bar
                                // data up to barIdx.
                                for (int s = firstSession; s < sessionFound; s++)
                                {
                                    foreach (var kv in this._sessions[s].PriceData)
                                    {
                                        if (!profile.PriceData.ContainsKey(kv.Key))
                                            profile.PriceData.Add(kv.Key, kv.Value);
                                        else
                                            profile.PriceData[kv.Key] += kv.Value;

                                        if (profile.MaxVolume == 0 || profile.PriceData[kv.Key] > profile.MaxVolume)
                                        {
                                            profile.MaxVolume = profile.PriceData[kv.Key];
                                            profile.POCPrice = kv.Key;
                                        }

                                        profile.MaxPrice = profile.MaxPrice == 0 ? kv.Key : Math.Max(profile.MaxPrice, kv.Key);
                                        profile.MinPrice = profile.MinPrice == 0 ? kv.Key : Math.Min(profile.MinPrice, kv.Key);
                                    }
                                }

                                // When barIdx is past the last recorded session, only the
                                // completed sessions are included.
                                if (sessionFound >= _sessions.Count)
                                    break;

                                for (int idx = _sessions[sessionFound].StartIdx; idx <= barIdx; idx++)
                                {
                                    if (!BVD.ContainsKey(idx))
                                        continue;

                                    foreach (var kv in BVD[idx].PriceData)
                                    {
                                        if (!profile.PriceData.ContainsKey(kv.Key))
                                            profile.PriceData.Add(kv.Key, kv.Value);
                                        else
                                            profile.PriceData[kv.Key] += kv.Value;

                                        if (profile.MaxVolume == 0 || profile.PriceData[kv.Key] > profile.MaxVolume)
                                        {
                                            profile.MaxVolume = profile.PriceData[kv.Key];
                                            profile.POCPrice = kv.Key;
                                        }

                                        profile.MaxPrice = profile.MaxPrice == 0 ? kv.Key : Math.Max(profile.MaxPrice, kv.Key);
                                        profile.MinPrice = profile.MinPrice == 0 ? kv.Key : Math.Min(profile.MinPrice, kv.Key);
                                    }
                                }

                                break;
                            }
                        case DISPLAY_MODE.PreviousWeek:
                            {
                                var dt = BarsArray[0].GetTime(barIdx);

                                // The previous week runs from the Sunday seven days before this
                                // week's Sunday up to that Sunday.
                                DateTime end = dt.Date.AddDays(-(int)dt.DayOfWeek);  // sunday
                                DateTime start = end.AddDays(-7); // previous sunday

                                int firstSession = sessionFound;
                                int lastSession = 0;

                                for (int i = sessionFound; i >= 0; i--)
                                {
                                    if (i < _sessions.Count)
                                    {
                                        // The newest session starting before this week's Sunday closes
                                        // the range, and opens it too when it is the previous week's
                                        // only session. Zero doubles as "not found yet" here.
                                        if (lastSession == 0 && BarsArray[0].GetTime(_sessions[i].StartIdx).Date < end)
                                        {
                                            lastSession = i;
                                        }

                                        // Stops at the first session that starts before the
                                        // previous week's Sunday. firstSession is then the oldest
                                        // session that starts on or after that Sunday.
                                        if (!(BarsArray[0].GetTime(_sessions[i].StartIdx).Date >= start))
                                            break;

                                        firstSession = i;
                                    }
                                }

                                // Sessions are summed from their SessionData totals, oldest to
                                // newest, inclusive of lastSession.
                                for (int s = firstSession; s <= lastSession; s++)
                                {
                                    foreach (var kv in this._sessions[s].PriceData)
                                    {
                                        if (!profile.PriceData.ContainsKey(kv.Key))
                                            profile.PriceData.Add(kv.Key, kv.Value);
                                        else 
                                            profile.PriceData[kv.Key] += kv.Value;

                                        if (profile.MaxVolume == 0 || profile.PriceData[kv.Key] > profile.MaxVolume)
                                        {
                                            profile.MaxVolume = profile.PriceData[kv.Key];
                                            profile.POCPrice = kv.Key;
                                        }

                                        profile.MaxPrice = profile.MaxPrice == 0 ? kv.Key : Math.Max(profile.MaxPrice, kv.Key);
                                        profile.MinPrice = profile.MinPrice == 0 ? kv.Key : Math.Min(profile.MinPrice, kv.Key);
                                    }
                                }
                                break;
                            }
                        default:
                            {
                                return null;
                            }
                    }

                    // Both run on every built profile, whether or not peaks or the value area are
                    // shown. DrawChartProfile decides what to use.
                    profile.GetPeaks(_profileTickSize, PeakStrength, Instrument.MasterInstrument);
                    profile.SetValueArea(ValueAreaRangePct, _profileTickSize, Instrument.MasterInstrument);
                }
            }
            catch(Exception e)
            {
                Print(string.Format("GetVolumeProfile on barIdx: {0} Exception:\n{1}", barIdx, e));
            }

            return profile;
		}

        /// <summary>
        /// Maps a price to its row key, which is the upper edge of its row on the grid of multiples
        /// of _profileTickSize. Example: tick 0.25 with 4 ticks per row gives a row of 1.0. 100.25
        /// leaves a remainder of 0.25 and goes to 101.0, while 100.00 has no remainder and stays
        /// 100.00. So the row keyed 101.0 collects prices above 100.0 up to 101.0.
        /// </summary>
        private double GetProfilePrice(double price)
        {
            // With single-tick rows every tick is its own row, so tick rounding alone gives the
            // key.
            if (ProfileTickSize == 1)
                return Instrument.MasterInstrument.RoundToTickSize(price);

            if (price - (int)(price / _profileTickSize) * _profileTickSize > 0)
                return Instrument.MasterInstrument.RoundToTickSize((int)Math.Ceiling(price / _profileTickSize) * _profileTickSize);

            return Instrument.MasterInstrument.RoundToTickSize(price);
        }
        
        #endregion

        #region Utilities

        /// <summary>
        /// Volume per row key for one primary bar. Series 1 fills it, and session updates and
        /// GetVolumeProfile read it.
        /// </summary>
        public class BarData
        {
            internal Dictionary<double, double> PriceData;
            public BarData()
            {
                PriceData = new Dictionary<double, double>();
            }
        }
		/// <summary>
		/// A run of primary bars between session starts, from StartIdx to EndIdx inclusive. It
		/// keeps a running per-row total of every bar folded in, which the week modes sum directly.
		/// </summary>
		private class SessionData
		{
			public int StartIdx;
			public int EndIdx;
			public Dictionary<double, double> PriceData;
			public SessionData(int idx)
			{
				EndIdx = StartIdx = idx;
				PriceData = new Dictionary<double, double>();
			}
			
			/// <summary>
			/// Called once per closed primary bar. It moves EndIdx to that bar and adds the bar's
			/// row volumes onto the session totals.
			/// </summary>
			public void Update(int idx, BarData barData)
			{
                EndIdx = idx;

                foreach(var kv in barData.PriceData)
                {
                    if(!PriceData.ContainsKey(kv.Key))
                    {
                        PriceData.Add(kv.Key, kv.Value);
                        continue;
                    }

                    PriceData[kv.Key] += kv.Value;
                }
			}
		}

		/// <summary>
		/// Supplies the Session Hours dropdown: "&lt;Current&gt;" first, then the name of every
		/// trading hours template. OnStateChange compares against that literal "&lt;Current&gt;".
		/// </summary>
		public class TradingHoursConverter : TypeConverter
        {
            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                // Without a descriptor context, no list is offered.
                if (context == null) return null;

                ArrayList values = new ArrayList();

                values.Add("<Current>");

                foreach (TradingHours t in TradingHours.All) values.Add(t.Name);

                return new StandardValuesCollection(values);
            }

            public override Boolean GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return true;
            }
        }
    
        /// <summary>
        /// Lets enum properties show and accept their Description text instead of member names.
        /// Members without a Description use their name.
        /// </summary>
        public class EnumDescriptionConverter : EnumConverter
        {
            private Type _enumType;

            public EnumDescriptionConverter(Type type) : base(type)
            {
                _enumType = type;
            }

            public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType)
            {
                return srcType == typeof(string);
            }

            public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
            {
                return destType == typeof(string);
            }

            /// <summary>
            /// Matches the text against each member's Description first. If none matches, the text
            /// is parsed as a member name.
            /// </summary>
            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                foreach (var fi in _enumType.GetFields())
                {
                    var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));

                    if (attribute != null && (string)value == attribute.Description)
                        return Enum.Parse(_enumType, fi.Name);
                }
                return Enum.Parse(_enumType, (string)value);
            }

            /// <summary>
            /// Shows the Description of the member whose name matches the value, or the name itself
            /// when it has none.
            /// </summary>
            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
            {
                var fi = _enumType.GetField(value.ToString());
                var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));
                if (attribute != null)
                    return attribute.Description;
                else
                    return value.ToString();
            }

            /// <summary>
            /// Builds the dropdown list in declaration order, using the same Description-or-name
            /// choice as ConvertTo.
            /// </summary>
            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                var values = new List<string>();

                foreach (var val in Enum.GetValues(_enumType))
                {
                    var fi = _enumType.GetField(val.ToString());
                    var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));

                    if (attribute != null)
                        values.Add(attribute.Description);
                    else
                        values.Add(val.ToString());
                }
                return new StandardValuesCollection(values);
            }
        }

        /// <summary>
        /// Drawing checks only for Left; any other value anchors the profile to the right edge.
        /// </summary>
        public enum ALIGNMENT
        {
            Right, Left
        }

        /// <summary>
        /// Off makes OnRender skip drawing, and GetVolumeProfile returns null for it through its
        /// default case.
        /// </summary>
        public enum DISPLAY_MODE
        {
            [Description("Every Session")]
            EverySession,

            [Description("Current Session")]
            CurrentSession,

            [Description("Previous Session")]
            PreviousSession,

            [Description("Current Week")]
            CurrentWeek,

            [Description("Previous Week")]
            PreviousWeek,

            Off
        }

        /// <summary>
        /// Picks the secondary series added in Configure: 1-tick bars place each trade's volume at
        /// its price, while 1-minute bars spread each bar's volume evenly over its range.
        /// </summary>
        public enum SOURCE
        {
            Ticks,
            Minutes
        }
    
        /// <summary>
        /// Current time, from the playback connection when one exists, otherwise the platform
        /// clock. A time with a nonzero millisecond part is truncated to the whole second by
        /// flooring the seconds elapsed since MinDate.
        /// </summary>
        private DateTime Now {get {DateTime now = Connection.PlaybackConnection != null ? Connection.PlaybackConnection.Now : NinjaTrader.Core.Globals.Now; if (now.Millisecond > 0) { now = NinjaTrader.Core.Globals.MinDate.AddSeconds(Math.Floor(now.Subtract(NinjaTrader.Core.Globals.MinDate).TotalSeconds)); } return now; }}
        #endregion
    }
}
