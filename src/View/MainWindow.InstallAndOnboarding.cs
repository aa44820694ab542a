/*
 * Handles two jobs for the main window: placing the sensor and zone drawings in the live view for
 * the chosen install position, and running a step-by-step guide overlay over the window's
 * controls. An install-position button sets Install_Postion on the window and the model, then
 * redraws the sensor markers, grid lines and background, so the view follows that shared field.
 * The guide keeps its state in isOnboardingOpen, onboardingStepIndex and onboardingSteps. Each
 * step change recomputes a shaded frame around the step's target control and places a text card
 * beside it. Finishing or skipping the guide stores the guide version in the user settings, so it
 * opens by itself only once per version.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using GUI.Model;


namespace GUI.View {
    public partial class MainWindow : Window {
        /// <summary>
        /// Returns the distance between the largest and smallest index in the list, in any order;
        /// for example [3, 7, 5] gives 7 - 3 = 4. A single index gives 0.
        /// </summary>
        private static int GetIndexSpanFromIndices(List<int> indices) {
            // A null or empty list has no span and yields 0, so the sentinel min and max values
            // below are never subtracted.
            if (indices == null || indices.Count == 0) {
                return 0;
            }

            int minIndex = int.MaxValue;
            int maxIndex = int.MinValue;
            foreach (int index in indices) {
                if (index < minIndex) {
                    minIndex = index;
                }
                if (index > maxIndex) {
                    maxIndex = index;
                }
            }

            return maxIndex - minIndex;
        }

        /// <summary>
        /// Sorts the caller's list in place, so the caller sees it reordered afterwards. For an odd
        /// count it returns the middle item; for an even count it returns the mean of the two
        /// middle items, e.g. [4, 1, 3, 2] sorts to [1, 2, 3, 4] and gives (2 + 3) / 2 = 2.5.
        /// </summary>
        private static double GetMedian(List<double> values) {
            if (values == null || values.Count == 0) {
                return 0;
            }

            values.Sort();
            int middleIndex = values.Count / 2;
            if (values.Count % 2 == 1) {
                return values[middleIndex];
            }

            return (values[middleIndex - 1] + values[middleIndex]) / 2.0;
        }

        /// <summary>
        /// Linear-interpolation quantile on a sorted copy, so unlike GetMedian the caller's list
        /// keeps its order. For [10, 20, 30, 40] at 0.25 the position is 3 * 0.25 = 0.75, which
        /// lies between index 0 and index 1 with ratio 0.75, giving 10 + (20 - 10) * 0.75 = 17.5.
        /// </summary>
        private static double GetQuantile(List<double> values, double quantile) {
            if (values == null || values.Count == 0) {
                return 0;
            }

            List<double> sortedValues = new List<double>(values);
            sortedValues.Sort();
            double clampedQuantile = Clamp(quantile, 0, 1);
            // Position runs from 0 for the lowest value to Count - 1 for the highest, so quantile
            // 0 returns the minimum and 1 the maximum.
            double position = (sortedValues.Count - 1) * clampedQuantile;
            int lowerIndex = (int)Math.Floor(position);
            int upperIndex = (int)Math.Ceiling(position);
            // When the position is a whole number, floor and ceiling meet and no interpolation is
            // needed. This also covers a one-item list, where the position is always 0.
            if (lowerIndex == upperIndex) {
                return sortedValues[lowerIndex];
            }

            double ratio = position - lowerIndex;
            return sortedValues[lowerIndex] + (sortedValues[upperIndex] - sortedValues[lowerIndex]) * ratio;
        }

        /// <summary>
        /// Median of the absolute distances from the given median; for [1, 2, 9] with median 2 the
        /// distances are [1, 0, 7], whose median is 1. An empty list gives 0 through GetMedian.
        /// </summary>
        private static double GetMedianAbsoluteDeviation(List<double> values, double median) {
            List<double> deviations = new List<double>(values.Count);
            foreach (double value in values) {
                deviations.Add(Math.Abs(value - median));
            }

            return GetMedian(deviations);
        }

        /// <summary>
        /// The preview flag and degree are stored before the null check, so a preview chosen before
        /// the model or live view exists is still remembered. The redraw only runs once both are
        /// present.
        /// </summary>
        private void ApplyInstallDegreePreview(double degree) {
            hasInstallDegreePreview = true;
            installDegreePreview = degree;

            if (Mymodel == null || Live_View == null) {
                return;
            }

            // The degree and the current install position go to Init_Sin_Cos_Table before the cone
            // and background are redrawn, so those redraws see the new angle.
            xy_table.Init_Sin_Cos_Table(degree, Install_Postion);
            UpdateDetectionCone();
            RenderBackground(BackGround_Buffer);
        }

        //감지 영역
        public void Zone_Maker(int left, int right, int top, int bottom, Canvas canvas, Rectangle rect, Brush color) {
            // Canvas children may only be touched on the UI thread, so a call from another thread
            // re-posts itself with the same arguments and returns. The drawing then happens later,
            // not before this call returns.
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(() => {
                    Zone_Maker(left, right, top, bottom, canvas, rect, color);
                }));
                return;
            }
            // x1 ends up as the zone's left edge, x2 as its top edge, y1 as its width and y2 as
            // its height. They are passed to MakeClippedZone in the order x1, x2, y1, y2 to match
            // its left, top, width, height parameters.
            double x1;
            double y1;
            double x2;
            double y2;

            // The origin point here grows the zone upward: the top edge is the y offset minus
            // bottom * ScaleFactor, and the height spans bottom - top.
            if (InstallPositionHelper.UsesBottomTransform(Install_Postion)) {
                double bottomTransformXOffset = InstallPositionHelper.GetXOffset(Install_Postion, previousWidth);
                double bottomTransformYOffset = InstallPositionHelper.GetYOffset(Install_Postion, previousHeight);

                x1 = bottomTransformXOffset + left * Mymodel.ScaleFactor;
                y1 = (right - left) * Mymodel.ScaleFactor;
                x2 = bottomTransformYOffset - bottom * Mymodel.ScaleFactor;
                y2 = (bottom - top) * Mymodel.ScaleFactor;
            }
            else if (InstallPositionHelper.UsesLeftOrigin(Install_Postion)) {
                x1 = left * Mymodel.ScaleFactor;
                y1 = (right - left) * Mymodel.ScaleFactor;
                x2 = top * Mymodel.ScaleFactor + InstallPositionHelper.GetYOffset(Install_Postion, previousHeight);
                y2 = (bottom - top) * Mymodel.ScaleFactor;
            }
            else if (InstallPositionHelper.UsesRightBottomTransform(Install_Postion)) {
                double rightBottomTransformXOffset = InstallPositionHelper.GetXOffset(Install_Postion, previousWidth);
                double rightBottomTransformYOffset = InstallPositionHelper.GetYOffset(Install_Postion, previousHeight);

                x1 = rightBottomTransformXOffset - right * Mymodel.ScaleFactor;
                y1 = (right - left) * Mymodel.ScaleFactor;
                x2 = rightBottomTransformYOffset - bottom * Mymodel.ScaleFactor;
                y2 = (bottom - top) * Mymodel.ScaleFactor;
            }
            else {
                x1 = previousWidth - bottom * Mymodel.ScaleFactor;
                y1 = (bottom - top) * Mymodel.ScaleFactor;
                x2 = left * Mymodel.ScaleFactor + InstallPositionHelper.GetYOffset(Install_Postion, previousHeight);
                y2 = (right - left) * Mymodel.ScaleFactor;
                // For the top-centre position the horizontal start is moved left by half the view
                // width, so distances are measured from the middle of the view.
                if (InstallPositionHelper.IsTopCenter(Install_Postion)) {
                    x1 -= previousWidth / 2.0;
                }
            }

            MakeClippedZone(x1, x2, y1, y2, canvas, rect, color);
        }

        /// <summary>
        /// Clips the box to the previousWidth by previousHeight view. A box wholly outside the view
        /// clears the canvas instead of drawing; for example x1 = -10 with width 50 becomes x1 = 0
        /// with width 40.
        /// </summary>
        private void MakeClippedZone(double x1, double y1, double x2, double y2, Canvas canvas, Rectangle rect, Brush color) {
            // Catches boxes that start past the right or bottom edge, or end at or before the left
            // or top edge. Any of these leaves nothing to draw, so the old zone drawing is
            // removed.
            if (x1 >= previousWidth || y1 >= previousHeight || x1 + x2 <= 0 || y1 + y2 <= 0) {
                canvas.Children.Clear();
                return;
            }

            if (x1 < 0) {
                x2 += x1;
                x1 = 0;
            }

            if (y1 < 0) {
                y2 += y1;
                y1 = 0;
            }

            // A box crossing the right or bottom edge is cut back so it ends exactly on that edge.
            if (x1 + x2 > previousWidth) {
                x2 = previousWidth - x1;
            }

            if (y1 + y2 > previousHeight) {
                y2 = previousHeight - y1;
            }

            // Clipping can still leave a zero or negative size, such as a zero-width input zone.
            // In that case the canvas is cleared rather than handed to Make_Zone.
            if (x2 > 0 && y2 > 0) {
                Make_Zone(x1, y1, x2, y2, canvas, rect, color);
            }
            else {
                canvas.Children.Clear();
            }
        }

        /// <summary>
        /// Before layout has run, ActualWidth and ActualHeight are 0, so the last known view size
        /// is used instead. If neither size is known yet, the markers are left where they are.
        /// </summary>
        private void UpdateLiveSensorMarkerPosition() {
            double width = Live_View.ActualWidth > 0 ? Live_View.ActualWidth : previousWidth;
            double height = Live_View.ActualHeight > 0 ? Live_View.ActualHeight : previousHeight;

            if (width <= 0 || height <= 0) {
                return;
            }

            // Each marker is paired with the same position string that SetViewerInstallPosition
            // stores, so the offsets match those the zones use.
            SetLiveSensorMarkerPosition(Live_Frame_Sensor_TopLeft, "Left", width, height);
            SetLiveSensorMarkerPosition(Live_Frame_Sensor_TopCenter, "Center", width, height);
            SetLiveSensorMarkerPosition(Live_Frame_Sensor_TopRight, "Right", width, height);
            SetLiveSensorMarkerPosition(Live_Frame_Sensor_MiddleLeft, "MiddleLeft", width, height);
            SetLiveSensorMarkerPosition(Live_Frame_Sensor_MiddleRight, "MiddleRight", width, height);
            SetLiveSensorMarkerPosition(Live_Frame_Sensor_BottomLeft, "BottomLeft", width, height);
            SetLiveSensorMarkerPosition(Live_Frame_Sensor_BottomCenter, "BottomCenter", width, height);
            SetLiveSensorMarkerPosition(Live_Frame_Sensor_BottomRight, "BottomRight", width, height);
        }

        /// <summary>
        /// Centres the marker on the sensor point for the given position, shifted by the data
        /// frame's margin into overlay coordinates. The marker is then kept at least the padding
        /// away from every overlay edge. With padding 4, a 20-wide marker centred at x 2 would
        /// start at -8 and is moved to 4.
        /// </summary>
        private void SetLiveSensorMarkerPosition(Image marker, string installPosition, double width, double height) {
            double markerWidth = marker.ActualWidth > 0 ? marker.ActualWidth : LiveSensorMarkerSize;
            double markerHeight = marker.ActualHeight > 0 ? marker.ActualHeight : LiveSensorMarkerSize;
            double centerX = Live_Data_Frame.Margin.Left + InstallPositionHelper.GetXOffset(installPosition, width);
            double centerY = Live_Data_Frame.Margin.Top + InstallPositionHelper.GetYOffset(installPosition, height);
            double markerLeft = centerX - markerWidth / 2.0;
            double markerTop = centerY - markerHeight / 2.0;
            // If the sensor layer has not been measured yet, the overlay size is rebuilt from the
            // view size plus the frame's margins.
            double overlayWidth = Live_Frame_Sensor_Layer.ActualWidth > 0 ? Live_Frame_Sensor_Layer.ActualWidth : width + Live_Data_Frame.Margin.Left + Live_Data_Frame.Margin.Right;
            double overlayHeight = Live_Frame_Sensor_Layer.ActualHeight > 0 ? Live_Frame_Sensor_Layer.ActualHeight : height + Live_Data_Frame.Margin.Top + Live_Data_Frame.Margin.Bottom;

            // Math.Max keeps the upper bound from falling below the padding when the overlay is
            // narrower than the marker plus both paddings, so the clamp range never inverts.
            markerLeft = Clamp(markerLeft, LiveSensorMarkerViewportPadding, Math.Max(LiveSensorMarkerViewportPadding, overlayWidth - markerWidth - LiveSensorMarkerViewportPadding));
            markerTop = Clamp(markerTop, LiveSensorMarkerViewportPadding, Math.Max(LiveSensorMarkerViewportPadding, overlayHeight - markerHeight - LiveSensorMarkerViewportPadding));

            // Left/Top alignment makes the margin act as an absolute offset from the overlay's
            // top-left corner.
            marker.HorizontalAlignment = HorizontalAlignment.Left;
            marker.VerticalAlignment = VerticalAlignment.Top;
            marker.Margin = new Thickness(markerLeft, markerTop, 0, 0);
        }

        /// <summary>
        /// The selected marker is one of the eight hidden below, so it must be raised after the
        /// loop of hides. Swapping the order would leave every marker invisible.
        /// </summary>
        private void ShowLiveSensorMarker(Image selectedMarker) {
            UpdateLiveSensorMarkerPosition();
            SetOpacity(Live_Frame_Sensor_TopLeft, 0.0);
            SetOpacity(Live_Frame_Sensor_TopCenter, 0.0);
            SetOpacity(Live_Frame_Sensor_TopRight, 0.0);
            SetOpacity(Live_Frame_Sensor_MiddleLeft, 0.0);
            SetOpacity(Live_Frame_Sensor_MiddleRight, 0.0);
            SetOpacity(Live_Frame_Sensor_BottomLeft, 0.0);
            SetOpacity(Live_Frame_Sensor_BottomCenter, 0.0);
            SetOpacity(Live_Frame_Sensor_BottomRight, 0.0);
            SetOpacity(selectedMarker, 0.92);
        }

        /// <summary>
        /// A running opacity animation overrides the local value in WPF, so the animation is
        /// removed first; without that, setting Opacity would have no visible effect.
        /// </summary>
        private static void SetOpacity(UIElement element, double opacity) {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = opacity;
        }

        /// <summary>
        /// 센서 위치 미니 마커와 센서 아이콘을 현재 설치 위치 버튼에 맞춰 갱신합니다.
        /// </summary>
        private void ShowInstallMiniMarker(Border selectedBar, Image selectedImage) {
            // All eight bars and images are hidden before the selected pair is shown, because each
            // selected element is also in these arrays.
            Border[] bars = {
                Install_bar,
                Install_Center_bar,
                Install_Right_bar,
                Install_MiddleLeft_bar,
                Install_MiddleRight_bar,
                Install_BottomLeft_bar,
                Install_BottomCenter_bar,
                Install_BottomRight_bar
            };

            Image[] images = {
                Sensor_Position,
                Sensor_Position_Center,
                Sensor_Position_Right,
                Sensor_Position_MiddleLeft,
                Sensor_Position_MiddleRight,
                Sensor_Position_BottomLeft,
                Sensor_Position_BottomCenter,
                Sensor_Position_BottomRight
            };

            foreach (Border bar in bars) {
                SetOpacity(bar, 0.0);
            }

            foreach (Image image in images) {
                SetOpacity(image, 0.0);
            }

            SetOpacity(selectedBar, 1.0);
            SetOpacity(selectedImage, 1.0);
        }

        //왼쪽 윗 부분 센서 선택버튼 누를 경우
        private void Left_install_Btn_Click(object sender, RoutedEventArgs e) {
            // The position is stored first so the marker, grid lines and background, which read
            // Install_Postion, are drawn for the new choice. Every install button below runs the
            // same five steps with its own position string and markers.
            SetViewerInstallPosition("Left");
            ShowInstallMiniMarker(Install_bar, Sensor_Position);
            ShowLiveSensorMarker(Live_Frame_Sensor_TopLeft);
            UpdateGridLines();
            RenderBackground(BackGround_Buffer);
        }

        //중앙 윗 부분 센서 선택 버튼 누를 경우
        private void Center_install_Btn_Click(object sender, RoutedEventArgs e) {
            // Same sequence as the left button, for the top-centre position.
            SetViewerInstallPosition("Center");
            ShowInstallMiniMarker(Install_Center_bar, Sensor_Position_Center);
            ShowLiveSensorMarker(Live_Frame_Sensor_TopCenter);
            UpdateGridLines();
            RenderBackground(BackGround_Buffer);
        }

        //오른쪽 윗 부분 센서 선택 버튼 누를 경우
        private void Right_install_Btn_Click(object sender, RoutedEventArgs e) {
            // Same sequence, for the top-right position.
            SetViewerInstallPosition("Right");
            ShowInstallMiniMarker(Install_Right_bar, Sensor_Position_Right);
            ShowLiveSensorMarker(Live_Frame_Sensor_TopRight);
            UpdateGridLines();
            RenderBackground(BackGround_Buffer);
        }

        //왼쪽 윗 벽 부분 센서 파트
        private void MiddleLeft_install_Btn_Click(object sender, RoutedEventArgs e) {
            // Same sequence, for the middle-left position.
            SetViewerInstallPosition("MiddleLeft");
            ShowInstallMiniMarker(Install_MiddleLeft_bar, Sensor_Position_MiddleLeft);
            ShowLiveSensorMarker(Live_Frame_Sensor_MiddleLeft);
            UpdateGridLines();
            RenderBackground(BackGround_Buffer);
        }

        //오른쪽 윗 벽 부분 센서 파트
        private void MiddleRight_install_Btn_Click(object sender, RoutedEventArgs e) {
            // Same sequence, for the middle-right position.
            SetViewerInstallPosition("MiddleRight");
            ShowInstallMiniMarker(Install_MiddleRight_bar, Sensor_Position_MiddleRight);
            ShowLiveSensorMarker(Live_Frame_Sensor_MiddleRight);
            UpdateGridLines();
            RenderBackground(BackGround_Buffer);
        }

        //왼쪽 밑 부분 센서 선택버튼 누를 경우
        private void BottomLeft_install_Btn_Click(object sender, RoutedEventArgs e) {
            // Same sequence, for the bottom-left position.
            SetViewerInstallPosition("BottomLeft");
            ShowInstallMiniMarker(Install_BottomLeft_bar, Sensor_Position_BottomLeft);
            ShowLiveSensorMarker(Live_Frame_Sensor_BottomLeft);
            UpdateGridLines();
            RenderBackground(BackGround_Buffer);
        }

        //중앙 밑 부분 센서 선택 버튼 누를 경우
        private void BottomCenter_install_Btn_Click(object sender, RoutedEventArgs e) {
            // Same sequence, for the bottom-centre position.
            SetViewerInstallPosition("BottomCenter");
            ShowInstallMiniMarker(Install_BottomCenter_bar, Sensor_Position_BottomCenter);
            ShowLiveSensorMarker(Live_Frame_Sensor_BottomCenter);
            UpdateGridLines();
            RenderBackground(BackGround_Buffer);
        }

        //오른쪽 밑 부분 센서 선택 버튼 누를 경우
        private void BottomRight_install_Btn_Click(object sender, RoutedEventArgs e) {
            // Same sequence, for the bottom-right position.
            SetViewerInstallPosition("BottomRight");
            ShowInstallMiniMarker(Install_BottomRight_bar, Sensor_Position_BottomRight);
            ShowLiveSensorMarker(Live_Frame_Sensor_BottomRight);
            UpdateGridLines();
            RenderBackground(BackGround_Buffer);
        }

        /// <summary>
        /// The window's field is always updated. The model copy and the sin/cos table are only
        /// updated when a model exists, so before that the window alone holds the choice.
        /// </summary>
        private void SetViewerInstallPosition(string installPosition) {
            Install_Postion = installPosition;
            if (Mymodel != null) {
                Mymodel.Install_Postion = installPosition;
                xy_table.Init_Sin_Cos_Table(GetCurrentInstallDegree(), installPosition);
            }
        }

        /// <summary>
        /// The size, grid and marker updates run here because element sizes are first known once
        /// the window is loaded.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e) {
            SyncZoomSlider();
            SyncDetectObjRangeFromCurrentValues();
            UpdateLiveViewerFrameFill();
            RefreshLiveViewerSize();
            UpdateGridLines();
            UpdateLiveSensorMarkerPosition();
            // The guide is posted at ContextIdle, below the layout and render priorities, so it
            // opens only after the window has been laid out and its target controls have sizes to
            // highlight.
            Dispatcher.BeginInvoke(new Action(ShowOnboardingIfNeeded), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// The guide opens only when the stored guide version is lower than the current one. If
        /// reading the setting throws, the error is ignored and the guide is shown anyway.
        /// </summary>
        private void ShowOnboardingIfNeeded() {
            try {
                if (Properties.Settings.Default.OnboardingGuideVersion >= CurrentOnboardingGuideVersion) {
                    return;
                }
            }
            catch {
            }

            StartOnboarding();
        }

        /// <summary>
        /// The step list is built only once. Opening the guide again from the help button reuses
        /// the same seven steps instead of appending duplicates.
        /// </summary>
        private void EnsureOnboardingSteps() {
            if (onboardingSteps.Count > 0) {
                return;
            }

            // The first step has no target, so its layout shades the whole window and centres the
            // card.
            onboardingSteps.Add(new OnboardingStep(
                null,
                "빠른 사용 안내",
                "장치 연결부터 감지 영역 설정까지, 처음 필요한 순서만 현재 화면에서 짚어드립니다.",
                "안내 중에는 설정값을 바꾸거나 장치에 명령을 전송하지 않습니다."));

            onboardingSteps.Add(new OnboardingStep(
                IP설정,
                "장치 연결",
                "사용할 센서 번호를 먼저 선택하세요. IP와 포트를 확인한 뒤 연결을 누르면 장치에 저장된 설정을 자동으로 불러옵니다.",
                "센서 번호 → IP·포트 확인 → 연결"));

            onboardingSteps.Add(new OnboardingStep(
                모드선택,
                "동작 모드",
                "연결 후 간단 설정 또는 세부 설정을 선택하세요. 처음에는 간단 설정으로 시작하고, 값을 직접 조정할 때 세부 설정을 사용하면 됩니다.",
                "처음 설정할 때는 간단 설정을 권장합니다."));

            onboardingSteps.Add(new OnboardingStep(
                설치위치,
                "설치 위치",
                "실제 센서가 설치된 위치를 선택하세요. 이 선택에 따라 라이브뷰 방향과 자동 보정 기준이 정해집니다.",
                "현장에 설치된 위치와 같은 칸을 선택하세요."));

            onboardingSteps.Add(new OnboardingStep(
                SensitivityPresetBar,
                "감지 설정",
                "환경에 맞는 감도를 고르세요. 처음에는 보통을 권장합니다. 강할수록 작거나 빠른 물체에 민감하고, 약할수록 노이즈 반응이 줄어듭니다.",
                "처음에는 보통으로 확인한 뒤 한 단계씩 조정하세요."));

            // This step also names a second control; the layout joins both rectangles into one
            // highlighted area.
            onboardingSteps.Add(new OnboardingStep(
                Zoom_Control,
                "라이브뷰 준비",
                "센서 정면을 비운 뒤 기준 배경을 저장하세요. 표시 항목에서는 현재 감지점, 기준 배경점, 센서 감지 범위, 저장된 감지 영역을 각각 켜고 끌 수 있습니다. 줌은 화면만 확대하거나 축소합니다.",
                "센서 정면 비우기 → 기준 배경 저장 → 라이브뷰 확인",
                Viewer_LayerMenu_Btn));

            onboardingSteps.Add(new OnboardingStep(
                영역저장하기,
                "감지 영역 설정",
                "영역 자동 생성을 사용하거나 1~4번 영역을 직접 편집해 저장하세요. 이후 감지 테스트로 정상 동작을 확인하면 준비가 끝납니다.",
                "영역 설정 → 저장 → 감지 테스트"));
        }

        /// <summary>
        /// Every start, whether automatic or from the help button, goes back to the first step.
        /// </summary>
        private void StartOnboarding() {
            EnsureOnboardingSteps();
            if (onboardingSteps.Count == 0) {
                return;
            }

            isOnboardingOpen = true;
            onboardingStepIndex = 0;
            OnboardingOverlay.Visibility = Visibility.Visible;
            // Opacity 1 is the base value left once the fade-in from 0 ends over 160 ms;
            // CompleteOnboarding later removes the animation so Collapsed takes effect cleanly.
            OnboardingOverlay.Opacity = 1.0;
            OnboardingOverlay.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(
                0.0,
                1.0,
                TimeSpan.FromMilliseconds(160)));
            UpdateOnboardingStep();
            // Focus is set at Input priority, after the overlay has become visible. This puts
            // keyboard focus on the Next button inside the overlay, so the overlay's
            // PreviewKeyDown receives Escape and the arrow keys.
            Dispatcher.BeginInvoke(new Action(() => {
                OnboardingOverlay.Focus();
                Keyboard.Focus(OnboardingNext_Btn);
            }), DispatcherPriority.Input);
        }

        private void UpdateOnboardingStep() {
            // The index guard makes this a no-op after CompleteOnboarding sets the index to -1.
            if (!isOnboardingOpen ||
                onboardingStepIndex < 0 ||
                onboardingStepIndex >= onboardingSteps.Count) {
                return;
            }

            OnboardingStep step = onboardingSteps[onboardingStepIndex];
            // Shows a one-based count, e.g. index 2 of 7 steps reads "3 / 7".
            OnboardingProgressText.Text = $"{onboardingStepIndex + 1} / {onboardingSteps.Count}";
            OnboardingTitleText.Text = step.Title;
            OnboardingDescriptionText.Text = step.Description;
            OnboardingHintText.Text = step.Hint;
            OnboardingHintPanel.Visibility = string.IsNullOrWhiteSpace(step.Hint)
                ? Visibility.Collapsed
                : Visibility.Visible;
            OnboardingPrevious_Btn.IsEnabled = onboardingStepIndex > 0;
            // The Next button's label differs on the first step, the last step and the steps
            // between.
            OnboardingNext_Btn.Content = onboardingStepIndex == onboardingSteps.Count - 1
                ? "완료"
                : (onboardingStepIndex == 0 ? "시작" : "다음");

            // Layout runs once now and again at Loaded priority, since the new text can change the
            // card's measured height. The second pass uses sizes from the layout pass after the
            // text change.
            UpdateOnboardingLayout();
            Dispatcher.BeginInvoke(
                new Action(UpdateOnboardingLayout),
                DispatcherPriority.Loaded);
        }

        private void MoveOnboardingNext() {
            // Going forward from the last step, whether by button or the Right key, ends the guide
            // instead of moving past the list.
            if (onboardingStepIndex >= onboardingSteps.Count - 1) {
                CompleteOnboarding();
                return;
            }

            onboardingStepIndex++;
            UpdateOnboardingStep();
        }

        private void MoveOnboardingPrevious() {
            if (onboardingStepIndex <= 0) {
                return;
            }

            onboardingStepIndex--;
            UpdateOnboardingStep();
        }

        /// <summary>
        /// The open flag makes a second call, e.g. Escape after Skip, do nothing. Clearing the flag
        /// and index first stops any queued layout or step update from running.
        /// </summary>
        private void CompleteOnboarding() {
            if (!isOnboardingOpen) {
                return;
            }

            isOnboardingOpen = false;
            onboardingStepIndex = -1;
            OnboardingOverlay.BeginAnimation(UIElement.OpacityProperty, null);
            OnboardingOverlay.Visibility = Visibility.Collapsed;

            // Storing the current version keeps the guide from opening by itself on later starts.
            // If saving throws, the guide still closes, but the version is not stored and the
            // guide opens again next launch.
            try {
                Properties.Settings.Default.OnboardingGuideVersion = CurrentOnboardingGuideVersion;
                Properties.Settings.Default.Save();
            }
            catch {
            }

            // Focus returns to the help button so it does not stay on the collapsed overlay.
            Onboarding_Help_Btn.Focus();
        }

        private void UpdateOnboardingLayout() {
            if (!isOnboardingOpen || OnboardingOverlay.Visibility != Visibility.Visible) {
                return;
            }

            // The canvas has no size until it has been laid out, and the deferred call from
            // UpdateOnboardingStep or SizeChanged tries again later.
            double overlayWidth = OnboardingCanvas.ActualWidth;
            double overlayHeight = OnboardingCanvas.ActualHeight;
            if (overlayWidth <= 0 || overlayHeight <= 0) {
                return;
            }

            // The index is valid here because isOnboardingOpen is only true while the index stays
            // between 0 and the last step.
            OnboardingStep step = onboardingSteps[onboardingStepIndex];
            Rect? targetRect = GetOnboardingTargetRect(
                step.Target,
                overlayWidth,
                overlayHeight);
            Rect? secondaryRect = GetOnboardingTargetRect(
                step.SecondaryTarget,
                overlayWidth,
                overlayHeight);
            if (secondaryRect.HasValue) {
                targetRect = targetRect.HasValue
                    ? Rect.Union(targetRect.Value, secondaryRect.Value)
                    : secondaryRect;
            }

            // Four shade rectangles leave a hole over the target. The top and bottom strips span
            // the full width, and the left and right strips cover only the target's height. On an
            // 800 by 600 canvas with target (100, 50, 200, 40), the top is 800x50, the left
            // 100x40, the right 500x40 at x 300, and the bottom 800x510 at y 90.
            if (targetRect.HasValue) {
                Rect target = targetRect.Value;
                SetOnboardingElementBounds(
                    OnboardingShadeTop,
                    0,
                    0,
                    overlayWidth,
                    target.Top);
                SetOnboardingElementBounds(
                    OnboardingShadeLeft,
                    0,
                    target.Top,
                    target.Left,
                    target.Height);
                SetOnboardingElementBounds(
                    OnboardingShadeRight,
                    target.Right,
                    target.Top,
                    overlayWidth - target.Right,
                    target.Height);
                SetOnboardingElementBounds(
                    OnboardingShadeBottom,
                    0,
                    target.Bottom,
                    overlayWidth,
                    overlayHeight - target.Bottom);
                SetOnboardingElementBounds(
                    OnboardingHighlight,
                    target.Left,
                    target.Top,
                    target.Width,
                    target.Height);
            }
            else {
                // Without a target, one shade covers the whole canvas and the other pieces and the
                // highlight are hidden.
                SetOnboardingElementBounds(
                    OnboardingShadeTop,
                    0,
                    0,
                    overlayWidth,
                    overlayHeight);
                OnboardingShadeLeft.Visibility = Visibility.Collapsed;
                OnboardingShadeRight.Visibility = Visibility.Collapsed;
                OnboardingShadeBottom.Visibility = Visibility.Collapsed;
                OnboardingHighlight.Visibility = Visibility.Collapsed;
            }

            PositionOnboardingCard(targetRect, overlayWidth, overlayHeight);
        }

        /// <summary>
        /// Returns the target's bounds in window coordinates, grown by the padding on every side
        /// and clamped to the overlay. It returns null for a missing, hidden or zero-size target,
        /// or when the clamped box is under 2 units wide or high.
        /// </summary>
        private Rect? GetOnboardingTargetRect(
            FrameworkElement target,
            double overlayWidth,
            double overlayHeight) {
            if (target == null ||
                !target.IsVisible ||
                target.ActualWidth <= 0 ||
                target.ActualHeight <= 0) {
                return null;
            }

            try {
                // TransformToAncestor throws InvalidOperationException when Main_WIndow is not an
                // ancestor of the target; the catch below turns that into null, meaning no target.
                Point topLeft = target.TransformToAncestor(Main_WIndow)
                    .Transform(new Point(0, 0));
                double left = Clamp(
                    topLeft.X - OnboardingTargetPadding,
                    0,
                    overlayWidth);
                double top = Clamp(
                    topLeft.Y - OnboardingTargetPadding,
                    0,
                    overlayHeight);
                double right = Clamp(
                    topLeft.X + target.ActualWidth + OnboardingTargetPadding,
                    0,
                    overlayWidth);
                double bottom = Clamp(
                    topLeft.Y + target.ActualHeight + OnboardingTargetPadding,
                    0,
                    overlayHeight);

                if (right - left < 2 || bottom - top < 2) {
                    return null;
                }

                return new Rect(left, top, right - left, bottom - top);
            }
            catch (InvalidOperationException) {
                return null;
            }
        }

        private void PositionOnboardingCard(
            Rect? targetRect,
            double overlayWidth,
            double overlayHeight) {
            // The card width is the overlay width minus 44, kept between the card's minimum and
            // maximum widths, and its height is measured at that width. The Max(1) keeps the
            // centring arithmetic from using a zero height.
            double width = Math.Min(
                OnboardingCardMaxWidth,
                Math.Max(OnboardingCardMinWidth, overlayWidth - 44));
            OnboardingCard.Width = width;
            OnboardingCard.Measure(new Size(width, double.PositiveInfinity));
            double height = Math.Max(1, OnboardingCard.DesiredSize.Height);
            double left;
            double top;

            // Without a target the card is centred. Otherwise it tries the right side, the left
            // side, below and above, in that order, and uses the first side with room for the card
            // plus gap and margin. If none fits, it falls back to centring.
            if (!targetRect.HasValue) {
                left = (overlayWidth - width) / 2;
                top = (overlayHeight - height) / 2;
            }
            else {
                Rect target = targetRect.Value;
                double rightSpace = overlayWidth - target.Right;
                double leftSpace = target.Left;
                double bottomSpace = overlayHeight - target.Bottom;
                double topSpace = target.Top;

                // With a gap of 12 and a margin of 16, a 320-wide card beside a target ending at x
                // 600 on a 1000-wide canvas has 400 of room, which covers 348, so the card starts
                // at x 612.
                if (rightSpace >= width + OnboardingCardGap + OnboardingCardMargin) {
                    left = target.Right + OnboardingCardGap;
                    top = target.Top + (target.Height - height) / 2;
                }
                else if (leftSpace >= width + OnboardingCardGap + OnboardingCardMargin) {
                    left = target.Left - OnboardingCardGap - width;
                    top = target.Top + (target.Height - height) / 2;
                }
                else if (bottomSpace >= height + OnboardingCardGap + OnboardingCardMargin) {
                    left = target.Left + (target.Width - width) / 2;
                    top = target.Bottom + OnboardingCardGap;
                }
                else if (topSpace >= height + OnboardingCardGap + OnboardingCardMargin) {
                    left = target.Left + (target.Width - width) / 2;
                    top = target.Top - OnboardingCardGap - height;
                }
                else {
                    left = (overlayWidth - width) / 2;
                    top = (overlayHeight - height) / 2;
                }
            }

            // The final clamp keeps the card at least the margin away from every edge, even after
            // side placement. Math.Max stops the range from inverting when the overlay is smaller
            // than the card.
            left = Clamp(
                left,
                OnboardingCardMargin,
                Math.Max(OnboardingCardMargin, overlayWidth - width - OnboardingCardMargin));
            top = Clamp(
                top,
                OnboardingCardMargin,
                Math.Max(OnboardingCardMargin, overlayHeight - height - OnboardingCardMargin));

            Canvas.SetLeft(OnboardingCard, left);
            Canvas.SetTop(OnboardingCard, top);
        }

        /// <summary>
        /// A zero or negative size, such as a shade strip when the target touches an edge, hides
        /// the element instead of setting a negative Width or Height, which WPF rejects.
        /// </summary>
        private static void SetOnboardingElementBounds(
            FrameworkElement element,
            double left,
            double top,
            double width,
            double height) {
            if (width <= 0 || height <= 0) {
                element.Visibility = Visibility.Collapsed;
                return;
            }

            element.Visibility = Visibility.Visible;
            element.Width = width;
            element.Height = height;
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
        }

        private void Onboarding_Help_Btn_Click(
            object sender,
            RoutedEventArgs e) {
            // Marking the click handled stops the routed event from bubbling to parent elements
            // before the guide restarts at step one.
            e.Handled = true;
            StartOnboarding();
        }

        private void OnboardingSkip_Btn_Click(
            object sender,
            RoutedEventArgs e) {
            // Skipping goes through the same completion path, so it also stores the guide version.
            CompleteOnboarding();
        }

        private void OnboardingPrevious_Btn_Click(
            object sender,
            RoutedEventArgs e) {
            MoveOnboardingPrevious();
        }

        private void OnboardingNext_Btn_Click(
            object sender,
            RoutedEventArgs e) {
            MoveOnboardingNext();
        }

        private void OnboardingOverlay_PreviewKeyDown(
            object sender,
            KeyEventArgs e) {
            // Escape closes the guide and the Left/Right arrows step through it. Each handled key
            // is marked so other controls do not act on it.
            if (e.Key == Key.Escape) {
                CompleteOnboarding();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Left) {
                MoveOnboardingPrevious();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Right) {
                MoveOnboardingNext();
                e.Handled = true;
            }
        }

        private void OnboardingOverlay_SizeChanged(
            object sender,
            SizeChangedEventArgs e) {
            // The redraw is deferred to Loaded priority so the canvas and target sizes reflect the
            // new window size.
            if (isOnboardingOpen) {
                Dispatcher.BeginInvoke(
                    new Action(UpdateOnboardingLayout),
                    DispatcherPriority.Loaded);
            }
        }

        //1번 감지영역 저장버튼
        private void Zone_Save_Btn_1_Click(object sender, RoutedEventArgs e) {
            // BeginZoneEdit receives the zone number.
            BeginZoneEdit(1);
        }

        //1번 감지영역 저장된 버튼
        private void Zone_Saved_Btn_1_Click(object sender, RoutedEventArgs e) {
            // All four boxes are read before the model is touched, so a box that is empty or not
            // an integer leaves the zone as it was and the edit open.
            if (!TryReadZoneInputValues(out AutoZoneRect zone))
                return;
            // Once the model holds the new values, zone 1 is drawn in blue from the model's Zone_*
            // fields, not from the text boxes.
            SetZoneModelValue(1, zone);

           
            Zone_Maker(Mymodel.Zone_Left,Mymodel.Zone_Right, Mymodel.Zone_Top, Mymodel.Zone_Bottom, Live_Viewer_Zone, rect, System.Windows.Media.Brushes.Blue);

            //입력 초기화
            x1_Value.Text = "0";
            x2_Value.Text = "0";
            y1_Value.Text = "0";
            y2_Value.Text = "0";

            // Zone 1 returns to its unsaved button state, and every zone's save button is shown
            // again so another zone can be edited.
            Zone_Save_Btn_1.Visibility = Visibility.Visible;
            Zone_Saved_Btn_1.Visibility = Visibility.Hidden;
            Zone_Reset_Btn_1.Visibility = Visibility.Hidden;

            Zone_Save_Btn_2.Visibility = Visibility.Visible;
            Zone_Save_Btn_3.Visibility = Visibility.Visible;
            Zone_Save_Btn_4.Visibility = Visibility.Visible;

            Make_Zone_Info();
            // Z-index 3 is reapplied to the zone canvas after each save and reset.
            Panel.SetZIndex(Live_Viewer_Zone, 3);
            EndZoneEdit(true);
        }

        //1번 감지영역 리셋버튼
        private void Zone_Reset_Btn_1_Click(object sender, RoutedEventArgs e) {
            // Shows a message that zone 1 has been emptied.
            ShowModalMessageBoxAsync("1번 영역을 비웠습니다.");

            Zone_Save_Btn_1.Visibility = Visibility.Visible;
            Zone_Saved_Btn_1.Visibility = Visibility.Hidden;
            Zone_Reset_Btn_1.Visibility = Visibility.Hidden;

            Zone_Save_Btn_2.Visibility = Visibility.Visible;
            Zone_Save_Btn_3.Visibility = Visibility.Visible;
            Zone_Save_Btn_4.Visibility = Visibility.Visible;

            // Zone 1's four model edges are set to 0 before Make_Zone_Info runs, so that call sees
            // the emptied zone.
            Mymodel.Zone_Left = 0;
            Mymodel.Zone_Top = 0;
            Mymodel.Zone_Right = 0;
            Mymodel.Zone_Bottom = 0;

            Panel.SetZIndex(Live_Viewer_Zone, 3);
            Make_Zone_Info();
            // The reset is sent for zone 1 before its drawing is cleared from the live view.
            SendZoneResetToSensor(1);
            Live_Viewer_Zone.Children.Clear();

            EndZoneEdit(true);
        }

        private void Zone_Save_Btn_2_Click(object sender, RoutedEventArgs e) {
            // BeginZoneEdit receives the zone number.
            BeginZoneEdit(2);
        }
    }
}
