/*
 * Holds MainWindow's shared state and tuning constants, plus the handlers that track the live
 * viewer's size, switch viewer layers and draw background scan points. Frame buffers arrive
 * through Make_Live_Info and Make_Background_Info, which move to the UI thread and store them.
 * While the first auto-fit is pending, a live frame triggers an attempt, but a background frame
 * does so only after a live frame has arrived. RenderBackground turns each beam's range into
 * canvas coordinates and places reused Ellipse dots from a pool. previousWidth and previousHeight,
 * kept by RefreshLiveViewerSize, act as the canvas bounds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using GUI.Model;
using GUI.ViewModel;
using System.Windows.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GUI.View
{
    /// <summary>
    /// The console's main window; InitializeComponent builds its UI in code.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The last positive size of Live_View. It serves as the drawing bounds and is used to
        /// ignore size events that change nothing.
        /// </summary>
        double previousWidth;
        double previousHeight;
        /// <summary>
        /// Set while a render-priority refresh is queued, so a burst of size events leads to one
        /// refresh.
        /// </summary>
        bool liveViewerResizeRefreshPending;
        /// <summary>
        /// Initial auto-fit state: the pending flag gates the attempt, and the two flags record
        /// which kinds of frame have arrived since connecting.
        /// </summary>
        bool initialAutoFitPending;
        bool initialAutoFitHasLiveFrame;
        bool initialAutoFitHasBackgroundFrame;
        MainModel Mymodel;
        MainViewModel viewModel;
        static byte[] live_buffer = new byte[1536 * 16 * 2];
        /// <summary>
        /// Raised through OnPropertyChanged, for example when BackGround_Buffer gets a new array.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        const double LiveSensorMarkerSize = 30.0;
        const double LiveSensorMarkerViewportPadding = 7.0;
        const double ZoomMin = 0.025;
        const double ZoomMax = 1.0;
        const double ZoomStep = 0.025;
        const int InitialAutoFitMinimumPointCount = 4;
        const double InitialAutoFitViewportFillRatio = 0.9;
        const double InstallDegreeMin = -360.0;
        const double InstallDegreeMax = 360.0;
        const double AutoCalibrateWindowRatio = 0.42;
        const int AutoCalibrateMinHalfWindow = 70;
        const int AutoCalibrateMaxHalfWindow = 160;
        const double AutoCalibrateFlatWindowRatio = 0.16;
        const int AutoCalibrateFlatMinHalfWindow = 32;
        const int AutoCalibrateFlatMaxHalfWindow = 60;
        const double AutoCalibrateCornerSearchMinDegree = -23.0;
        const double AutoCalibrateCornerSearchMaxDegree = 20.0;
        const double AutoCalibrateCenterSearchMinDegree = -68.0;
        const double AutoCalibrateCenterSearchMaxDegree = -28.0;
        const double AutoCalibrateYCoarseStepDegree = 0.25;
        const double AutoCalibrateYFineRangeDegree = 1.0;
        const double AutoCalibrateYFineStepDegree = 0.05;
        const double AutoCalibrateYOutlierMinThreshold = 5.0;
        const double AutoCalibrateYOutlierMaxThreshold = 120.0;
        const double AutoCalibrateCenterMaxSpread = 80.0;
        const double AutoCalibrateCornerMaxSpread = 120.0;
        const int AutoCalibrateMaxContinuousIndexGap = 2;
        const int AutoCalibrateAnchorHalfWindow = 14;
        const int AutoCalibrateMinAnchorPoints = 5;
        const double AutoCalibrateMinAnchorRatio = 0.45;
        const int AutoCalibrateMinPoints = 18;
        const double AutoCalibrateMinInlierRatio = 0.12;
        const double AutoCalibrateMinIndexSpanRatio = 0.18;
        const double AutoCalibrateMinWindowInlierRatio = 0.25;
        const int AutoCalibrateScanMinStep = 8;
        const int AutoCalibrateScanMaxStep = 20;
        const double AutoCalibrateResidualDistanceRatio = 0.04;
        const double AutoCalibrateMinResidualThreshold = 120.0;
        const double AutoCalibrateMaxResidualThreshold = 450.0;
        const double AutoCalibrateMaxCorrectionDegree = 85.0;
        const double AutoCalibrateMaxLineRatio = 0.08;
        const double AutoZoneInvalidDistance = 65000;
        const double AutoZoneFrontHalfAngleDegree = 10.0;
        const int AutoZoneMinFrontPoints = 8;
        const double AutoZoneMinFrontDepth = 1800;
        const double AutoZoneFrontMargin = 450;
        const double AutoZoneFarBandWidth = 500;
        const double AutoZoneNearBandWidth = 550;
        const double AutoZoneBandGap = 7;
        const double AutoZoneMinDepth = 100;
        const double AutoZoneNarrowHalfRatio = 0.55;
        const double AutoZoneMinWideHalfY = 900;
        const double AutoZoneMinNarrowHalfY = 450;
        const double AutoZoneMaxHalfY = 2800;
        const int AutoZoneRoundUnit = 10;
        const double AutoZoneBandMaxDepth = 25000;
        const double AutoZonePrimaryGapSearchDepth = 6000;
        const double AutoZoneMinVerticalGap = 450;
        const double AutoZoneMinSecondaryVerticalGap = 110;
        const double AutoZoneMinGapInset = 60;
        const double AutoZoneMaxGapInset = 130;
        const double AutoZoneSecondaryMinGapInset = 20;
        const double AutoZoneSecondaryMaxGapInset = 45;
        const double AutoZoneMinDepthGap = 350;
        const double AutoZoneMinLowerSplitHeight = 120;
        const double AutoZoneLowerInnerHeightRatio = 0.38;
        const double AutoZoneLowerInnerMinHeight = 260;
        const double AutoZoneLowerInnerMaxHeight = 380;
        const double AutoZoneLowerFillSearchStep = 80.0;
        const double AutoZoneLowerFillNearDepth = 3500.0;
        const double AutoZoneCenterLateralLowQuantile = 0.05;
        const double AutoZoneCenterLateralHighQuantile = 0.95;
        const double AutoZoneCenterFillMinBandWidth = 600.0;
        const double AutoZoneCenterFillMaxBandWidth = 1500.0;
        const double AutoZoneCenterFillBandWidthStep = 200.0;
        const double AutoZoneCenterFillSearchStep = 100.0;
        const double AutoZoneCenterFillMaxOverlapRatio = 0.20;
        const double AutoZoneCenterFillDepthQuantile = 0.98;
        const double AutoZoneEmptyRectObstacleClearance = 100.0;
        const double AutoZoneEmptyRectObservedLowQuantile = 0.02;
        const double AutoZoneEmptyRectObservedHighQuantile = 0.98;
        const double AutoZoneEmptyRectLateralStep = 100.0;
        const double AutoZoneEmptyRectPrimaryDepthTie = 100.0;
        const double AutoZoneEmptyRectMeanLimitMinAbs = 250.0;
        const double AutoZoneEmptyRectMeanLimitTrimLowQuantile = 0.10;
        const double AutoZoneEmptyRectMeanLimitTrimHighQuantile = 0.90;
        const int AutoZoneCenterIgnoredEdgeBeamCount = 2;
        const int AutoZoneSaveCommandGapMs = 250;
        const double AutoZoneVisibilityGridMinCellSize = 100.0;
        const int AutoZoneVisibilityGridMaxAxisCells = 500;
        const double AutoZoneBackgroundClearance = 100.0;
        const double AutoZoneMinimumDepthSpan = 350.0;
        const double AutoZoneMinimumLateralSpan = 450.0;
        const double AutoZoneBandMinimumArea = 100000.0;
        const double AutoZoneBeamEnvelopeExtension = 300.0;
        const double AutoZoneBandSelectionPenalty = 100000.0;
        const double AutoZoneMinimumVisibleColumnRatio = 0.65;
        /// <summary>
        /// Upper limit on the rectangles the free-space coverage routines return, and on the beam
        /// search depth.
        /// </summary>
        const int AutoZoneMaximumCount = 4;
        const double AutoZoneFreeSpaceMinimumDepth = 0.0;
        const double AutoZoneFreeSpaceBackgroundClearance = 0.0;
        const double AutoZoneFreeSpaceMinimumCellSize = 20.0;
        const int AutoZoneFreeSpaceMaximumAxisCells = 400;
        const double AutoZoneFreeSpaceMeaningfulContraction = 120.0;
        const double AutoZoneFreeSpaceMinimumZoneDepth = 100.0;
        const int AutoZoneFreeSpacePartitionSplitLimit = 8;
        /// <summary>
        /// The number of best-sorted seed rectangles kept regardless of edge counts during seed
        /// selection.
        /// </summary>
        const int AutoZoneFreeSpaceCoverageGlobalCandidateLimit = 1200;
        /// <summary>
        /// A seed is also kept while any of its four edges has fewer than this many kept seeds
        /// sharing it.
        /// </summary>
        const int AutoZoneFreeSpaceCoverageBoundaryCandidateLimit = 8;
        /// <summary>
        /// The number of partial states kept at each beam search level.
        /// </summary>
        const int AutoZoneFreeSpaceCoverageSearchStateLimit = 48;

        public Point prePosition;
        int zone_left = 0;
        int zone_right = 0;
        int zone_top = 0;
        int zone_bottom = 0;
        int zone_left_2 = 0;
        int zone_right_2 = 0;
        int zone_top_2 = 0;
        int zone_bottom_2 = 0;
        int zone_left_3 = 0;
        int zone_right_3 = 0;
        int zone_top_3 = 0;
        int zone_bottom_3 = 0;
        int zone_left_4 = 0;
        int zone_right_4 = 0;
        int zone_top_4 = 0;
        int zone_bottom_4 = 0;
        const double ZoneHandleSize = 12.0;
        const double ZoneMinScreenSize = 4.0;
        int activeZoneIndex;
        Canvas activeZoneCanvas;
        Rect activeZoneScreenRect;
        ZoneDragMode activeZoneDragMode;
        System.Threading.CancellationTokenSource debugToastCancellation;
        const int CurrentOnboardingGuideVersion = 1;
        const double OnboardingTargetPadding = 7.0;
        const double OnboardingCardMargin = 22.0;
        const double OnboardingCardGap = 16.0;
        const double OnboardingCardMinWidth = 300.0;
        const double OnboardingCardMaxWidth = 380.0;
        bool isOnboardingOpen;
        const int DetectObjectRangeMin = 0;
        const int DetectObjectRangeMax = 255;
        const double DetectObjectThumbSize = 18.0;
        bool isSyncingZoomSlider;
        bool isSyncingInstallDegreeText;
        bool isSyncingDetectObjectRange;
        bool hasInstallDegreePreview;
        double installDegreePreview;

        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot clear it. On the UI thread, or with no Dispatcher, the event fires at once.
        /// From other threads it is queued with BeginInvoke, so the caller does not wait.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null)
            {
                return;
            }

            if (Dispatcher == null || Dispatcher.CheckAccess())
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => handler(this, new PropertyChangedEventArgs(propertyName))));
            }
        }

        /// <summary>
        /// Records the new size at once, then queues a single render-priority refresh. This lets
        /// layout settle before the redraw. Events that report an unchanged size are ignored.
        /// </summary>
        private void Live_Viewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (Live_View.ActualWidth == previousWidth && Live_View.ActualHeight == previousHeight)
            {
                return;
            }

            RefreshLiveViewerSize();

            // A refresh is already queued, and it reads the latest size when it runs.
            if (liveViewerResizeRefreshPending)
            {
                return;
            }

            liveViewerResizeRefreshPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // The flag is cleared before the work, so a size change during this refresh can
                // queue another.
                liveViewerResizeRefreshPending = false;

                // A collapsed or unmeasured viewer is skipped, since drawing needs positive
                // bounds.
                if (Live_View.ActualWidth <= 0 || Live_View.ActualHeight <= 0)
                {
                    return;
                }

                RefreshLiveViewerSize();

                // A connected viewer redraws the zoomed view and replays the stored live buffer;
                // otherwise only the grid lines are redrawn.
                if (viewModel?.Connected == true)
                {
                    RefreshZoomedViewer();
                    Mymodel?.RedrawLiveFrame(Live_Buffer);
                }
                else
                {
                    UpdateGridLines();
                }

                UpdateLiveSensorMarkerPosition();
            }));
        }

        private void Viewer_LayerMenu_Btn_Click(object sender, RoutedEventArgs e)
        {
            Viewer_LayerMenu.Visibility = Viewer_LayerMenu.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        private void ViewerLayerToggle_Checked(object sender, RoutedEventArgs e)
        {
            UpdateViewerLayerVisibility(sender as ToggleButton);
        }

        private void ViewerLayerToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateViewerLayerVisibility(sender as ToggleButton);
        }

        /// <summary>
        /// The toggle's Tag chooses which canvases to show or hide; a null toggle or an unknown Tag
        /// does nothing.
        /// </summary>
        private void UpdateViewerLayerVisibility(ToggleButton toggle)
        {
            if (toggle == null)
            {
                return;
            }

            Visibility visibility = toggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            switch (toggle.Tag as string)
            {
                case "Live":
                    SetViewerLayerVisibility(visibility, Live_Viewer_Dot);
                    break;

                case "Background":
                    SetViewerLayerVisibility(visibility, Live_Viewer_Background, Live_Viewer_BackgroundOffset, Live_Viewer_BackgroundClusters);
                    break;

                case "Fov":
                    SetViewerLayerVisibility(visibility, Live_Viewer_Fov, Live_Viewer_Visibility);
                    break;

                case "Zone":
                    SetViewerLayerVisibility(visibility, Live_Viewer_Zone, Live_Viewer_Zone_2, Live_Viewer_Zone_3, Live_Viewer_Zone_4);
                    break;
            }
        }

        /// <summary>
        /// Null layers are skipped, so the handlers work before every canvas exists.
        /// </summary>
        private static void SetViewerLayerVisibility(Visibility visibility, params UIElement[] layers)
        {
            foreach (var layer in layers)
            {
                if (layer != null)
                {
                    layer.Visibility = visibility;
                }
            }
        }

        private void LiveViewerHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateLiveViewerFrameFill();
        }

        /// <summary>
        /// Clearing local Width and Height lets the Stretch alignments take effect, since an
        /// explicit size overrides stretching in WPF.
        /// </summary>
        private void UpdateLiveViewerFrameFill()
        {
            if (Live_Data_Frame == null)
            {
                return;
            }

            Live_Data_Frame.HorizontalAlignment = HorizontalAlignment.Stretch;
            Live_Data_Frame.VerticalAlignment = VerticalAlignment.Stretch;

            if (!double.IsNaN(Live_Data_Frame.Width))
            {
                Live_Data_Frame.ClearValue(WidthProperty);
            }

            if (!double.IsNaN(Live_Data_Frame.Height))
            {
                Live_Data_Frame.ClearValue(HeightProperty);
            }
        }

        /// <summary>
        /// Only positive sizes are stored, so a viewer that is briefly collapsed keeps its last
        /// usable bounds.
        /// </summary>
        void RefreshLiveViewerSize()
        {
            if (Live_View.ActualWidth > 0)
            {
                previousWidth = Live_View.ActualWidth;
            }

            if (Live_View.ActualHeight > 0)
            {
                previousHeight = Live_View.ActualHeight;
            }
        }

        /// <summary>
        /// Resets the install position to Left, updates the install markers and starts the two
        /// storyboards stored in the named elements' resources.
        /// </summary>
        public void Reset_bar()
        {
            SetViewerInstallPosition("Left");
            ShowInstallMiniMarker(Install_bar, Sensor_Position);
            ShowLiveSensorMarker(Live_Frame_Sensor_TopLeft);

            ((Storyboard)Mode_Bar_Grid.Resources["Use_Mode"]).Begin();
            ((Storyboard)설치관련_로직.Resources["Left_install"]).Begin();
        }

        const double BackgroundDotSize = 2.4;
        const double BackgroundOffsetDotSize = 2.8;
        const double BackgroundOffsetDistance = 200.0;
        static byte[] background_buffer = new byte[1536 * 16 * 2];
        const int BackgroundOffsetClusterMaxBeamGap = 2;
        const double BackgroundOffsetClusterMaxPointGap = 150.0;
        const double BackgroundOffsetClusterAxisDominanceRatio = 1.35;
        const int BackgroundOffsetClusterMinimumPointCount = 3;
        const double BackgroundOffsetClusterExpansion = 150.0;
        const double BackgroundOffsetClusterBoxMergeDistance = 250.0;
        const double BackgroundOffsetClusterBoxPadding = 7.0;
        const double BackgroundOffsetClusterMinimumBoxSize = 12.0;

        /// <summary>
        /// The backing field is static, so every MainWindow instance shares it. Change notice fires
        /// only when a different array reference is assigned, not when the same array's contents
        /// change.
        /// </summary>
        public byte[] BackGround_Buffer
        {
            get => background_buffer;
            set
            {
                if (background_buffer != value)
                {
                    background_buffer = value;
                    OnPropertyChanged(nameof(BackGround_Buffer));
                }
            }
        }

        /// <summary>
        /// Draws a background frame. Calls from other threads are run with Dispatcher.Invoke, so
        /// the caller waits, unlike the BeginInvoke used by the Make_*_Info methods. The size and
        /// detection cone are refreshed first, so offsets and bounds match the current layout.
        /// Offset dots are drawn last from the same buffer.
        /// </summary>
        public void RenderBackground(byte[] buffer)
        {
            if (buffer == null)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => RenderBackground(buffer)));
                return;
            }

            if (Live_Viewer_Background == null)
            {
                return;
            }

            RefreshLiveViewerSize();
            UpdateDetectionCone();

            double live_view_offset_x = InstallPositionHelper.GetXOffset(Install_Postion, previousWidth);
            double live_view_offset_y = InstallPositionHelper.GetYOffset(Install_Postion, previousHeight);
            int visibleCount = 0;

            int raw_value;
            double raw_scaled;
            // The pool is grown to the beam count first, so the loop can take one dot per beam
            // without a bounds check.
            int beam_list = MainModel.beam_value;
            EnsureBackgroundDotPool(beam_list);

            for (int i = 0; i < beam_list; i++)
            {
                raw_value = Data_Filter.ReadData(buffer, i);

                // Readings of 0 or less, or of 65000 and above, are not drawn.
                if (raw_value > 0 && raw_value < 65000)
                {
                    raw_scaled = raw_value * Mymodel.ScaleFactor;
                    // Each point is the beam's table direction times the scaled range, shifted by
                    // the install-position offset.
                    var realX =
                        xy_table.get_x_table(i) * raw_scaled + live_view_offset_x;
                    var realY =
                        xy_table.get_y_table(i) * raw_scaled + live_view_offset_y;

                    // Only points strictly inside the canvas use a dot, so visibleCount can never
                    // exceed beam_list or the pool size.
                    if (realX > 0 && realY > 0 && realX < previousWidth && realY < previousHeight)
                    {
                        Ellipse dot = backgroundDotPool[visibleCount++];
                        // Shifting by 1.2, half of BackgroundDotSize (2.4), centres the dot on the
                        // point.
                        Canvas.SetLeft(dot, realX - 1.2);
                        Canvas.SetTop(dot, realY - 1.2);

                        // Visibility is changed only when it differs, which avoids needless
                        // property changes on each frame.
                        if (dot.Visibility != Visibility.Visible)
                        {
                            dot.Visibility = Visibility.Visible;
                        }
                    }
                }
            }

            // Dots unused by this frame are hidden, so points from an earlier frame don't stay on
            // screen.
            for (int i = visibleCount; i < backgroundDotPool.Count; i++)
            {
                if (backgroundDotPool[i].Visibility != Visibility.Collapsed)
                {
                    backgroundDotPool[i].Visibility = Visibility.Collapsed;
                }
            }

            RenderBackgroundOffsetDots(buffer, beam_list, live_view_offset_x, live_view_offset_y);
        }

        /// <summary>
        /// Stores the background frame on the UI thread without blocking the sender. During the
        /// initial auto-fit, the attempt runs here only if a live frame has already arrived.
        /// </summary>
        public void Make_Background_Info(byte[] buffer)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Make_Background_Info(buffer)));
                return;
            }

            BackGround_Buffer = buffer;

            if (initialAutoFitPending && viewModel?.Connected == true)
            {
                initialAutoFitHasBackgroundFrame = true;

                if (initialAutoFitHasLiveFrame)
                {
                    TryApplyInitialAutoFit();
                }
            }
        }

        /// <summary>
        /// Stores the live frame on the UI thread without blocking the sender. While the initial
        /// auto-fit is pending and the viewer is connected, each live frame triggers an attempt,
        /// whether or not a background frame has arrived.
        /// </summary>
        public void Make_Live_Info(byte[] buffer)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Make_Live_Info(buffer)));
                return;
            }

            Live_Buffer = buffer;

            if (initialAutoFitPending && viewModel?.Connected == true)
            {
                initialAutoFitHasLiveFrame = true;
                TryApplyInitialAutoFit();
            }
        }

        /// <summary>
        /// Puts back on the background canvas any pooled dot that has lost its parent, then creates
        /// dots until the pool holds at least count. This method only ever adds dots.
        /// </summary>
        void EnsureBackgroundDotPool(int count)
        {
            for (int i = 0; i < backgroundDotPool.Count; i++)
            {
                if (backgroundDotPool[i].Parent == null)
                {
                    Live_Viewer_Background.Children.Add(backgroundDotPool[i]);
                }
            }

            while (backgroundDotPool.Count < count)
            {
                Ellipse dot = CreateViewerDot(BackgroundDotSize, BackgroundDotBrush, 0.48);
                backgroundDotPool.Add(dot);
                Live_Viewer_Background.Children.Add(dot);
            }
        }

        /// <summary>
        /// Windows Forms tray icon kept by the WPF window.
        /// </summary>
        private System.Windows.Forms.NotifyIcon trayIcon;
    }
}
