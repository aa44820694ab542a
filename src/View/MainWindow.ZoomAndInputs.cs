/*
 * Controls how the main window's viewer is zoomed, fits the first live frame to the viewer after a
 * connection, keeps a two-thumb range slider in step with its text boxes, reacts to view-model
 * changes, shows a short-lived status toast, and edits the install angle with preview and save.
 * Zoom from the wheel, the slider and the auto-fit all go through ApplyZoomScale, which clamps the
 * scale, writes the model's ScaleFactor and redraws everything that depends on it. Auto-fit is
 * armed when the view model reports Connected and is cancelled by any manual zoom, so it happens
 * at most once per connection. The range slider, its two text boxes and the view model's
 * DETECT_OBJ_min/max strings are kept consistent through SetDetectObjRangeValues. The flags
 * isSyncingZoomSlider, isSyncingDetectObjectRange and isSyncingInstallDegreeText mark writes the
 * code makes itself, so the matching change handlers ignore them.
 */
using GUI.Model;
using GUI.ViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace GUI.View
{
    public partial class MainWindow : Window
    {
        #region Initial Auto Fit

        /// <summary>
        /// Arms the one-shot fit and clears both frame flags. initialAutoFitHasBackgroundFrame is
        /// read later to decide whether the background buffer also counts toward the fit.
        /// </summary>
        private void BeginInitialAutoFit()
        {
            initialAutoFitPending = true;
            initialAutoFitHasLiveFrame = false;
            initialAutoFitHasBackgroundFrame = false;
        }

        /// <summary>
        /// Disarms the fit. This runs on disconnect and on every wheel or slider zoom, so a later
        /// fit can't override a zoom the user chose.
        /// </summary>
        private void CancelInitialAutoFit()
        {
            initialAutoFitPending = false;
            initialAutoFitHasLiveFrame = false;
            initialAutoFitHasBackgroundFrame = false;
        }

        /// <summary>
        /// Returns false and stays armed while disconnected or while no usable scale can be
        /// computed yet, so a later call can try again. On success it disarms before zooming, so
        /// the fit is applied only once, and it redraws the live frame at the new scale because
        /// RefreshZoomedViewer does not.
        /// </summary>
        private bool TryApplyInitialAutoFit()
        {
            if (!initialAutoFitPending || viewModel?.Connected != true)
            {
                return false;
            }

            double fitScale;
            if (!TryCalculateInitialAutoFitScale(out fitScale))
            {
                return false;
            }

            CancelInitialAutoFit();
            ApplyZoomScale(fitScale, syncSlider: true);
            Mymodel?.RedrawLiveFrame(Live_Buffer);
            return true;
        }

        /// <summary>
        /// The out value is 1.0 on every failure path. Before layout the viewer has no size, so
        /// nothing can be fitted yet.
        /// </summary>
        private bool TryCalculateInitialAutoFitScale(out double scale)
        {
            scale = 1.0;

            double viewerWidth = Live_View?.ActualWidth ?? 0.0;
            double viewerHeight = Live_View?.ActualHeight ?? 0.0;
            if (viewerWidth <= 0.0 || viewerHeight <= 0.0)
            {
                return false;
            }

            // The origin is the pixel where the sensor sits in the viewer for the current install
            // position; every point's room to fit is measured from it.
            double originX = InstallPositionHelper.GetXOffset(Install_Postion, viewerWidth);
            double originY = InstallPositionHelper.GetYOffset(Install_Postion, viewerHeight);
            // fitScale starts at positive infinity and only shrinks through Math.Min. If no
            // candidate is ever added it stays infinite, and the check below rejects it.
            double fitScale = double.PositiveInfinity;
            int pointCount = 0;

            AccumulateInitialAutoFitCandidates(Live_Buffer, viewerWidth, viewerHeight, originX, originY, ref fitScale, ref pointCount);
            if (initialAutoFitHasBackgroundFrame)
            {
                AccumulateInitialAutoFitCandidates(BackGround_Buffer, viewerWidth, viewerHeight, originX, originY, ref fitScale, ref pointCount);
            }

            // A fit is rejected when there are too few points or when the scale is not finite and
            // positive. The pending flag stays set in that case, so the next frame can try again.
            if (pointCount < InitialAutoFitMinimumPointCount || double.IsInfinity(fitScale) || double.IsNaN(fitScale) || fitScale <= 0.0)
            {
                return false;
            }

            // Clamped to the same limits as a manual zoom.
            scale = Clamp(fitScale, ZoomMin, ZoomMax);
            return true;
        }

        /// <summary>
        /// Narrows fitScale to the largest scale at which every accepted point lands inside the
        /// filled part of the viewer. Each point is projected with the same xy_table factors used
        /// for drawing. pointCount counts the accepted points across calls, so the live and
        /// background buffers add to one total.
        /// </summary>
        private static void AccumulateInitialAutoFitCandidates(
            byte[] buffer,
            double width,
            double height,
            double originX,
            double originY,
            ref double fitScale,
            ref int pointCount)
        {
            if (buffer == null)
            {
                return;
            }

            for (int index = 0; index < MainModel.beam_value; index++)
            {
                int distance = Data_Filter.ReadData(buffer, index);
                // Readings of zero or less, and readings of 65000 or more, are not treated as
                // points.
                if (distance <= 0 || distance >= 65000)
                {
                    continue;
                }

                // The fit must match how frames are drawn.
                double x = xy_table.get_x_table(index) * distance;
                double y = xy_table.get_y_table(index) * distance;
                // When the origin lies within half a pixel of an edge, there is no room beyond
                // that edge. A point on that side would push the scale toward zero, so it is
                // dropped instead.
                if ((originX <= 0.5 && x <= 0.0) ||
                    (originX >= width - 0.5 && x >= 0.0) ||
                    (originY <= 0.5 && y <= 0.0) ||
                    (originY >= height - 0.5 && y >= 0.0))
                {
                    continue;
                }

                pointCount++;

                // Each axis adds a candidate for the side of the origin the point lies on. For
                // example, with 720 px of scaled room to the right and a point at x = 3600, the
                // candidate is 720 / 3600 = 0.2. The smallest candidate over all points and axes
                // wins.
                if (x > 0.0)
                {
                    AddInitialAutoFitCandidate((width - originX) * InitialAutoFitViewportFillRatio, x, ref fitScale);
                }
                else if (x < 0.0)
                {
                    AddInitialAutoFitCandidate(originX * InitialAutoFitViewportFillRatio, -x, ref fitScale);
                }

                if (y > 0.0)
                {
                    AddInitialAutoFitCandidate((height - originY) * InitialAutoFitViewportFillRatio, y, ref fitScale);
                }
                else if (y < 0.0)
                {
                    AddInitialAutoFitCandidate(originY * InitialAutoFitViewportFillRatio, -y, ref fitScale);
                }
            }
        }

        /// <summary>
        /// Non-positive room or extent is ignored, which avoids dividing by zero and producing
        /// negative scales. Keeping the minimum makes the tightest point decide the scale.
        /// </summary>
        private static void AddInitialAutoFitCandidate(double availableDistance, double pointExtent, ref double fitScale)
        {
            if (availableDistance <= 0.0 || pointExtent <= 0.0)
            {
                return;
            }

            fitScale = Math.Min(fitScale, availableDistance / pointExtent);
        }

        #endregion

        #region Toggle_Button_Events
        /// <summary>
        /// While onboarding is open the wheel is swallowed, so the viewer underneath doesn't zoom.
        /// Each event moves the scale by exactly one ZoomStep in the wheel's direction, whatever
        /// the size of the delta: a delta of 240 still moves one step.
        /// </summary>
        private void MainWindow_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (isOnboardingOpen)
            {
                e.Handled = true;
                return;
            }

            if (Mymodel == null)
                return;

            CancelInitialAutoFit();
            double zoomSign = e.Delta > 0 ? 1.0 : -1.0;
            ApplyZoomScale(Mymodel.ScaleFactor + (ZoomStep * zoomSign), syncSlider: true);
        }

        /// <summary>
        /// isSyncingZoomSlider is set only while code writes the slider. Ignoring those writes
        /// stops them from re-entering ApplyZoomScale or cancelling the auto-fit.
        /// </summary>
        private void Zoom_Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (isSyncingZoomSlider || Mymodel == null)
                return;

            CancelInitialAutoFit();
            ApplyZoomScale(e.NewValue, syncSlider: false);
        }

        /// <summary>
        /// The single path for every zoom. The slider is written only when it differs from the
        /// clamped scale by more than 0.0001, which avoids a redundant ValueChanged. The flag
        /// around the write makes Zoom_Slider_ValueChanged ignore it.
        /// </summary>
        private void ApplyZoomScale(double scale, bool syncSlider)
        {
            if (Mymodel == null)
                return;

            double clampedScale = Clamp(scale, ZoomMin, ZoomMax);
            Mymodel.ScaleFactor = clampedScale;

            if (syncSlider && Zoom_Slider != null && Math.Abs(Zoom_Slider.Value - clampedScale) > 0.0001)
            {
                isSyncingZoomSlider = true;
                Zoom_Slider.Value = clampedScale;
                isSyncingZoomSlider = false;
            }

            RefreshZoomedViewer();
        }

        /// <summary>
        /// Redraws the scale-dependent layers: the grid lines, the four zone overlays, each with
        /// its own brush, and the background frame.
        /// </summary>
        private void RefreshZoomedViewer()
        {
            UpdateGridLines();
            Zone_Maker(zone_left, zone_right, zone_top, zone_bottom, Live_Viewer_Zone, rect, Brushes.Blue);
            Zone_Maker(zone_left_2, zone_right_2, zone_top_2, zone_bottom_2, Live_Viewer_Zone_2, rect2, Brushes.DodgerBlue);
            Zone_Maker(zone_left_3, zone_right_3, zone_top_3, zone_bottom_3, Live_Viewer_Zone_3, rect3, Brushes.LightSkyBlue);
            Zone_Maker(zone_left_4, zone_right_4, zone_top_4, zone_bottom_4, Live_Viewer_Zone_4, rect4, Brushes.PaleTurquoise);
            RenderBackground(BackGround_Buffer);
        }

        /// <summary>
        /// Pushes the model's scale to the slider under the sync flag, so the slider's change
        /// handler does not apply it again.
        /// </summary>
        private void SyncZoomSlider()
        {
            if (Zoom_Slider == null || Mymodel == null)
                return;

            isSyncingZoomSlider = true;
            Zoom_Slider.Value = Clamp(Mymodel.ScaleFactor, ZoomMin, ZoomMax);
            isSyncingZoomSlider = false;
        }
        #endregion

        #region DetectObjRange
        /// <summary>
        /// A resize changes the usable track width, so the thumb positions are recomputed from the
        /// current text.
        /// </summary>
        private void DetectObjRange_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SyncDetectObjRangeFromCurrentValues();
        }

        /// <summary>
        /// Gives a live preview while typing. The visual moves only when both boxes parse and the
        /// clamped minimum is not above the maximum. Nothing is written back here; LostFocus
        /// normalizes the text later.
        /// </summary>
        private void DetectObjRangeText_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isSyncingDetectObjectRange)
                return;

            if (TryReadDetectObjRangeText(out int minValue, out int maxValue))
            {
                minValue = ClampDetectObjValue(minValue);
                maxValue = ClampDetectObjValue(maxValue);
                if (minValue <= maxValue)
                    UpdateDetectObjRangeVisual(minValue, maxValue);
            }
        }

        private void DetectObjRangeText_LostFocus(object sender, RoutedEventArgs e)
        {
            NormalizeDetectObjRangeText();
        }

        /// <summary>
        /// Rejects any typed text that contains a non-digit, so signs and decimal points can't be
        /// typed. Parsing elsewhere still goes through TryParse.
        /// </summary>
        private void DetectObjNumericOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = e.Text.Any(ch => !char.IsDigit(ch));
        }

        /// <summary>
        /// Clicks that land on a thumb are left to the thumb's drag events. Clicks do nothing
        /// unless both boxes parse.
        /// </summary>
        private void DetectObjRange_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DetectObj_RangeCanvas == null || e.OriginalSource is Thumb)
                return;

            if (!TryReadDetectObjRangeText(out int minValue, out int maxValue))
                return;

            double x = e.GetPosition(DetectObj_RangeCanvas).X;
            // The pointer marks a thumb centre, and DetectObjValueFromPoint turns it into a value.
            // For example, with min 20 and max 80, a click worth 50 is 30 from each bound; the tie
            // moves the minimum thumb to 50.
            int clickedValue = DetectObjValueFromPoint(x);
            // The nearer thumb moves to the click. On a tie, the minimum thumb moves, unless both
            // thumbs sit together and the click is to their right.
            bool isMinimumThumb = minValue == maxValue
                ? clickedValue <= minValue
                : Math.Abs(clickedValue - minValue) <= Math.Abs(clickedValue - maxValue);
            SetDetectObjRangeValue(isMinimumThumb, clickedValue);
        }

        /// <summary>
        /// The new left edge is the thumb's current Canvas.Left plus the drag change, clamped to
        /// the track. It is converted to a value, and the value then sets the thumb's position, so
        /// the thumb moves in value steps and is stopped at the other thumb by
        /// SetDetectObjRangeValue. A thumb that has never been positioned reads NaN and is treated
        /// as 0.
        /// </summary>
        private void DetectObjRangeThumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            Thumb thumb = sender as Thumb;
            if (thumb == null || DetectObj_RangeCanvas == null)
                return;

            double usableWidth = GetDetectObjUsableWidth();
            double left = Canvas.GetLeft(thumb);
            if (double.IsNaN(left))
                left = 0.0;

            double nextLeft = Clamp(left + e.HorizontalChange, 0.0, usableWidth);
            int nextValue = DetectObjValueFromThumbLeft(nextLeft);
            SetDetectObjRangeValue(thumb == DetectObj_MinThumb, nextValue);
        }

        /// <summary>
        /// After a drag the text is rewritten in its canonical form.
        /// </summary>
        private void DetectObjRangeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            NormalizeDetectObjRangeText();
        }

        /// <summary>
        /// UI work is routed through the Dispatcher. The Connected change runs inline when it is
        /// already on the UI thread; otherwise it is queued. A range change resyncs the slider from
        /// the text boxes. A non-heartbeat Debug_Value shows a toast, and an OperationMode change
        /// plays that mode's storyboard. Turning off the zone editor ends the zone edit, and
        /// turning off the angle editor drops any angle preview.
        /// </summary>
        private void MainViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.Connected))
            {
                if (sender is MainViewModel connectionViewModel)
                {
                    Action updateConnectionState = () =>
                    {
                        if (connectionViewModel.Connected)
                        {
                            BeginInitialAutoFit();
                        }
                        else
                        {
                            CancelInitialAutoFit();
                        }
                    };

                    if (Dispatcher.CheckAccess())
                    {
                        updateConnectionState();
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(updateConnectionState);
                    }
                }
            }

            // SetDetectObjRangeValues also raises these changes, which queues one more resync.
            // That resync only reads the text again and redraws the slider.
            if (e.PropertyName == nameof(MainViewModel.DETECT_OBJ_min) ||
                e.PropertyName == nameof(MainViewModel.DETECT_OBJ_max))
            {
                Dispatcher.BeginInvoke(new Action(SyncDetectObjRangeFromCurrentValues));
            }

            if (e.PropertyName == nameof(MainViewModel.Debug_Value) &&
                sender is MainViewModel debugViewModel)
            {
                // Debug_Value is read inside the queued action, so the toast shows the value at
                // the time the action runs.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!IsHeartbeatDebugMessage(debugViewModel.Debug_Value))
                    {
                        ShowDebugToast(debugViewModel.Debug_Value);
                    }
                }));
            }

            if (sender is MainViewModel viewModel)
            {
                if (e.PropertyName == nameof(MainViewModel.OperationMode))
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ApplyOperationModeStoryboard(viewModel);
                    }));
                }

                if (e.PropertyName == nameof(MainViewModel.ZoneEditorEnabled) &&
                    !viewModel.ZoneEditorEnabled)
                {
                    Dispatcher.BeginInvoke(new Action(() => EndZoneEdit(true)));
                }

                if (e.PropertyName == nameof(MainViewModel.InstallDegreeEditorEnabled) &&
                    !viewModel.InstallDegreeEditorEnabled)
                {
                    Dispatcher.BeginInvoke(new Action(ResetInstallDegreePreview));
                }
            }
        }

        private void ApplyOperationModeStoryboard(MainViewModel viewModel)
        {
            if (Mode_Bar_Grid == null || viewModel == null)
            {
                return;
            }

            // Detail config mode takes priority over simple config mode; any other state uses the
            // Use_Mode storyboard. A missing resource, or one that is not a Storyboard, plays
            // nothing.
            string key = viewModel.IsDetailConfigModeSelected
                ? "Detail_Config_Mode"
                : viewModel.IsSimpleConfigModeSelected
                    ? "Simple_Config_Mode"
                    : "Use_Mode";

            if (Mode_Bar_Grid.Resources[key] is Storyboard storyboard)
            {
                storyboard.Begin();
            }
        }

        /// <summary>
        /// Blank messages and a fixed set of routine status texts count as heartbeats and show no
        /// toast. The last check matches by prefix, so status texts with trailing detail are also
        /// suppressed.
        /// </summary>
        private static bool IsHeartbeatDebugMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return true;
            }

            string trimmed = message.Trim();
            return trimmed == "감지 대기" ||
                   trimmed == "물체 감지" ||
                   trimmed == "감지" ||
                   trimmed.StartsWith("감지 중");
        }

        /// <summary>
        /// Shows the toast in three steps: fade and slide in over 160 ms, wait 2100 ms, then fade
        /// out and slide up to -12 over 220 ms. Each new message cancels the previous toast's wait,
        /// so the previous toast never hides the newest message early. A cancelled wait returns
        /// without playing the hide animations.
        /// </summary>
        private async void ShowDebugToast(string message)
        {
            if (string.IsNullOrWhiteSpace(message) || DebugToast == null || DebugToastText == null)
            {
                return;
            }

            debugToastCancellation?.Cancel();
            CancellationTokenSource cancellation = new CancellationTokenSource();
            debugToastCancellation = cancellation;
            CancellationToken token = cancellation.Token;

            DebugToastText.Text = message;
            // A null animation removes any animation already running on the property before the
            // new ones begin.
            DebugToast.BeginAnimation(UIElement.OpacityProperty, null);
            DebugToastTranslate.BeginAnimation(TranslateTransform.YProperty, null);

            DoubleAnimation fadeIn = new DoubleAnimation(1.0, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            DoubleAnimation slideIn = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            DebugToast.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            DebugToastTranslate.BeginAnimation(TranslateTransform.YProperty, slideIn);

            try
            {
                await Task.Delay(2100, token);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            DoubleAnimation fadeOut = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            DoubleAnimation slideOut = new DoubleAnimation(-12.0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            DebugToast.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            DebugToastTranslate.BeginAnimation(TranslateTransform.YProperty, slideOut);
        }

        /// <summary>
        /// Redraws the slider from the text boxes after a resize or a view-model change. Values are
        /// clamped and swapped if reversed, but the text is never rewritten. If either box doesn't
        /// parse, nothing happens.
        /// </summary>
        private void SyncDetectObjRangeFromCurrentValues()
        {
            if (DetectObj_RangeCanvas == null ||
                !TryReadDetectObjRangeText(out int minValue, out int maxValue))
            {
                return;
            }

            minValue = ClampDetectObjValue(minValue);
            maxValue = ClampDetectObjValue(maxValue);
            if (minValue > maxValue)
            {
                int tmp = minValue;
                minValue = maxValue;
                maxValue = tmp;
            }

            UpdateDetectObjRangeVisual(minValue, maxValue);
        }

        /// <summary>
        /// Rewrites both boxes in canonical form. Text that doesn't parse falls back to 0 for the
        /// minimum and to DetectObjectRangeMax for the maximum. Values are then clamped and swapped
        /// if reversed: "90" and "30" become 30 and 90.
        /// </summary>
        private void NormalizeDetectObjRangeText()
        {
            int minValue = ParseDetectObjText(Detect_Obj_Value_min?.Text, 0);
            int maxValue = ParseDetectObjText(Detect_Obj_Value_max?.Text, DetectObjectRangeMax);
            minValue = ClampDetectObjValue(minValue);
            maxValue = ClampDetectObjValue(maxValue);
            if (minValue > maxValue)
            {
                int tmp = minValue;
                minValue = maxValue;
                maxValue = tmp;
            }

            SetDetectObjRangeValues(minValue, maxValue);
        }

        /// <summary>
        /// Moves one bound and leaves the other as it is. The moved bound can't pass the other one:
        /// with min 20 and max 50, setting the minimum thumb to 70 gives a minimum of 50.
        /// </summary>
        private void SetDetectObjRangeValue(bool isMinimumThumb, int selectedValue)
        {
            if (!TryReadDetectObjRangeText(out int minValue, out int maxValue))
                return;

            minValue = ClampDetectObjValue(minValue);
            maxValue = ClampDetectObjValue(maxValue);
            selectedValue = ClampDetectObjValue(selectedValue);

            if (isMinimumThumb)
                minValue = Math.Min(selectedValue, maxValue);
            else
                maxValue = Math.Max(selectedValue, minValue);

            SetDetectObjRangeValues(minValue, maxValue);
        }

        /// <summary>
        /// Writes the text boxes and the view model's DETECT_OBJ_min/max strings. The sync flag
        /// stays set through all of these writes, so DetectObjRangeText_TextChanged ignores them. A
        /// box is written only when its text actually changes. The visual is updated after the flag
        /// is cleared.
        /// </summary>
        private void SetDetectObjRangeValues(int minValue, int maxValue)
        {
            isSyncingDetectObjectRange = true;
            string minText = minValue.ToString(CultureInfo.InvariantCulture);
            string maxText = maxValue.ToString(CultureInfo.InvariantCulture);

            if (Detect_Obj_Value_min != null && Detect_Obj_Value_min.Text != minText)
                Detect_Obj_Value_min.Text = minText;

            if (Detect_Obj_Value_max != null && Detect_Obj_Value_max.Text != maxText)
                Detect_Obj_Value_max.Text = maxText;

            if (DataContext is MainViewModel viewModel)
            {
                viewModel.DETECT_OBJ_min = minText;
                viewModel.DETECT_OBJ_max = maxText;
            }

            isSyncingDetectObjectRange = false;

            UpdateDetectObjRangeVisual(minValue, maxValue);
        }

        /// <summary>
        /// Thumb left edges span 0 to usableWidth. The track and the fill are inset by half a
        /// thumb, so they run between thumb centres. For example, a 216 px canvas with 16 px thumbs
        /// gives a usable width of 200. Values at 25% and 75% of the maximum put the thumbs at 50
        /// and 150, and the fill starts at 58 and is 100 wide.
        /// </summary>
        private void UpdateDetectObjRangeVisual(int minValue, int maxValue)
        {
            if (DetectObj_RangeCanvas == null ||
                DetectObj_RangeTrack == null ||
                DetectObj_RangeFill == null ||
                DetectObj_MinThumb == null ||
                DetectObj_MaxThumb == null)
            {
                return;
            }

            double usableWidth = GetDetectObjUsableWidth();
            double minLeft = DetectObjThumbLeftFromValue(minValue);
            double maxLeft = DetectObjThumbLeftFromValue(maxValue);
            double trackInset = DetectObjectThumbSize / 2.0;

            Canvas.SetLeft(DetectObj_RangeTrack, trackInset);
            DetectObj_RangeTrack.Width = usableWidth;

            Canvas.SetLeft(DetectObj_RangeFill, minLeft + trackInset);
            DetectObj_RangeFill.Width = Math.Max(0.0, maxLeft - minLeft);

            Canvas.SetLeft(DetectObj_MinThumb, minLeft);
            Canvas.SetLeft(DetectObj_MaxThumb, maxLeft);
        }

        /// <summary>
        /// Succeeds only when both boxes parse as invariant-culture integers. NumberStyles.Integer
        /// allows surrounding whitespace and a leading sign.
        /// </summary>
        private bool TryReadDetectObjRangeText(out int minValue, out int maxValue)
        {
            minValue = 0;
            maxValue = 0;

            return int.TryParse(
                       Detect_Obj_Value_min?.Text,
                       NumberStyles.Integer,
                       CultureInfo.InvariantCulture,
                       out minValue) &&
                   int.TryParse(
                       Detect_Obj_Value_max?.Text,
                       NumberStyles.Integer,
                       CultureInfo.InvariantCulture,
                       out maxValue);
        }

        private static int ParseDetectObjText(string text, int fallback)
        {
            return int.TryParse(
                       text,
                       NumberStyles.Integer,
                       CultureInfo.InvariantCulture,
                       out int value)
                ? value
                : fallback;
        }

        private static int ClampDetectObjValue(int value)
        {
            if (value < DetectObjectRangeMin)
                return DetectObjectRangeMin;

            if (value > DetectObjectRangeMax)
                return DetectObjectRangeMax;

            return value;
        }

        /// <summary>
        /// The pointer marks a thumb centre, so half a thumb width is subtracted to get the thumb's
        /// left edge.
        /// </summary>
        private int DetectObjValueFromPoint(double x)
        {
            return DetectObjValueFromThumbLeft(x - (DetectObjectThumbSize / 2.0));
        }

        /// <summary>
        /// Maps a left edge linearly onto 0 to DetectObjectRangeMax and rounds to the nearest
        /// value. With a usable width of 200 and a left edge of 50, the ratio is 0.25, giving a
        /// quarter of the maximum. Before layout the width is zero and the result is 0.
        /// </summary>
        private int DetectObjValueFromThumbLeft(double left)
        {
            double usableWidth = GetDetectObjUsableWidth();
            if (usableWidth <= 0.0)
                return 0;

            double safeLeft = Clamp(left, 0.0, usableWidth);
            double ratio = safeLeft / usableWidth;
            return ClampDetectObjValue((int)Math.Round(DetectObjectRangeMax * ratio));
        }

        /// <summary>
        /// The inverse of DetectObjValueFromThumbLeft. The value is clamped first, so an
        /// out-of-range value can't place a thumb off the track.
        /// </summary>
        private double DetectObjThumbLeftFromValue(int value)
        {
            double usableWidth = GetDetectObjUsableWidth();
            if (usableWidth <= 0.0)
                return 0.0;

            double ratio = ClampDetectObjValue(value) / (double)DetectObjectRangeMax;
            return usableWidth * ratio;
        }

        /// <summary>
        /// One thumb width is taken off, so a thumb at the maximum stays inside the canvas. The
        /// result is never negative.
        /// </summary>
        private double GetDetectObjUsableWidth()
        {
            if (DetectObj_RangeCanvas == null)
                return 0.0;

            return Math.Max(0.0, DetectObj_RangeCanvas.ActualWidth - DetectObjectThumbSize);
        }
        #endregion

        #region InstallDegree

        private void Install_Degree_Value_LostFocus(object sender, RoutedEventArgs e)
        {
            SaveInstallDegreeFromInput();
        }

        /// <summary>
        /// Typing previews the clamped angle without saving it. Text that doesn't parse leaves the
        /// last preview in place. Writes made by SetInstallDegreeText are ignored through the sync
        /// flag.
        /// </summary>
        private void Install_Degree_Value_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isSyncingInstallDegreeText)
                return;

            if (TryReadInstallDegreeText(out double degree))
            {
                ApplyInstallDegreePreview(Clamp(degree, InstallDegreeMin, InstallDegreeMax));
            }
        }

        /// <summary>
        /// Both step buttons move the angle by one degree and save it at once, but only while the
        /// angle editor is enabled.
        /// </summary>
        private void Install_Degree_Decrease_Btn_Click(object sender, RoutedEventArgs e)
        {
            AdjustInstallDegree(-1.0);
        }

        private void Install_Degree_Increase_Btn_Click(object sender, RoutedEventArgs e)
        {
            AdjustInstallDegree(1.0);
        }

        /// <summary>
        /// Calculates a corrected angle from the angle in the text box, or the stored angle if the
        /// text doesn't parse. It previews the result and asks whether to save it. If the user
        /// declines, the text, the sin/cos table, the detection cone and the background go back to
        /// the stored angle. If the calculation fails, a message is shown and nothing is previewed.
        /// </summary>
        private void Install_Degree_Auto_Calibrate_Btn_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is MainViewModel viewModel))
                return;

            if (!viewModel.InstallDegreeConfigLoaded)
                return;

            double currentDegree = ReadInstallDegreeText(viewModel.INSTALL_DEGREE);
            if (!TryCalculateAutoInstallDegree(
                    currentDegree,
                    out double autoDegree,
                    out double recommendedDelta,
                    out _,
                    out _,
                    out _,
                    out string errorMessage))
            {
                ShowModalMessageBoxAsync(GetAutoInstallDegreeUserErrorMessage(errorMessage));
                return;
            }

            SetInstallDegreeText(autoDegree);
            ApplyInstallDegreePreview(autoDegree);

            // Angles are shown with up to three decimals. The change always carries a sign: 1.25
            // shows as "+1.25", -0.5 as "-0.5", and zero as "0".
            string message = string.Format(
                CultureInfo.InvariantCulture,
                "보정 각도 미리보기\n\n현재: {0:0.###}°\n보정 후: {1:0.###}°\n변경: {2:+0.###;-0.###;0}°\n\n이 보정 각도를 센서에 저장할까요?",
                currentDegree,
                autoDegree,
                recommendedDelta);

            bool save = ThemedMessageBox.ShowQuestion(
                message,
                "LANLAZA 설정 콘솔");

            if (save)
            {
                SaveInstallDegree(autoDegree);
            }
            else
            {
                SetInstallDegreeText(viewModel.INSTALL_DEGREE);
                hasInstallDegreePreview = false;
                xy_table.Init_Sin_Cos_Table(viewModel.INSTALL_DEGREE, Install_Postion);
                UpdateDetectionCone();
                RenderBackground(BackGround_Buffer);
            }
        }

        /// <summary>
        /// The current zones are captured first, so a declined preview can be put back. The zones
        /// are calculated from the angle in the text box, which may be a preview that hasn't been
        /// saved. The preview is rendered before the question dialog opens.
        /// </summary>
        private async void Zone_Auto_Set_Btn_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is MainViewModel viewModel))
                return;

            if (!viewModel.ZoneConfigLoaded)
                return;

            List<AutoZoneRect> previousZones = CaptureCurrentZoneRects();
            double degree = ReadInstallDegreeText(viewModel.INSTALL_DEGREE);
            if (!TryCalculateAutoBandZones(
                    degree,
                    out List<AutoZoneRect> autoZones,
                    out _,
                    out string errorMessage))
            {
                ThemedMessageBox.Show(
                    GetAutoZoneUserErrorMessage(errorMessage),
                    "LANLAZA 설정 콘솔");
                return;
            }

            ApplyAutoZones(autoZones);
            ForceRenderAutoZonePreview();

            // Only the valid zones are counted in the message; the remaining slots are saved
            // empty.
            int validZoneCount = CountValidAutoZones(autoZones);
            string message = string.Format(
                CultureInfo.InvariantCulture,
                "영역 미리보기\n\n자동으로 찾은 영역 {0}개를 화면에 표시했습니다.\n나머지 영역은 비워 저장됩니다.\n\n이 영역을 센서에 저장할까요?",
                validZoneCount);

            bool save = ThemedMessageBox.ShowQuestion(
                message,
                "LANLAZA 설정 콘솔");

            if (save)
            {
                await SaveAutoZonesToSensorAsync(viewModel);
            }
            else
            {
                ApplyAutoZones(previousZones);
            }
        }

        /// <summary>
        /// Picks a user-facing message by looking for known phrases in the calculator's error text,
        /// using an ordinal substring match. Blank or unmatched errors get the generic message.
        /// </summary>
        private static string GetAutoInstallDegreeUserErrorMessage(string errorMessage)
        {
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                if (errorMessage.IndexOf(
                        "지원하지 않는 설치 위치",
                        StringComparison.Ordinal) >= 0)
                {
                    return "현재 설치 위치에서는 보정 각도를 계산할 수 없습니다.\n설치 위치를 다시 선택한 뒤 시도해 주세요.";
                }

                if (errorMessage.IndexOf(
                        "보정량이 너무 큽니다",
                        StringComparison.Ordinal) >= 0)
                {
                    return "보정값이 허용 범위를 벗어났습니다.\n센서 방향과 앞쪽의 평평한 면을 확인한 뒤 다시 시도해 주세요.";
                }
            }

            return "보정 각도를 계산하지 못했습니다.\n센서 앞에 평평한 면이 충분히 보이도록 한 뒤 다시 시도해 주세요.";
        }

        /// <summary>
        /// Works like GetAutoInstallDegreeUserErrorMessage. Either of the two missing-background
        /// phrases maps to the same message.
        /// </summary>
        private static string GetAutoZoneUserErrorMessage(string errorMessage)
        {
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                if (errorMessage.IndexOf(
                        "배경 버퍼가 없습니다",
                        StringComparison.Ordinal) >= 0 ||
                    errorMessage.IndexOf(
                        "배경 프레임이 없습니다",
                        StringComparison.Ordinal) >= 0)
                {
                    return "저장된 기준 배경이 없습니다.\n사람이나 임시 물체가 없는 상태에서 [기준 배경 저장]을 누른 뒤 다시 시도해 주세요.";
                }

                if (errorMessage.IndexOf(
                        "지원하지 않는 설치 위치",
                        StringComparison.Ordinal) >= 0)
                {
                    return "현재 설치 위치에서는 영역을 자동으로 만들 수 없습니다.\n설치 위치를 다시 선택한 뒤 시도해 주세요.";
                }
            }

            return "영역을 자동으로 만들지 못했습니다.\n기준 배경과 설치 위치를 확인한 뒤 다시 시도해 주세요.";
        }

        /// <summary>
        /// Steps from the value in the text box, or from the stored angle if the text doesn't
        /// parse, then clamps and saves.
        /// </summary>
        private void AdjustInstallDegree(double delta)
        {
            if (!(DataContext is MainViewModel viewModel))
                return;

            if (!viewModel.InstallDegreeEditorEnabled)
                return;

            double currentDegree = ReadInstallDegreeText(viewModel.INSTALL_DEGREE);
            SaveInstallDegree(Clamp(currentDegree + delta, InstallDegreeMin, InstallDegreeMax));
        }

        /// <summary>
        /// On focus loss: if the editor is disabled, the preview is discarded. Text that doesn't
        /// parse is replaced by reloading the bound source under the sync flag, and the preview
        /// returns to the stored angle. Otherwise the clamped value is saved.
        /// </summary>
        private void SaveInstallDegreeFromInput()
        {
            if (!(DataContext is MainViewModel viewModel))
                return;

            if (!viewModel.InstallDegreeEditorEnabled)
            {
                ResetInstallDegreePreview();
                return;
            }

            if (!TryReadInstallDegreeText(out double degree))
            {
                hasInstallDegreePreview = false;
                isSyncingInstallDegreeText = true;
                Install_Degree_Value.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                isSyncingInstallDegreeText = false;
                ApplyInstallDegreePreview(viewModel.INSTALL_DEGREE);
                return;
            }

            SaveInstallDegree(Clamp(degree, InstallDegreeMin, InstallDegreeMax));
        }

        private double ReadInstallDegreeText(double fallback)
        {
            return TryReadInstallDegreeText(out double degree) ? degree : fallback;
        }

        /// <summary>
        /// Parses with the current culture first, then with the invariant culture.
        /// NumberStyles.Float has no thousands separator, so under a comma-decimal culture "1.5"
        /// fails the first parse and the invariant parse reads it as 1.5.
        /// </summary>
        private bool TryReadInstallDegreeText(out double degree)
        {
            string text = Install_Degree_Value.Text;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out degree))
                return true;

            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out degree);
        }

        /// <summary>
        /// The order matters here. The view model and the text are updated and the binding source
        /// is pushed before the sin/cos table is rebuilt. The cone and the background are redrawn
        /// with the new table, and only then does the view model persist the angle.
        /// </summary>
        private void SaveInstallDegree(double degree)
        {
            if (!(DataContext is MainViewModel viewModel))
                return;

            hasInstallDegreePreview = false;
            viewModel.INSTALL_DEGREE = degree;
            SetInstallDegreeText(degree);
            Install_Degree_Value.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            xy_table.Init_Sin_Cos_Table(degree, Install_Postion);
            UpdateDetectionCone();
            RenderBackground(BackGround_Buffer);
            viewModel.Install_Degree_Save();
        }

        /// <summary>
        /// Formats the angle with up to three decimals in the invariant culture, under the flag
        /// that stops TextChanged from previewing the write.
        /// </summary>
        private void SetInstallDegreeText(double degree)
        {
            isSyncingInstallDegreeText = true;
            Install_Degree_Value.Text = degree.ToString("0.###", CultureInfo.InvariantCulture);
            isSyncingInstallDegreeText = false;
        }

        /// <summary>
        /// Returns every part a preview touched to the stored angle: the text, the sin/cos table,
        /// the detection cone and the background.
        /// </summary>
        private void ResetInstallDegreePreview()
        {
            if (!(DataContext is MainViewModel viewModel))
                return;

            hasInstallDegreePreview = false;
            SetInstallDegreeText(viewModel.INSTALL_DEGREE);
            xy_table.Init_Sin_Cos_Table(viewModel.INSTALL_DEGREE, Install_Postion);
            UpdateDetectionCone();
            RenderBackground(BackGround_Buffer);
        }

        /// <summary>
        /// Passes straight through to the green-box calculation, including its summary and error
        /// outputs.
        /// </summary>
        private bool TryCalculateAutoBandZones(
            double degree,
            out List<AutoZoneRect> zones,
            out string summary,
            out string errorMessage)
        {
            return TryCalculateAutoGreenBoxZones(
                degree,
                out zones,
                out summary,
                out errorMessage);
        }

        #endregion
    }
}
