/*
 * Renders a live sensor scan and its viewer chrome inside the main window. Each frame's per-beam
 * distances in a byte buffer are pushed out by a fixed offset, turned into points with a per-beam
 * unit table, and scaled onto a canvas as pooled dots. The same points are grouped by beam
 * adjacency, split into horizontal or vertical runs, boxed, and merged into outline rectangles.
 * UpdateGridLines rebuilds the grid, then redraws the detection wedge and the distance labels, all
 * of them derived from Install_Postion and Mymodel.ScaleFactor. The rest handles dragging, the
 * window buttons, and hiding to a tray icon on minimize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GUI.Model;
using GUI.ViewModel;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;

namespace GUI.View
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Install position key shared by the grid, the detection wedge and the labels;
        /// InstallPositionHelper reads it to choose the origin, the angle offset and which label
        /// rows are hidden.
        /// </summary>
        private string Install_Postion = "Left";
        private readonly List<Ellipse> backgroundDotPool = new List<Ellipse>();
        /// <summary>
        /// Reused offset dots, one per drawn point at most; the pool only grows, and dots left over
        /// in a frame are collapsed rather than removed.
        /// </summary>
        private readonly List<Ellipse> backgroundOffsetDotPool = new List<Ellipse>();
        /// <summary>
        /// Reused cluster outline rectangles, handled the same way as the dot pool: grown on
        /// demand, never shrunk, extras collapsed.
        /// </summary>
        private readonly List<Rectangle> backgroundOffsetClusterBoxPool = new List<Rectangle>();
        private Rectangle rect = new Rectangle();
        private Rectangle rect2 = new Rectangle();
        private Rectangle rect3 = new Rectangle();
        private Rectangle rect4 = new Rectangle();
        private readonly List<OnboardingStep> onboardingSteps = new List<OnboardingStep>();
        private int onboardingStepIndex = -1;

        public MainWindow()
        {
            InitializeComponent();
            // DataContext is only set once InitializeComponent has loaded the XAML, so this has to
            // come after it; the as-cast gives null for any other type, and MainModel is still
            // constructed with that null.
            viewModel = this.DataContext as MainViewModel;
            Mymodel = new MainModel(viewModel);
            if (viewModel != null)
            {
                viewModel.PropertyChanged += MainViewModel_PropertyChanged;
            }
            SyncZoomSlider();
            SyncDetectObjRangeFromCurrentValues();

            // WPF has not laid the view out yet, so these usually start at 0; the dot renderer
            // uses them as the canvas bounds.
            previousWidth = Live_View.ActualWidth;
            previousHeight = Live_View.ActualHeight;
			Live_View.SizeChanged += Live_Viewer_SizeChanged;
            Loaded += MainWindow_Loaded;

			// 트레이 아이콘 추가
			this.trayIcon = new System.Windows.Forms.NotifyIcon();
			// SR 트레이 아이콘은 원본 솔리드 아이콘(SR마크.ico)을 그대로 사용한다.
			this.trayIcon.Icon = LoadTrayIcon();
            // NotifyIcon shows this text as the tray tooltip.
            this.trayIcon.Text = "LZR 설정 콘솔";
			this.trayIcon.DoubleClick += TrayIcon_DoubleClick;

			// 트레이 아이콘 이벤트 핸들러 등록
			this.StateChanged += MainWindow_StateChanged;
        }

		// SR 원본 아이콘을 트레이/최소화 상태용으로 그대로 로드한다
		private static System.Drawing.Icon LoadTrayIcon()
		{
			// Loads the .ico packed into the application assembly; a null result gives the tray no
			// icon at all.
			var iconResource = System.Windows.Application.GetResourceStream(
				new Uri("pack://application:,,,/SR마크.ico", UriKind.Absolute));
			if (iconResource == null) return null;
			using (var stream = iconResource.Stream)
			using (var icon = new System.Drawing.Icon(stream))
			{
				// The stream and the icon built from it are disposed when the using blocks end, so
				// a clone is returned that outlives them.
				return (System.Drawing.Icon)icon.Clone();
			}
		}
        /// <summary>
        /// While onboarding is open, the click is marked handled and ignored. Otherwise DragMove
        /// runs only for presses inside a fixed band at x 0..1900 and y 0..100 in window
        /// coordinates, and only in the Normal state. For example, a press at (500, 40) starts a
        /// drag, but one at (500, 150) or any press while maximized does not.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isOnboardingOpen)
            {
                e.Handled = true;
                return;
            }

            Point position = e.GetPosition(this);

            double grid_left = 0;
            double grid_right = 1900;
            double grid_top = 0;
            double grid_bottom = 100;

            bool x_check = position.X >= grid_left && position.X <= grid_right;
            bool y_check = position.Y >= grid_top && position.Y <= grid_bottom;

            if (x_check && y_check && WindowState == WindowState.Normal)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// Change notice goes by reference only: assigning the same array again after altering its
        /// contents raises no PropertyChanged.
        /// </summary>
        public byte[] Live_Buffer
        {
            get { return live_buffer; }
            set
            {
                if (live_buffer != value)
                {
                    live_buffer = value;
                    OnPropertyChanged("Live_Buffer");
                }
            }
        }

        /// <summary>
        /// Per beam: reading r, working distance d = r + BackgroundOffsetDistance, sensor point =
        /// unit vector × d, canvas point = sensor point × ScaleFactor + offset. Example: r 1000,
        /// offset 200 → d 1200; unit (0.5, 0.866) → (600, 1039.2); scale 0.1 and offsets (400, 0) →
        /// (460, 103.92). Points off the canvas are kept for clustering but get no dot.
        /// </summary>
        private void RenderBackgroundOffsetDots(byte[] buffer, int beamCount, double xOffset, double yOffset)
        {
            // The caller's buffer is not checked here; Mymodel must be non-null because the scale
            // factor is read on every beam.
            if (Live_Viewer_BackgroundOffset == null || Mymodel == null || beamCount < 1)
            {
                return;
            }

            // The pool must hold at least beamCount dots, since dotIndex can reach one per beam
            // and indexes the pool directly.
            EnsureBackgroundOffsetDotPool(beamCount);
            List<BackgroundOffsetPoint> offsetPoints = new List<BackgroundOffsetPoint>();

            int dotIndex = 0;
            for (int i = 0; i < beamCount; i++)
            {
                int sourceDist = Data_Filter.ReadData(buffer, i);
                // Readings of 0 or less and of 65000 or more are treated as no return and produce
                // neither a dot nor a cluster point.
                if (sourceDist <= 0 || sourceDist >= 65000)
                {
                    continue;
                }

                double workingDist = sourceDist + BackgroundOffsetDistance;
                double unitX = xy_table.get_x_table(i);
                double unitY = xy_table.get_y_table(i);
                double rawX = unitX * workingDist;
                double rawY = unitY * workingDist;

                // The same point is stored for clustering, so the cluster boxes line up with the
                // dots.
                double canvasX = rawX * Mymodel.ScaleFactor + xOffset;
                double canvasY = rawY * Mymodel.ScaleFactor + yOffset;

                offsetPoints.Add(new BackgroundOffsetPoint(i, new Point(rawX, rawY), new Point(canvasX, canvasY)));

                // Bounds are strict, so a point lying exactly on an edge or at 0 gets no dot,
                // though it was already added to the cluster list.
                if (canvasX <= 0 || canvasY <= 0 || canvasX >= previousWidth || canvasY >= previousHeight)
                {
                    continue;
                }

                // The dot is centred on the point by pulling it back 1.4 px on each axis.
                Ellipse dot = backgroundOffsetDotPool[dotIndex++];
                Canvas.SetLeft(dot, canvasX - 1.4);
                Canvas.SetTop(dot, canvasY - 1.4);
                if (dot.Visibility != Visibility.Visible)
                {
                    dot.Visibility = Visibility.Visible;
                }
            }

            // Dots beyond this frame's count are collapsed so that points from the previous frame
            // do not linger.
            for (int i = dotIndex; i < backgroundOffsetDotPool.Count; i++)
            {
                if (backgroundOffsetDotPool[i].Visibility != Visibility.Collapsed)
                {
                    backgroundOffsetDotPool[i].Visibility = Visibility.Collapsed;
                }
            }

            // Clustering receives every valid reading in beam order, including the off-canvas
            // ones, so a box can extend past the visible area.
            RenderBackgroundOffsetClusterBoxes(offsetPoints, xOffset, yOffset);
        }

        /// <summary>
        /// First puts back any pooled dot that has lost its parent, for example after the layer's
        /// children were cleared elsewhere, so reused dots are always in the visual tree; then adds
        /// new dots until the pool reaches count.
        /// </summary>
        private void EnsureBackgroundOffsetDotPool(int count)
        {
            for (int i = 0; i < backgroundOffsetDotPool.Count; i++)
            {
                if (backgroundOffsetDotPool[i].Parent == null)
                {
                    Live_Viewer_BackgroundOffset.Children.Add(backgroundOffsetDotPool[i]);
                }
            }

            while (backgroundOffsetDotPool.Count < count)
            {
                Ellipse dot = CreateViewerDot(
                    BackgroundOffsetDotSize,
                    BackgroundOffsetDotBrush,
                    0.84);

                backgroundOffsetDotPool.Add(dot);
                Live_Viewer_BackgroundOffset.Children.Add(dot);
            }
        }

        /// <summary>
        /// Boxes are built in sensor units and mapped with the same scale and offset as the dots,
        /// so they line up. Each side gets the padding, and both sides are held to the minimum
        /// size. Example: a box 50 units wide at scale 0.1 with padding 3 gives 5 + 6 = 11 px
        /// before the minimum is applied. Mymodel is not checked here and must be non-null.
        /// </summary>
        private void RenderBackgroundOffsetClusterBoxes(IList<BackgroundOffsetPoint> offsetPoints, double xOffset, double yOffset)
        {
            if (Live_Viewer_BackgroundClusters == null)
            {
                return;
            }

            List<Rect> clusterBoxes = BuildBackgroundOffsetClusterBoxes(offsetPoints);
            EnsureBackgroundOffsetClusterBoxPool(clusterBoxes.Count);

            int clusterBoxIndex = 0;
            foreach (Rect clusterBox in clusterBoxes)
            {
                double left = clusterBox.Left * Mymodel.ScaleFactor + xOffset - BackgroundOffsetClusterBoxPadding;
                double top = clusterBox.Top * Mymodel.ScaleFactor + yOffset - BackgroundOffsetClusterBoxPadding;
                double width = Math.Max(
                    BackgroundOffsetClusterMinimumBoxSize,
                    clusterBox.Width * Mymodel.ScaleFactor + BackgroundOffsetClusterBoxPadding * 2);
                double height = Math.Max(
                    BackgroundOffsetClusterMinimumBoxSize,
                    clusterBox.Height * Mymodel.ScaleFactor + BackgroundOffsetClusterBoxPadding * 2);

                // The pool was sized to clusterBoxes.Count just above, so this index stays in
                // range.
                Rectangle rect = backgroundOffsetClusterBoxPool[clusterBoxIndex++];
                rect.Width = width;
                rect.Height = height;
                Canvas.SetLeft(rect, left);
                Canvas.SetTop(rect, top);
                if (rect.Visibility != Visibility.Visible)
                {
                    rect.Visibility = Visibility.Visible;
                }
            }

            // Hides boxes left over from a frame that had more clusters.
            for (int i = clusterBoxIndex; i < backgroundOffsetClusterBoxPool.Count; i++)
            {
                if (backgroundOffsetClusterBoxPool[i].Visibility != Visibility.Collapsed)
                {
                    backgroundOffsetClusterBoxPool[i].Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// A single greedy pass where each point is compared only with the last point of the open
        /// cluster, so input order matters; it relies on points arriving in rising beam order. Any
        /// break in the chain starts a new cluster, and an empty or null input yields no clusters.
        /// </summary>
        private static List<List<BackgroundOffsetPoint>> BuildBackgroundOffsetClusters(IList<BackgroundOffsetPoint> offsetPoints)
        {
            List<List<BackgroundOffsetPoint>> clusters = new List<List<BackgroundOffsetPoint>>();
            if (offsetPoints == null || offsetPoints.Count == 0)
            {
                return clusters;
            }

            List<BackgroundOffsetPoint> currentCluster = null;
            foreach (BackgroundOffsetPoint offsetPoint in offsetPoints)
            {
                if (currentCluster == null ||
                    !AreBackgroundOffsetPointsConnected(currentCluster[currentCluster.Count - 1], offsetPoint))
                {
                    currentCluster = new List<BackgroundOffsetPoint>();
                    clusters.Add(currentCluster);
                }

                currentCluster.Add(offsetPoint);
            }

            return clusters;
        }

        /// <summary>
        /// Pipeline: beam-connected clusters, then straight runs within each cluster, then one box
        /// per long-enough run, then merging of nearby boxes on the same axis, returning only their
        /// bounds.
        /// </summary>
        private static List<Rect> BuildBackgroundOffsetClusterBoxes(IList<BackgroundOffsetPoint> offsetPoints)
        {
            List<BackgroundOffsetClusterBox> clusterBoxes = new List<BackgroundOffsetClusterBox>();
            foreach (List<BackgroundOffsetPoint> cluster in BuildBackgroundOffsetClusters(offsetPoints))
            {
                foreach (BackgroundOffsetAxisRun axisRun in SplitBackgroundOffsetClusterByAxis(cluster))
                {
                    AddBackgroundOffsetClusterBox(axisRun, clusterBoxes);
                }
            }

            List<Rect> mergedClusterBoxes = new List<Rect>();
            foreach (BackgroundOffsetClusterBox clusterBox in MergeBackgroundClusterBoxes(clusterBoxes))
            {
                mergedClusterBoxes.Add(clusterBox.Bounds);
            }

            return mergedClusterBoxes;
        }

        /// <summary>
        /// Cuts a cluster into runs that keep one dominant direction. Segments with no clear axis
        /// join whatever run is open. When the direction changes, the run is closed and the next
        /// one starts from its last point, so neighbouring runs share the corner point. Example:
        /// A→B→C heading sideways and C→D→E heading down give [A,B,C] horizontal and [C,D,E]
        /// vertical.
        /// </summary>
        private static List<BackgroundOffsetAxisRun> SplitBackgroundOffsetClusterByAxis(IList<BackgroundOffsetPoint> cluster)
        {
            List<BackgroundOffsetAxisRun> axisRuns = new List<BackgroundOffsetAxisRun>();
            if (cluster == null || cluster.Count == 0)
            {
                return axisRuns;
            }

            List<BackgroundOffsetPoint> currentRun = new List<BackgroundOffsetPoint> { cluster[0] };
            BackgroundOffsetClusterAxis currentAxis = BackgroundOffsetClusterAxis.Unknown;

            for (int i = 1; i < cluster.Count; i++)
            {
                BackgroundOffsetPoint previous = cluster[i - 1];
                BackgroundOffsetPoint current = cluster[i];

                BackgroundOffsetClusterAxis segmentAxis = GetBackgroundOffsetClusterAxis(previous, current);
                if (segmentAxis == BackgroundOffsetClusterAxis.Unknown)
                {
                    currentRun.Add(current);
                    continue;
                }

                if (currentAxis == BackgroundOffsetClusterAxis.Unknown)
                {
                    currentAxis = segmentAxis;
                    currentRun.Add(current);
                    continue;
                }

                if (currentAxis == segmentAxis)
                {
                    currentRun.Add(current);
                    continue;
                }

                axisRuns.Add(new BackgroundOffsetAxisRun(currentRun, currentAxis));
                // The turn point is carried into the new run so the two boxes meet at the corner
                // instead of leaving a gap.
                currentRun = new List<BackgroundOffsetPoint> { currentRun[currentRun.Count - 1], current };
                currentAxis = segmentAxis;
            }

            // A run that never gained an axis from single steps is classified by its endpoints, so
            // many small diagonal-looking steps can still add up to a clear direction.
            if (currentAxis == BackgroundOffsetClusterAxis.Unknown && currentRun.Count > 1)
            {
                currentAxis = GetBackgroundOffsetClusterAxis(currentRun[0], currentRun[currentRun.Count - 1]);
            }

            // The last run is always added, even a single point; AddBackgroundOffsetClusterBox
            // drops runs that are too short.
            axisRuns.Add(new BackgroundOffsetAxisRun(currentRun, currentAxis));
            return axisRuns;
        }

        /// <summary>
        /// Classifies a step by which change dominates by the configured ratio. Steps of 0.001 or
        /// less on both axes give Unknown. With a ratio of 2, for instance, dx 10 and dy 3 is
        /// horizontal, dx 3 and dy 10 is vertical, and dx 10 and dy 6 is Unknown.
        /// </summary>
        private static BackgroundOffsetClusterAxis GetBackgroundOffsetClusterAxis(
            BackgroundOffsetPoint first,
            BackgroundOffsetPoint second)
        {
            double deltaX = Math.Abs(second.SensorPoint.X - first.SensorPoint.X);
            double deltaY = Math.Abs(second.SensorPoint.Y - first.SensorPoint.Y);

            if (deltaX <= 0.001 && deltaY <= 0.001)
            {
                return BackgroundOffsetClusterAxis.Unknown;
            }

            if (deltaX >= deltaY * BackgroundOffsetClusterAxisDominanceRatio)
            {
                return BackgroundOffsetClusterAxis.Horizontal;
            }

            if (deltaY >= deltaX * BackgroundOffsetClusterAxisDominanceRatio)
            {
                return BackgroundOffsetClusterAxis.Vertical;
            }

            return BackgroundOffsetClusterAxis.Unknown;
        }

        /// <summary>
        /// Runs with fewer than the minimum point count are ignored. The box is the min/max of the
        /// run's sensor points grown by the expansion on every side; with a positive expansion, a
        /// perfectly straight run still gets a nonzero thickness and survives the merge step's
        /// empty-size filter.
        /// </summary>
        private static void AddBackgroundOffsetClusterBox(
            BackgroundOffsetAxisRun run,
            List<BackgroundOffsetClusterBox> clusterBoxes)
        {
            IList<BackgroundOffsetPoint> cluster = run.Points;
            if (cluster == null || cluster.Count < BackgroundOffsetClusterMinimumPointCount || clusterBoxes == null)
            {
                return;
            }

            double left = cluster.Min(point => point.SensorPoint.X) - BackgroundOffsetClusterExpansion;
            double right = cluster.Max(point => point.SensorPoint.X) + BackgroundOffsetClusterExpansion;
            double top = cluster.Min(point => point.SensorPoint.Y) - BackgroundOffsetClusterExpansion;
            double bottom = cluster.Max(point => point.SensorPoint.Y) + BackgroundOffsetClusterExpansion;

            clusterBoxes.Add(new BackgroundOffsetClusterBox(
                new Rect(left, top, right - left, bottom - top),
                run.Axis));
        }

        /// <summary>
        /// Drops empty or zero-sized boxes, then repeats: it finds the first mergeable pair,
        /// replaces the earlier box with their union, removes the later one, and rescans from the
        /// start. A union moves the box centre, so earlier pairs must be checked again; the loop
        /// ends when a full scan merges nothing.
        /// </summary>
        private static List<BackgroundOffsetClusterBox> MergeBackgroundClusterBoxes(
            IList<BackgroundOffsetClusterBox> clusterBoxes)
        {
            List<BackgroundOffsetClusterBox> mergedClusterBoxes = new List<BackgroundOffsetClusterBox>();
            if (clusterBoxes == null)
            {
                return mergedClusterBoxes;
            }

            foreach (BackgroundOffsetClusterBox clusterBox in clusterBoxes)
            {
                if (!clusterBox.Bounds.IsEmpty && clusterBox.Bounds.Width > 0 && clusterBox.Bounds.Height > 0)
                {
                    mergedClusterBoxes.Add(clusterBox);
                }
            }

            bool mergedAny;
            do
            {
                mergedAny = false;
                for (int i = 0; i < mergedClusterBoxes.Count && !mergedAny; i++)
                {
                    for (int j = i + 1; j < mergedClusterBoxes.Count; j++)
                    {
                        if (!CanMergeBackgroundClusterBoxes(mergedClusterBoxes[i], mergedClusterBoxes[j]))
                        {
                            continue;
                        }

                        mergedClusterBoxes[i] = CreateBackgroundClusterBoxUnion(
                            mergedClusterBoxes[i],
                            mergedClusterBoxes[j]);
                        mergedClusterBoxes.RemoveAt(j);
                        mergedAny = true;
                        break;
                    }
                }
            } while (mergedAny);

            return mergedClusterBoxes;
        }

        /// <summary>
        /// Only boxes that share a known axis may merge; Unknown boxes never merge. Centres are
        /// compared by squared distance against the squared limit, which avoids a square root and
        /// gives the same result for non-negative distances.
        /// </summary>
        private static bool CanMergeBackgroundClusterBoxes(
            BackgroundOffsetClusterBox left,
            BackgroundOffsetClusterBox right)
        {
            if (left.Axis == BackgroundOffsetClusterAxis.Unknown ||
                left.Axis != right.Axis)
            {
                return false;
            }

            double leftCenterX = left.Bounds.Left + left.Bounds.Width / 2.0;
            double leftCenterY = left.Bounds.Top + left.Bounds.Height / 2.0;
            double rightCenterX = right.Bounds.Left + right.Bounds.Width / 2.0;
            double rightCenterY = right.Bounds.Top + right.Bounds.Height / 2.0;
            double deltaX = leftCenterX - rightCenterX;
            double deltaY = leftCenterY - rightCenterY;

            return deltaX * deltaX + deltaY * deltaY <= BackgroundOffsetClusterBoxMergeDistance * BackgroundOffsetClusterBoxMergeDistance;
        }

        /// <summary>
        /// Takes the left box's axis; CanMergeBackgroundClusterBoxes has already made the two axes
        /// equal.
        /// </summary>
        private static BackgroundOffsetClusterBox CreateBackgroundClusterBoxUnion(
            BackgroundOffsetClusterBox left,
            BackgroundOffsetClusterBox right)
        {
            double mergedLeft = Math.Min(left.Bounds.Left, right.Bounds.Left);
            double mergedRight = Math.Max(left.Bounds.Right, right.Bounds.Right);
            double mergedTop = Math.Min(left.Bounds.Top, right.Bounds.Top);
            double mergedBottom = Math.Max(left.Bounds.Bottom, right.Bounds.Bottom);

            return new BackgroundOffsetClusterBox(
                new Rect(
                    mergedLeft,
                    mergedTop,
                    mergedRight - mergedLeft,
                    mergedBottom - mergedTop),
                left.Axis);
        }

        private static bool AreBackgroundOffsetPointsConnected(
            BackgroundOffsetPoint previous,
            BackgroundOffsetPoint next)
        {
            return AreBackgroundClusterPointsConnected(
                previous.BeamIndex,
                previous.SensorPoint.X,
                previous.SensorPoint.Y,
                next.BeamIndex,
                next.SensorPoint.X,
                next.SensorPoint.Y);
        }

        /// <summary>
        /// The next point must come after the previous one by 1 to
        /// BackgroundOffsetClusterMaxBeamGap beams, and the allowed distance grows linearly with
        /// the gap. Example: with a max point gap of 50, a gap of 2 beams allows 100 units, so
        /// points 80 units apart connect; the same points with a gap of 0 or a negative gap never
        /// connect.
        /// </summary>
        private static bool AreBackgroundClusterPointsConnected(
            int previousBeamIndex,
            double previousX,
            double previousY,
            int nextBeamIndex,
            double nextX,
            double nextY)
        {
            int beamGap = nextBeamIndex - previousBeamIndex;
            if (beamGap < 1 || beamGap > BackgroundOffsetClusterMaxBeamGap)
            {
                return false;
            }

            double deltaX = nextX - previousX;
            double deltaY = nextY - previousY;
            double allowedDistance = BackgroundOffsetClusterMaxPointGap * beamGap;
            return deltaX * deltaX + deltaY * deltaY <= allowedDistance * allowedDistance;
        }

        /// <summary>
        /// Same reattach-then-grow pattern as the dot pool, for the outline rectangles.
        /// </summary>
        private void EnsureBackgroundOffsetClusterBoxPool(int count)
        {
            for (int i = 0; i < backgroundOffsetClusterBoxPool.Count; i++)
            {
                if (backgroundOffsetClusterBoxPool[i].Parent == null)
                {
                    Live_Viewer_BackgroundClusters.Children.Add(backgroundOffsetClusterBoxPool[i]);
                }
            }

            while (backgroundOffsetClusterBoxPool.Count < count)
            {
                // Hit testing is off so the overlays never take mouse input meant for the view
                // beneath.
                Rectangle rect = new Rectangle
                {
                    Stroke = BackgroundOffsetClusterStrokeBrush,
                    Fill = BackgroundOffsetClusterFillBrush,
                    StrokeThickness = 1.5,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };

                backgroundOffsetClusterBoxPool.Add(rect);
                Live_Viewer_BackgroundClusters.Children.Add(rect);
            }
        }

        private static Ellipse CreateViewerDot(double size, Brush fill, double opacity)
        {
            return new Ellipse
            {
                Width = size,
                Height = size,
                Fill = fill,
                Opacity = opacity,
                IsHitTestVisible = false,
                SnapsToDevicePixels = false
            };
        }

        /// <summary>
        /// A frozen brush cannot be changed again and can be shared by many elements, and across
        /// threads, without change tracking.
        /// </summary>
        private static Brush CreateFrozenBrush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The one-millisecond delay lets the caller's handler finish before the modal box blocks;
        /// the box then opens on the captured UI context. As an async void method, callers cannot
        /// await it.
        /// </summary>
        public async void ShowModalMessageBoxAsync(string message)
        {
            await Task.Delay(1);
            ThemedMessageBox.Show(message, "LZR 설정 콘솔");
        }

		// 창 닫힐 경우
		private void Close_Btn_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window ends in OnClosed, which disposes the tray icon.
            Window.GetWindow(this).Close();
        }
        // 창 최소화 경우
        private void Min_Btn_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        // 창 최대화 경우
        private void Max_Btn_Click(object sender, RoutedEventArgs e)
        {
			// Toggles only between Normal and Maximized; a Minimized state becomes Normal.
			WindowState = (WindowState == WindowState.Normal) ? WindowState.Maximized : WindowState.Normal;
			// The button's content switches between two values to match the new state.
			Max_Btn.Content = (WindowState == WindowState.Normal) ? "1" : "2";
		}

		// 트레이 아이콘 이벤트 핸들러
		private void TrayIcon_DoubleClick(object sender, EventArgs e)
		{
			// The window was hidden on minimize, so it is shown first and then restored; setting
			// Normal raises StateChanged, which hides the tray icon again.
			Show();
			WindowState = WindowState.Normal;
		}

		/// <summary>
		/// Minimizing hides the window from the taskbar and leaves only the tray icon, and every
		/// other state hides the icon.
		/// </summary>
		private void MainWindow_StateChanged(object sender, EventArgs e)
		{
			if (this.WindowState == WindowState.Minimized)
			{
				Hide();
				trayIcon.Visible = true;
			}
			else
			{
				trayIcon.Visible = false;
			}
		}

		protected override void OnClosed(EventArgs e)
		{
			// NotifyIcon keeps its entry in the notification area until disposed, so this runs
			// before the base close.
			trayIcon.Dispose(); // 자원 해제
			base.OnClosed(e);
		}

		public void UpdateGridLines()
        {
            // Live_View holds only the grid lines (the layers lie over it in Live_Data_Frame), so
            // clearing it rebuilds the grid from scratch on each call.
            Live_View.Children.Clear();
            // The step is 100 sensor units in pixels; below 11 px the step becomes 1000 units.
            // Example: scale 0.05 gives 5 px, so the step becomes 50 px.
            double stepMeters = 100 * Mymodel.ScaleFactor;

            if (stepMeters <= 10)
            {
                stepMeters = 1000 * Mymodel.ScaleFactor;
            }

            double originX;
            double originY = InstallPositionHelper.GetYOffset(Install_Postion, Live_View.ActualHeight);
            if (InstallPositionHelper.UsesLeftOrigin(Install_Postion))
            {
                // Moves the origin line back by the remainder so it lies a whole number of steps
                // from the left edge. Example: width 1000 and step 60 → 500 % 60 = 20 → originX
                // 480 = 8 steps.
                double exceedX = (Live_View.ActualWidth / 2) % stepMeters;
                originX = (Live_View.ActualWidth / 2) - exceedX;
            }
            else if (InstallPositionHelper.IsTopRight(Install_Postion) ||
                     InstallPositionHelper.UsesRightBottomTransform(Install_Postion))
            {
                // Moving forward instead puts the origin a whole number of steps from the right
                // edge: with the same numbers, 520 = 1000 − 480.
                double exceedX = (Live_View.ActualWidth / 2) % stepMeters;
                originX = (Live_View.ActualWidth / 2) + exceedX;
            }
            else
            {
                originX = Live_View.ActualWidth / 2;
            }
 
            double x = originX;
            while (x < Live_View.ActualWidth)
            {
                AddGridLine(x, 0, x, Live_View.ActualHeight);
                x += stepMeters;
            }
            x = originX - stepMeters;
            while (x > 0)
            {
                AddGridLine(x, 0, x, Live_View.ActualHeight);
                x -= stepMeters;
            }

            // With an origin below the top edge, lines extend both ways from it; otherwise rows
            // simply start one step down from the top.
            if (originY > 0)
            {
                double y = originY;
                while (y < Live_View.ActualHeight)
                {
                    AddGridLine(0, y, Live_View.ActualWidth, y);
                    y += stepMeters;
                }
                y = originY - stepMeters;
                while (y > 0)
                {
                    AddGridLine(0, y, Live_View.ActualWidth, y);
                    y -= stepMeters;
                }
            }
            else
            {
                double y = stepMeters;
                while (y < Live_View.ActualHeight)
                {
                    AddGridLine(0, y, Live_View.ActualWidth, y);
                    y += stepMeters;
                }
            }

            // The wedge and the labels depend on the same size, scale and install position, so
            // they are refreshed after every grid rebuild.
            UpdateDetectionCone();
            UpdateGridLabelText();
            UpdateGridLabelLayout();
        }

        /// <summary>
        /// Calls from other threads are re-posted to the UI thread. The wedge is a closed, filled
        /// path from the install origin through sampled beam directions at a radius beyond the
        /// view, so the canvas cuts it to the visible field of view. Nothing is drawn with a zero
        /// size or fewer than 2 beams.
        /// </summary>
        public void UpdateDetectionCone()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateDetectionCone));
                return;
            }

            if (Live_Viewer_Fov == null || Mymodel == null)
            {
                return;
            }

            Live_Viewer_Fov.Children.Clear();

            double width = Live_View.ActualWidth;
            double height = Live_View.ActualHeight;
            if (width <= 0 || height <= 0 || MainModel.beam_value < 2)
            {
                return;
            }

            double installDegree = GetCurrentInstallDegree();
            double originX = InstallPositionHelper.GetXOffset(Install_Postion, width);
            double originY = InstallPositionHelper.GetYOffset(Install_Postion, height);
            // 1.35 times the view's diagonal reaches past every corner from any origin.
            double radius = Math.Sqrt(width * width + height * height) * 1.35;
            // At most 72 segments, so the path has at most 73 edge points whatever the beam count.
            int sampleCount = Math.Min(MainModel.beam_value - 1, 72);

            PathFigure figure = new PathFigure
            {
                StartPoint = new Point(originX, originY),
                IsClosed = true,
                IsFilled = true
            };

            for (int i = 0; i <= sampleCount; i++)
            {
                // Spreads the samples evenly and always includes the first and last beam. Example:
                // beam_value 1081 gives sampleCount 72 and beamIndex = 1080·i/72 = 15·i; with
                // beam_value 10, sampleCount is 9 and every beam is used.
                int beamIndex = Convert.ToInt32(Math.Round((MainModel.beam_value - 1) * i / (double)sampleCount));
                Point point = GetBeamPoint(originX, originY, radius, beamIndex, installDegree, Install_Postion);
                figure.Segments.Add(new LineSegment(point, true));
            }

            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(figure);

            Path path = new Path
            {
                Data = geometry,
                Fill = DetectionConeFillBrush,
                Stroke = DetectionConeStrokeBrush,
                StrokeThickness = 1,
                IsHitTestVisible = false,
                SnapsToDevicePixels = false
            };

            Live_Viewer_Fov.Children.Add(path);
        }

        /// <summary>
        /// A pending preview value wins over the view model's value, which wins over the model's;
        /// with no source the result is 0.
        /// </summary>
        private double GetCurrentInstallDegree()
        {
            if (hasInstallDegreePreview)
            {
                return installDegreePreview;
            }

            MainViewModel currentViewModel = this.DataContext as MainViewModel;
            if (currentViewModel != null)
            {
                return currentViewModel.INSTALL_DEGREE;
            }

            return Mymodel == null ? 0 : Mymodel.INSTALL_DEGREE;
        }

        /// <summary>
        /// Beam 0 points at Total_Angle + install degree + position offset, and each later beam
        /// turns back by one step, so the last beam sits at install degree + offset. Example:
        /// Total_Angle 270 and 1081 beams give 0.25° steps. Since WPF's y axis points down, growing
        /// angles turn clockwise on screen.
        /// </summary>
        private static Point GetBeamPoint(double originX, double originY, double radius, int beamIndex, double installDegree, string installPosition)
        {
            double angleStep = MainModel.Total_Angle / (MainModel.beam_value - 1);
            double angle = (MainModel.Total_Angle + installDegree + InstallPositionHelper.GetAngleOffset(installPosition) - angleStep * beamIndex) * Math.PI / 180.0;
            double x = originX + Math.Cos(angle) * radius;
            double y = originY + Math.Sin(angle) * radius;
            return new Point(x, y);
        }

        /// <summary>
        /// Five column labels sit at 0, ¼, ½, ¾ and the full width; each shows its distance from
        /// the origin divided by the scale, in sensor units. Example: width 800, originX 400, scale
        /// 0.1 → the first label is |0 − 400| / 0.1 = 4000. Top and bottom rows share the same
        /// text, as do left and right.
        /// </summary>
        private void UpdateGridLabelText()
        {
            double width = Live_View.ActualWidth;
            double height = Live_View.ActualHeight;

            if (width <= 0 || height <= 0 || Mymodel.ScaleFactor <= 0)
            {
                return;
            }

            double originX = InstallPositionHelper.GetXOffset(Install_Postion, width);
            double originY = InstallPositionHelper.GetYOffset(Install_Postion, height);
            TextBlock[] xTopLabels = { Grid_XTop0, Grid_XTop1, Grid_XTop2, Grid_XTop3, Grid_XTop4 };
            TextBlock[] xBottomLabels = { Grid_XBottom0, Grid_XBottom1, Grid_XBottom2, Grid_XBottom3, Grid_XBottom4 };
            // Label rows lying where the install position places the origin's edge are collapsed.
            SetGridLabelVisibility(xTopLabels, !InstallPositionHelper.IsBottomCenter(Install_Postion));
            SetGridLabelVisibility(xBottomLabels, !InstallPositionHelper.IsTopCenter(Install_Postion));
            for (int i = 0; i < xTopLabels.Length; i++)
            {
                string text = FormatGridDistance(Math.Abs(width * i / (xTopLabels.Length - 1) - originX) / Mymodel.ScaleFactor);
                xTopLabels[i].Text = text;
                xBottomLabels[i].Text = text;
            }

            TextBlock[] yLeftLabels = { Grid_YLeft0, Grid_YLeft1, Grid_YLeft2 };
            TextBlock[] yRightLabels = { Grid_YRight0, Grid_YRight1, Grid_YRight2 };
            SetGridLabelVisibility(yLeftLabels,
                !InstallPositionHelper.IsMiddleRight(Install_Postion) &&
                !InstallPositionHelper.IsBottomRight(Install_Postion));
            SetGridLabelVisibility(yRightLabels,
                !InstallPositionHelper.IsMiddleLeft(Install_Postion) &&
                !InstallPositionHelper.IsBottomLeft(Install_Postion));
            for (int i = 0; i < yLeftLabels.Length; i++)
            {
                string text = FormatGridDistance(Math.Abs(height * i / (yLeftLabels.Length - 1) - originY) / Mymodel.ScaleFactor);
                yLeftLabels[i].Text = text;
                yRightLabels[i].Text = text;
            }
        }

        /// <summary>
        /// N0 rounds to a whole number and adds the current culture's group separators, for example
        /// 4000 → "4,000" under an English culture.
        /// </summary>
        private static string FormatGridDistance(double value)
        {
            return value.ToString("N0");
        }

        private static void SetGridLabelVisibility(IEnumerable<TextBlock> labels, bool isVisible)
        {
            Visibility visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            foreach (TextBlock label in labels)
            {
                label.Visibility = visibility;
            }
        }

        /// <summary>
        /// Places labels at fixed pixel insets from the view edges. The column labels are kept
        /// inside the view. The row labels use a negative left inset and a right position past the
        /// right label column, which is why they are allowed to overflow sideways.
        /// </summary>
        private void UpdateGridLabelLayout()
        {
            double liveWidth = Live_View.ActualWidth;
            double liveHeight = Live_View.ActualHeight;

            if (liveWidth <= 0 || liveHeight <= 0)
            {
                return;
            }

            double labelEdgeInsetY = -8;
            double rightLabelLeft = liveWidth - 48 - 7 + 15;
            double topLabelTop = 7;
            double bottomLabelTop = liveHeight - 13 - 7;
            double rightLabelX = liveWidth - 48 - 7;
            double[] xLabelLefts =
            {
                7,
                liveWidth / 4 - 24,
                liveWidth / 2 - 24,
                liveWidth * 3 / 4 - 24,
                rightLabelX
            };

            TextBlock[] xTopLabels = { Grid_XTop0, Grid_XTop1, Grid_XTop2, Grid_XTop3, Grid_XTop4 };
            TextBlock[] xBottomLabels = { Grid_XBottom0, Grid_XBottom1, Grid_XBottom2, Grid_XBottom3, Grid_XBottom4 };
            for (int i = 0; i < xTopLabels.Length; i++)
            {
                SetGridLabelMargin(xTopLabels[i], xLabelLefts[i], topLabelTop, liveWidth, liveHeight);
                SetGridLabelMargin(xBottomLabels[i], xLabelLefts[i], bottomLabelTop, liveWidth, liveHeight);
            }

            double[] yLabelTops =
            {
                22,
                liveHeight / 2 - 6.5,
                liveHeight - 7 - 26 - 2
            };

            TextBlock[] yLeftLabels = { Grid_YLeft0, Grid_YLeft1, Grid_YLeft2 };
            TextBlock[] yRightLabels = { Grid_YRight0, Grid_YRight1, Grid_YRight2 };
            for (int i = 0; i < yLeftLabels.Length; i++)
            {
                SetGridLabelMargin(yLeftLabels[i], labelEdgeInsetY, yLabelTops[i], liveWidth, liveHeight, true);
                SetGridLabelMargin(yRightLabels[i], rightLabelLeft, yLabelTops[i], liveWidth, liveHeight, true);
            }
        }

        private static void SetGridLabelMargin(
            FrameworkElement label,
            double left,
            double top,
            double liveWidth,
            double liveHeight,
            bool allowHorizontalOverflow = false)
        {
            // Uses the label's explicit Width and Height; Math.Max keeps the upper bounds at 0 or
            // more when the view is smaller than the label.
            double maxLeft = Math.Max(0, liveWidth - label.Width);
            double maxTop = Math.Max(0, liveHeight - label.Height);
            // Row labels skip the horizontal clamp but are still kept vertically within the view.
            double clampedLeft = allowHorizontalOverflow ? left : Clamp(left, 0, maxLeft);
            label.HorizontalAlignment = HorizontalAlignment.Left;
            label.VerticalAlignment = VerticalAlignment.Top;
            label.Margin = new Thickness(clampedLeft, Clamp(top, 0, maxTop), 0, 0);
        }

        /// <summary>
        /// The lower bound is checked first, so if min ever exceeded max the result would be min;
        /// here max is never below the 0 lower bound.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }

        /// <summary>
        /// Grid lines are faint light gray at 10% opacity and go onto Live_View, which
        /// UpdateGridLines clears before each rebuild.
        /// </summary>
        private void AddGridLine(double x1, double y1, double x2, double y2)
        {
            Line line = new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = Brushes.LightGray,
                StrokeThickness = 1,
                Opacity = 0.10
            };
            Live_View.Children.Add(line);
        }
    }
}
