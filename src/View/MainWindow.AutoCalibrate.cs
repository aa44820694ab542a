/*
 * Sets up automatic zones and automatic install-angle calibration for the main window, using the
 * current install position (Install_Postion), the zone model (Mymodel) and the shared sensor
 * values in MainModel. The zone path maps screen points into depth and lateral axes for that
 * position, builds rounded rectangles, writes them into the numbered zone slots and canvases, and
 * sends the slots to the sensor one at a time with a pause between commands. The angle path reads
 * filtered beam distances and cuts them into overlapping beam-index windows. It then sweeps
 * candidate angles, first coarsely over the whole range and then finely around the best result,
 * scoring each window by how flat its points look along the X or Y axis. A separate group of line
 * helpers fits lines to CalibrationPoint lists, either from anchored point pairs or from a
 * covariance fit, and then trims outliers from the result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GUI.Model;

namespace GUI.View
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// The install-position checks run in a fixed order and the first match wins, so a position
        /// that satisfies more than one helper takes the earliest branch. For example, TopCenter
        /// with screen point (100, 250) gives depth 250 and lateral -100. Positions that match no
        /// branch return false and set both outputs to zero.
        /// </summary>
        private bool TryProjectAutoZonePoint(double screenX, double screenY, out double depth, out double lateral)
        {
            if (InstallPositionHelper.IsTopCenter(Install_Postion) || InstallPositionHelper.IsTopRight(Install_Postion))
            {
                depth = screenY;
                lateral = -screenX;
                return true;
            }

            if (InstallPositionHelper.IsBottomCenter(Install_Postion))
            {
                depth = -screenY;
                lateral = screenX;
                return true;
            }

            if (InstallPositionHelper.UsesRightBottomTransform(Install_Postion))
            {
                depth = -screenX;
                lateral = -screenY;
                return true;
            }

            if (InstallPositionHelper.UsesBottomTransform(Install_Postion))
            {
                depth = screenX;
                lateral = -screenY;
                return true;
            }

            if (InstallPositionHelper.UsesLeftOrigin(Install_Postion))
            {
                depth = screenX;
                lateral = screenY;
                return true;
            }

            depth = 0;
            lateral = 0;
            return false;
        }

        /// <summary>
        /// Each axis is sorted into low/high first, so callers can pass the bounds in either order.
        /// For example, depthMin 300 and depthMax 100 become 100..300. Every bound is then snapped
        /// by RoundAutoZoneValue.
        /// </summary>
        private AutoZoneRect CreateAutoZoneRect(double depthMin, double lateralMin, double depthMax, double lateralMax)
        {
            double depthLow = Math.Min(depthMin, depthMax);
            double depthHigh = Math.Max(depthMin, depthMax);
            double lateralLow = Math.Min(lateralMin, lateralMax);
            double lateralHigh = Math.Max(lateralMin, lateralMax);

            if (InstallPositionHelper.IsBottomCenter(Install_Postion))
            {
                // BottomCenter는 depth/lateral 순서를 바꿔 저장한다.
                return new AutoZoneRect(
                    RoundAutoZoneValue(lateralLow),
                    RoundAutoZoneValue(depthLow),
                    RoundAutoZoneValue(lateralHigh),
                    RoundAutoZoneValue(depthHigh));
            }

            // AutoZoneRect takes (left, top, right, bottom), as CaptureCurrentZoneRects shows.
            // Here depth fills Left/Right and lateral fills Top/Bottom, which is the opposite of
            // the BottomCenter branch above.
            return new AutoZoneRect(
                RoundAutoZoneValue(depthLow),
                RoundAutoZoneValue(lateralLow),
                RoundAutoZoneValue(depthHigh),
                RoundAutoZoneValue(lateralHigh));
        }

        /// <summary>
        /// lateralSign is applied before CreateAutoZoneRect sorts the bounds, so a sign of -1
        /// mirrors the band to the other side. For example, lateral 200..500 becomes -500..-200.
        /// </summary>
        private AutoZoneRect CreateAutoBandZoneRect(double depthMin, double lateralMin, double depthMax, double lateralMax, double lateralSign)
        {
            return CreateAutoZoneRect(depthMin, lateralSign * lateralMin, depthMax, lateralSign * lateralMax);
        }

        /// <summary>
        /// Slot numbers start at 1, and slot n lands at list index n-1, which is the layout
        /// ApplyAutoZones expects. GetZoneValues returns left, right, top, bottom, and they are
        /// reordered into the constructor's left, top, right, bottom.
        /// </summary>
        private List<AutoZoneRect> CaptureCurrentZoneRects()
        {
            List<AutoZoneRect> zones = new List<AutoZoneRect>(AutoZoneMaximumCount);
            for (int zoneIndex = 1; zoneIndex <= AutoZoneMaximumCount; zoneIndex++)
            {
                GetZoneValues(zoneIndex, out int left, out int right, out int top, out int bottom);
                zones.Add(new AutoZoneRect(left, top, right, bottom));
            }

            return zones;
        }

        /// <summary>
        /// A null list or a missing model leaves every slot untouched. Otherwise every slot from 1
        /// to AutoZoneMaximumCount is rewritten, both in the model and on its canvas, before the
        /// input boxes are zeroed and Make_Zone_Info runs.
        /// </summary>
        private void ApplyAutoZones(List<AutoZoneRect> zones)
        {
            if (zones == null || Mymodel == null)
            {
                return;
            }

            // The active zone edit is closed before any slot is overwritten, so the edit cannot
            // carry its own values past the new ones.
            EndZoneEdit(true);

            for (int zoneIndex = 1; zoneIndex <= AutoZoneMaximumCount; zoneIndex++)
            {
                // A slot with no list entry, or whose entry is not IsValid, gets an all-zero
                // rectangle. For example, a list of two zones rewrites slots 3 and 4 with zeros,
                // which removes whatever they held before.
                AutoZoneRect zone = zoneIndex <= zones.Count && zones[zoneIndex - 1].IsValid
                    ? zones[zoneIndex - 1]
                    : new AutoZoneRect(0, 0, 0, 0);

                SetZoneModelValue(zoneIndex, zone);
                RenderZoneFromRect(zoneIndex, zone);
            }

            SetZoneInputValues(0, 0, 0, 0);
            Make_Zone_Info();
        }

        /// <summary>
        /// A null list counts as zero. Otherwise the result is the number of entries whose IsValid
        /// is true.
        /// </summary>
        private static int CountValidAutoZones(List<AutoZoneRect> zones)
        {
            if (zones == null)
            {
                return 0;
            }

            int validCount = 0;
            foreach (AutoZoneRect zone in zones)
            {
                if (zone.IsValid)
                {
                    validCount++;
                }
            }

            return validCount;
        }

        private void ForceRenderAutoZonePreview()
        {
            // 자동화 경로는 orientation 변경 직후 LiveView 크기/이벤트 처리가 모달 호출과 경합하지 않도록
            // 한 번 렌더 타이밍을 잡아준다.
            RefreshLiveViewerSize();
            // UpdateLayout runs measure and arrange synchronously, so the new LiveView size is in
            // place before the dispatcher is flushed.
            UpdateLayout();
            // Invoking an empty action at Render priority returns only after the work queued at
            // higher priorities has been processed, which includes the pending layout and render
            // passes.
            Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Maps a slot number to its set of four model properties. Any index other than 1 to 4
        /// writes nothing.
        /// </summary>
        private void SetZoneModelValue(int zoneIndex, AutoZoneRect zone)
        {
            switch (zoneIndex)
            {
                case 1:
                    Mymodel.Zone_Left = zone.Left;
                    Mymodel.Zone_Top = zone.Top;
                    Mymodel.Zone_Right = zone.Right;
                    Mymodel.Zone_Bottom = zone.Bottom;
                    break;
                case 2:
                    Mymodel.Zone_Left_2 = zone.Left;
                    Mymodel.Zone_Top_2 = zone.Top;
                    Mymodel.Zone_Right_2 = zone.Right;
                    Mymodel.Zone_Bottom_2 = zone.Bottom;
                    break;
                case 3:
                    Mymodel.Zone_Left_3 = zone.Left;
                    Mymodel.Zone_Top_3 = zone.Top;
                    Mymodel.Zone_Right_3 = zone.Right;
                    Mymodel.Zone_Bottom_3 = zone.Bottom;
                    break;
                case 4:
                    Mymodel.Zone_Left_4 = zone.Left;
                    Mymodel.Zone_Top_4 = zone.Top;
                    Mymodel.Zone_Right_4 = zone.Right;
                    Mymodel.Zone_Bottom_4 = zone.Bottom;
                    break;
            }
        }

        /// <summary>
        /// An invalid rectangle only clears the slot's canvas. Note that Zone_Maker takes left,
        /// right, top, bottom, which is a different order from the AutoZoneRect constructor.
        /// </summary>
        private void RenderZoneFromRect(int zoneIndex, AutoZoneRect zone)
        {
            Canvas zoneCanvas = GetZoneCanvas(zoneIndex);
            if (!zone.IsValid)
            {
                zoneCanvas.Children.Clear();
                return;
            }

            Zone_Maker(zone.Left, zone.Right, zone.Top, zone.Bottom, zoneCanvas, GetZoneRectangle(zoneIndex), GetZoneBrush(zoneIndex));
        }

        /// <summary>
        /// The four save commands run in slot order with an AutoZoneSaveCommandGapMs pause after
        /// each one, including the last. A caller that awaits this task therefore resumes only
        /// after the final gap has passed.
        /// </summary>
        private async Task SaveAutoZonesToSensorAsync(GUI.ViewModel.MainViewModel currentViewModel)
        {
            currentViewModel.Zone_Saved();
            await Task.Delay(AutoZoneSaveCommandGapMs);
            currentViewModel.Zone_Saved_2();
            await Task.Delay(AutoZoneSaveCommandGapMs);
            currentViewModel.Zone_Saved_3();
            await Task.Delay(AutoZoneSaveCommandGapMs);
            currentViewModel.Zone_Saved_4();
            await Task.Delay(AutoZoneSaveCommandGapMs);
        }

        /// <summary>
        /// Wraps an angle into [-180, 180]. For example, 190 becomes -170 and -190 becomes 170,
        /// while exactly 180 and -180 are kept as they are.
        /// </summary>
        private static double NormalizeAutoZoneAngle(double angleDegree)
        {
            while (angleDegree > 180)
            {
                angleDegree -= 360;
            }

            while (angleDegree < -180)
            {
                angleDegree += 360;
            }

            return angleDegree;
        }

        private static int RoundAutoZoneValue(double value)
        {
            // Snaps a value to the nearest multiple of AutoZoneRoundUnit. Math.Round rounds halves
            // to even, so with a unit of 10, 125 gives 12.5, then 12, then 120, while 135 gives
            // 140.
            return (int)(Math.Round(value / AutoZoneRoundUnit) * AutoZoneRoundUnit);
        }

        /// <summary>
        /// Collects positive filtered distances per beam, checks the point count and the supported
        /// angle range, and builds candidate windows. It then runs a coarse sweep over the full
        /// range and a fine sweep around the coarse winner, and accepts the result only if its
        /// spread and its correction stay within their limits. The outputs are filled in only on
        /// success.
        /// </summary>
        private bool TryCalculateAutoInstallDegree(
            double currentDegree,
            out double calibratedDegree,
            out double correctionDegree,
            out int usedPointCount,
            out double lineRatio,
            out string spreadLabel,
            out string errorMessage)
        {
            // The defaults are set first, so every false return leaves calibratedDegree equal to
            // currentDegree and correctionDegree at 0.
            calibratedDegree = currentDegree;
            correctionDegree = 0;
            usedPointCount = 0;
            lineRatio = double.MaxValue;
            spreadLabel = "X/Y편차";
            errorMessage = null;

            int beamCount = MainModel.beam_value;
            // At least two beams are needed, because angleStep divides by beamCount - 1.
            if (beamCount < 2)
            {
                errorMessage = "센서 포인트 정보를 확인할 수 없습니다.";
                return false;
            }

            // Spreads the total angle over the gaps between beams. For example, a total angle of
            // 90 with 91 beams gives 1 degree per beam.
            double angleStep = MainModel.Total_Angle / (beamCount - 1);
            double angleOffset = InstallPositionHelper.GetAngleOffset(Install_Postion);

            List<int> indices = new List<int>();
            List<double> distances = new List<double>();
            for (int index = 0; index < beamCount; index++)
            {
                int distanceMm = Data_Filter.get_Data(index);
                // Zero or negative readings are skipped, but indices keeps the real beam numbers.
                // The run scan later uses those numbers to find gaps.
                if (distanceMm <= 0)
                {
                    continue;
                }

                indices.Add(index);
                distances.Add(distanceMm);
            }

            if (indices.Count < AutoCalibrateMinPoints)
            {
                errorMessage = "각도 자동보정 유효 포인트가 부족합니다. (" + indices.Count + "개)\n"
                    + "센서 앞의 평평한 기준면을 잡은 뒤 다시 시도해주세요.";
                return false;
            }

            // Only the positions listed in TryGetAutoCalibrateDegreeRange have a search range. Any
            // other position fails here, before any window is built.
            if (!TryGetAutoCalibrateDegreeRange(Install_Postion, out double minDegree, out double maxDegree))
            {
                errorMessage = "지원하지 않는 설치 위치입니다.\n설치위치: " + Install_Postion;
                return false;
            }

            // 사용자는 "정확히 가로로 놓인 기준면"만 제공한다.
            // 각도 보정범위 안에서 창을 옮기며 평탄한 기준면을 탐색한다.
            List<AutoCalibrateWindow> windows = BuildAutoCalibrateWindows(indices, distances, beamCount);
            if (windows.Count == 0)
            {
                errorMessage = "각도 자동보정 기준면 후보가 부족합니다.\n"
                    + "전체 유효 포인트: " + indices.Count + "개\n"
                    + "필요 포인트: " + AutoCalibrateMinPoints + "개\n"
                    + "평평한 기준면이 화면에 충분히 길게 보이는지 확인해주세요.";
                return false;
            }

            double searchMinDegree = minDegree;
            double searchMaxDegree = maxDegree;
            double maxAllowedSpread = GetAutoCalibrateMaxSpread(Install_Postion);
            // The candidate starts as default. The IsValid check after the coarse sweep is how
            // this method tells whether any window was accepted.
            AutoCalibrateCandidate bestCandidate = default(AutoCalibrateCandidate);

            // The coarse sweep covers the whole allowed range with the coarse step. Each accepted
            // window and axis can replace bestCandidate through ref.
            TryFindBestAutoCalibrateCandidate(windows, searchMinDegree, searchMaxDegree, AutoCalibrateYCoarseStepDegree, currentDegree, angleStep, angleOffset, maxAllowedSpread, ref bestCandidate);
            if (!bestCandidate.IsValid)
            {
                errorMessage = "{0}를 비교할 기준면 후보가 부족합니다.\n"
                    + "전체 유효 포인트: " + indices.Count + "개\n"
                    + "후보 구간: " + windows.Count + "개\n"
                    + "보정 범위: " + minDegree.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "~" + maxDegree.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "도\n"
                    + "평평한 기준면이 화면에 충분히 길게 보이는지 확인해주세요.";
                // No candidate exists at this point, so {0} is filled with the initial combined
                // "X/Y" label.
                errorMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture, errorMessage, spreadLabel);
                return false;
            }

            // The fine range is centred on the coarse winner and clipped to the allowed range. For
            // example, a best of 12 with a fine range of 2 inside 0..20 is searched over 10..14.
            double fineStart = Math.Max(minDegree, bestCandidate.Degree - AutoCalibrateYFineRangeDegree);
            double fineEnd = Math.Min(maxDegree, bestCandidate.Degree + AutoCalibrateYFineRangeDegree);
            // The same bestCandidate is passed again, so the coarse winner stays unless a
            // fine-step candidate beats it under IsBetterAutoCalibrateCandidate.
            TryFindBestAutoCalibrateCandidate(windows, fineStart, fineEnd, AutoCalibrateYFineStepDegree, currentDegree, angleStep, angleOffset, maxAllowedSpread, ref bestCandidate);
            if (bestCandidate.Spread > maxAllowedSpread)
            {
                // The label in the message reflects the axis of the winning candidate.
                spreadLabel = GetAutoCalibrateSpreadLabel(bestCandidate.UseXSpread);
                errorMessage = "기준면 후보의 {0}가 아직 큽니다. (최소 " + bestCandidate.Spread.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                    + ", 허용 " + maxAllowedSpread.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ")\n"
                    + "후보 빔: " + bestCandidate.Window.StartIndex + "~" + bestCandidate.Window.EndIndex + "\n"
                    + "보정 범위: " + minDegree.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "~" + maxDegree.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "도\n"
                    + "평평한 기준면이 충분히 길게 보이는지 확인해주세요.";
                errorMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture, errorMessage, spreadLabel);
                return false;
            }

            // The correction is relative to the current setting. For example, a current angle of 5
            // and a best angle of 8.5 give +3.5.
            correctionDegree = bestCandidate.Degree - currentDegree;
            if (Math.Abs(correctionDegree) > AutoCalibrateMaxCorrectionDegree)
            {
                // The format string always shows a sign on non-zero values, so the user can see
                // which way the correction goes.
                errorMessage = "계산된 보정량이 너무 큽니다. (" + correctionDegree.ToString("+0.###;-0.###;0", System.Globalization.CultureInfo.InvariantCulture)
                    + "도)\n정면 기준면을 확인한 뒤 다시 시도해주세요.";
                return false;
            }

            usedPointCount = bestCandidate.UsedCount;
            lineRatio = bestCandidate.Spread;
            spreadLabel = GetAutoCalibrateSpreadLabel(bestCandidate.UseXSpread);
            // The sweep loops allow degree to exceed endDegree by up to 0.0001, and the clamp
            // keeps the saved angle inside [minDegree, maxDegree].
            calibratedDegree = Clamp(bestCandidate.Degree, minDegree, maxDegree);
            return true;
        }

        private static bool TryGetAutoCalibrateDegreeRange(string installPosition, out double minDegree, out double maxDegree)
        {
            // The comparisons are exact and case-sensitive. Left/Right and the bottom corners get
            // the corner range, and the group below gets the center range.
            if (installPosition == "Left" || installPosition == "Right" || installPosition == "BottomLeft" || installPosition == "BottomRight")
            {
                // 기준면이 센서 바로 앞에 보이는 Left/Right/Bottom 계열은 상한 20도 정책을 유지한다.
                minDegree = AutoCalibrateCornerSearchMinDegree;
                maxDegree = AutoCalibrateCornerSearchMaxDegree;
                return true;
            }

            if (installPosition == "Center" || installPosition == "MiddleLeft" || installPosition == "MiddleRight" || installPosition == "BottomCenter")
            {
                // BottomCenter/Middle 계열은 중앙 범위를 사용한다.
                minDegree = AutoCalibrateCenterSearchMinDegree;
                maxDegree = AutoCalibrateCenterSearchMaxDegree;
                return true;
            }

            // Any other position string has no range. Both outputs become 0 and the caller reports
            // the position as unsupported.
            minDegree = 0;
            maxDegree = 0;
            return false;
        }

        private static double GetAutoCalibrateMaxSpread(string installPosition)
        {
            // The same four corner positions as in the range lookup get the corner spread limit.
            // Every other string gets the center limit.
            if (installPosition == "Left" || installPosition == "Right" || installPosition == "BottomLeft" || installPosition == "BottomRight")
            {
                return AutoCalibrateCornerMaxSpread;
            }

            return AutoCalibrateCenterMaxSpread;
        }

        /// <summary>
        /// Returns true only for MiddleLeft and MiddleRight.
        /// </summary>
        private static bool UsesAutoCalibrateXSpread(string installPosition)
        {
            return installPosition == "MiddleLeft" || installPosition == "MiddleRight";
        }

        private static bool UsesAutoZoneSignedLateralGap(string installPosition)
        {
            // These are the same four positions that get the center search range in
            // TryGetAutoCalibrateDegreeRange.
            return installPosition == "Center"
                || installPosition == "MiddleLeft"
                || installPosition == "MiddleRight"
                || installPosition == "BottomCenter";
        }

        private static bool IsAutoZoneIgnoredCenterEdgeBeam(int index, int beamCount)
        {
            // 빔이 4개를 넘으면 양옆 첫/마지막 2빔을 무시한다.
            return beamCount > 4 && (index < AutoZoneCenterIgnoredEdgeBeamCount || index >= beamCount - AutoZoneCenterIgnoredEdgeBeamCount);
        }

        private static string GetAutoCalibrateSpreadLabel(bool useXSpread)
        {
            return useXSpread ? "X편차" : "Y편차";
        }

        /// <summary>
        /// Projects the window's points at the given angle and trims outliers around the median. It
        /// keeps the longest unbroken run of remaining beams and reports that run's 10th-to-90th
        /// percentile range as the spread. It returns false when the inputs are empty or
        /// mismatched, or when the run is shorter than AutoCalibrateMinPoints.
        /// </summary>
        private static bool TryEvaluateAutoCalibrateSpread(
            double degree,
            List<int> indices,
            List<double> distances,
            double angleStep,
            double angleOffset,
            bool useXSpread,
            out int usedCount,
            out double spread)
        {
            usedCount = 0;
            spread = double.MaxValue;
            if (indices == null || distances == null || indices.Count != distances.Count || indices.Count == 0)
            {
                return false;
            }

            List<double> projectedValues = new List<double>(indices.Count);
            for (int i = 0; i < indices.Count; i++)
            {
                // Beam i sits at Total_Angle + degree + angleOffset - angleStep·i. For example,
                // with a total of 90, a step of 1, a degree of 5 and an offset of 0, beam 0 is at
                // 95° and beam 90 is at 5°.
                double offsetDegree = MainModel.Total_Angle + degree + angleOffset - angleStep * indices[i];
                double radian = offsetDegree * Math.PI / 180;
                // The X spread uses the cos component and the Y spread uses the sin component. A
                // flat surface lying across the chosen axis gives nearly equal projections, and so
                // a small spread, at the correct angle.
                projectedValues.Add(useXSpread
                    ? Math.Cos(radian) * distances[i]
                    : Math.Sin(radian) * distances[i]);
            }

            // Passing a copy keeps projectedValues in beam order whatever GetMedian does with its
            // list, and the run scan below depends on that order.
            double median = GetMedian(new List<double>(projectedValues));
            List<double> absoluteResiduals = new List<double>(projectedValues.Count);
            foreach (double value in projectedValues)
            {
                absoluteResiduals.Add(Math.Abs(value - median));
            }

            double residualMedian = GetMedian(absoluteResiduals);
            // 4.4478 is 3 × 1.4826, which is three MAD-based standard deviations. The clamp keeps
            // the threshold usable even when the MAD is 0 for perfectly flat data.
            double acceptedResidual = Clamp(4.4478 * residualMedian, AutoCalibrateYOutlierMinThreshold, AutoCalibrateYOutlierMaxThreshold);

            List<double> candidateRun = new List<double>();
            List<double> bestRun = new List<double>();
            int previousIndex = -1;

            // 실제 픽셀 거리 대신 빔 인덱스를 기준으로 2개 초과 끊김만 제외한다.
            for (int i = 0; i < projectedValues.Count; i++)
            {
                double value = projectedValues[i];
                // An outlier ends the current run, and resetting previousIndex makes the next
                // inlier start a fresh run without a gap check.
                if (Math.Abs(value - median) > acceptedResidual)
                {
                    SelectLongerAutoCalibrateRun(candidateRun, bestRun);
                    candidateRun.Clear();
                    previousIndex = -1;
                    continue;
                }

                int beamIndex = indices[i];
                // With the gap limit of 2 named in the comment above, consecutive inliers on beams
                // 10 and 13 differ by 3, so the run splits there.
                if (previousIndex >= 0 && beamIndex - previousIndex > AutoCalibrateMaxContinuousIndexGap)
                {
                    SelectLongerAutoCalibrateRun(candidateRun, bestRun);
                    candidateRun.Clear();
                }

                candidateRun.Add(value);
                previousIndex = beamIndex;
            }

            // The final run is flushed, because the loop compares runs only when one ends.
            SelectLongerAutoCalibrateRun(candidateRun, bestRun);

            usedCount = bestRun.Count;
            if (usedCount < AutoCalibrateMinPoints)
            {
                return false;
            }

            bestRun.Sort();
            // Trims the bottom and top 10% before measuring. For example, 11 points give
            // lowerIndex 1 and upperIndex 9, so spread = sorted[9] - sorted[1].
            int lowerIndex = Math.Max(0, (int)Math.Floor((usedCount - 1) * 0.10));
            int upperIndex = Math.Min(usedCount - 1, (int)Math.Ceiling((usedCount - 1) * 0.90));
            spread = bestRun[upperIndex] - bestRun[lowerIndex];
            return true;
        }

        /// <summary>
        /// bestRun is changed in place and replaced only by a strictly longer run. On equal lengths
        /// the earlier run, the one on lower beam indices, is kept.
        /// </summary>
        private static void SelectLongerAutoCalibrateRun(List<double> candidateRun, List<double> bestRun)
        {
            if (candidateRun == null || bestRun == null)
            {
                return;
            }

            if (candidateRun.Count <= bestRun.Count)
            {
                return;
            }

            bestRun.Clear();
            bestRun.AddRange(candidateRun);
        }

        /// <summary>
        /// Builds a start window, a center window, a stepped scan and an end window over beam
        /// indices. Each start:end range is added at most once. A malformed input or fewer than 2
        /// beams gives an empty list.
        /// </summary>
        private static List<AutoCalibrateWindow> BuildAutoCalibrateWindows(List<int> indices, List<double> distances, int beamCount)
        {
            List<AutoCalibrateWindow> windows = new List<AutoCalibrateWindow>();
            if (indices == null || distances == null || indices.Count != distances.Count || beamCount < 2)
            {
                return windows;
            }

            // The half-width comes from beamCount × AutoCalibrateFlatWindowRatio within its
            // bounds. For example, if that gives 15 for 100 beams, windowSize is 31 and the scan
            // step is 7 before its own clamp.
            int coreHalf = ClampInt((int)Math.Round(beamCount * AutoCalibrateFlatWindowRatio), AutoCalibrateFlatMinHalfWindow, AutoCalibrateFlatMaxHalfWindow);
            int windowSize = Math.Min(beamCount, coreHalf * 2 + 1);
            int scanStep = ClampInt(windowSize / 4, AutoCalibrateScanMinStep, AutoCalibrateScanMaxStep);
            HashSet<string> addedRanges = new HashSet<string>();

            // 시작 구간 + 중앙 coreHalf + 전체 스캔으로 기준면의 위치를 폭넓게 찾는다.
            AddAutoCalibrateWindow(windows, addedRanges, indices, distances, 0, windowSize - 1, beamCount);

            // For even beam counts the center rounds down, so 100 beams give index 49.
            int centerIndex = (beamCount - 1) / 2;
            AddAutoCalibrateWindow(windows, addedRanges, indices, distances,
                Math.Max(0, centerIndex - coreHalf),
                Math.Min(beamCount - 1, centerIndex + coreHalf),
                beamCount);

            // lastStartIndex is the start position whose window ends on the last beam. It is 0
            // when the window is as wide as the beam count.
            int lastStartIndex = Math.Max(0, beamCount - windowSize);
            for (int startIndex = 0; startIndex <= lastStartIndex; startIndex += scanStep)
            {
                AddAutoCalibrateWindow(windows, addedRanges, indices, distances,
                    startIndex,
                    Math.Min(beamCount - 1, startIndex + windowSize - 1),
                    beamCount);
            }

            // The stepped loop can stop before lastStartIndex, for example at 63 with a step of 7
            // and a last start of 69. This call makes sure the range that ends on the last beam is
            // always tried.
            AddAutoCalibrateWindow(windows, addedRanges, indices, distances, lastStartIndex, beamCount - 1, beamCount);
            return windows;
        }

        private static void AddAutoCalibrateWindow(
            List<AutoCalibrateWindow> windows,
            HashSet<string> addedRanges,
            List<int> allIndices,
            List<double> allDistances,
            int startIndex,
            int endIndex,
            int beamCount)
        {
            if (windows == null || addedRanges == null || allIndices == null || allDistances == null)
            {
                return;
            }

            // Out-of-range bounds are clamped onto real beam indices, and a range that ends up
            // inverted is dropped.
            startIndex = ClampInt(startIndex, 0, Math.Max(0, beamCount - 1));
            endIndex = ClampInt(endIndex, 0, Math.Max(0, beamCount - 1));
            if (endIndex < startIndex)
            {
                return;
            }

            // The key is recorded only after the window is accepted. A range rejected for too few
            // points can be requested again and is simply rebuilt and rejected again.
            string key = startIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":" + endIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (addedRanges.Contains(key))
            {
                return;
            }

            // Only beams that had a positive reading fall into the window. Their original order
            // and their pairing with distances are kept.
            List<int> windowIndices = new List<int>();
            List<double> windowDistances = new List<double>();
            for (int i = 0; i < allIndices.Count; i++)
            {
                int beamIndex = allIndices[i];
                if (beamIndex < startIndex || beamIndex > endIndex)
                {
                    continue;
                }

                windowIndices.Add(beamIndex);
                windowDistances.Add(allDistances[i]);
            }

            if (windowIndices.Count < AutoCalibrateMinPoints)
            {
                return;
            }

            // A window is rejected when GetIndexSpanFromIndices of its collected beams is below
            // beamCount × AutoCalibrateMinIndexSpanRatio.
            if (GetIndexSpanFromIndices(windowIndices) < beamCount * AutoCalibrateMinIndexSpanRatio)
            {
                return;
            }

            addedRanges.Add(key);
            windows.Add(new AutoCalibrateWindow(startIndex, endIndex, windowIndices, windowDistances));
        }

        private static void TryFindBestAutoCalibrateCandidate(
            List<AutoCalibrateWindow> windows,
            double startDegree,
            double endDegree,
            double stepDegree,
            double currentDegree,
            double angleStep,
            double angleOffset,
            double maxAllowedSpread,
            ref AutoCalibrateCandidate bestCandidate)
        {
            // A step of zero or less would never advance the loop, so it is rejected up front.
            if (windows == null || stepDegree <= 0)
            {
                return;
            }

            // The 0.0001 margin lets the end angle itself be tested even when repeated addition of
            // the step lands just above it.
            for (double degree = startDegree; degree <= endDegree + 0.0001; degree += stepDegree)
            {
                foreach (AutoCalibrateWindow window in windows)
                {
                    // 설치각에서 같은 쪽 기준면의 Y편차 후보와 X편차 후보는 다르다.
                    // 잘못된 축을 고정해서 보정각을 틀리지 않도록 두 편차를 모두 비교한다.
                    TryUpdateBestAutoCalibrateCandidate(degree, currentDegree, window, angleStep, angleOffset, false, maxAllowedSpread, ref bestCandidate);
                    TryUpdateBestAutoCalibrateCandidate(degree, currentDegree, window, angleStep, angleOffset, true, maxAllowedSpread, ref bestCandidate);
                }
            }
        }

        /// <summary>
        /// Adds the candidate only when evaluation succeeds, enough of the window survives as
        /// inliers, and the spread is within the allowed limit. The last word on replacement
        /// belongs to IsBetterAutoCalibrateCandidate.
        /// </summary>
        private static void TryUpdateBestAutoCalibrateCandidate(
            double degree,
            double currentDegree,
            AutoCalibrateWindow window,
            double angleStep,
            double angleOffset,
            bool useXSpread,
            double maxAllowedSpread,
            ref AutoCalibrateCandidate bestCandidate)
        {
            int usedCount;
            double spread;
            if (!TryEvaluateAutoCalibrateSpread(degree, window.Indices, window.Distances, angleStep, angleOffset,
                useXSpread, out usedCount, out spread))
            {
                return;
            }

            // The required inlier count is the larger of AutoCalibrateMinPoints and a share of the
            // window. For example, a 40-point window with a ratio of 0.6 needs 24 inliers.
            if (usedCount < Math.Max(AutoCalibrateMinPoints, (int)Math.Ceiling(window.Count * AutoCalibrateMinWindowInlierRatio)))
            {
                return;
            }

            if (spread > maxAllowedSpread)
            {
                return;
            }

            AutoCalibrateCandidate candidate = new AutoCalibrateCandidate(degree, usedCount, spread, useXSpread, window);
            if (IsBetterAutoCalibrateCandidate(candidate, currentDegree, bestCandidate))
            {
                bestCandidate = candidate;
            }
        }

        /// <summary>
        /// The rules are checked in order: a clearly larger point count, then a lower spread, then
        /// a near-equal spread with more points, then an equal spread and count with a degree
        /// closer to the current setting. An invalid best is always replaced by a valid candidate.
        /// </summary>
        private static bool IsBetterAutoCalibrateCandidate(
            AutoCalibrateCandidate candidate,
            double currentDegree,
            AutoCalibrateCandidate bestCandidate)
        {
            if (!candidate.IsValid)
            {
                return false;
            }

            if (!bestCandidate.IsValid)
            {
                return true;
            }

            const double equalSpreadDegreeTieTolerance = 10.0;
            const double spreadMeterTieTolerance = 0.001;
            const double candidateOverlapRatio = 0.20;

            // 사용 포인트가 충분히 더 많은 후보를 편차보다 먼저 선택한다.
            int minUsedCount = Math.Min(candidate.UsedCount, bestCandidate.UsedCount);
            // The margin is at least 8 points, or 20% of the smaller count. For example, a best of
            // 50 and a candidate of 62 give a margin of 10, and 62 ≥ 60, so the candidate wins
            // whatever its spread.
            int requiredNewCount = Math.Max(8, (int)Math.Ceiling(minUsedCount * candidateOverlapRatio));
            if (candidate.UsedCount >= bestCandidate.UsedCount + requiredNewCount)
            {
                return true;
            }
            if (bestCandidate.UsedCount >= candidate.UsedCount + requiredNewCount)
            {
                return false;
            }

            // A spread lower by more than 0.001 wins even with somewhat fewer points, as long as
            // the count rule above did not already decide.
            if (candidate.Spread < bestCandidate.Spread - spreadMeterTieTolerance)
            {
                return true;
            }

            // Here spreads within 10 count as equal, and the candidate with more points wins.
            if (Math.Abs(candidate.Spread - bestCandidate.Spread) <= equalSpreadDegreeTieTolerance
                && candidate.UsedCount > bestCandidate.UsedCount)
            {
                return true;
            }

            // Exact ties on spread and count go to the angle nearest the current setting, so the
            // result does not jump without need.
            if (Math.Abs(candidate.Spread - bestCandidate.Spread) <= spreadMeterTieTolerance
                && candidate.UsedCount == bestCandidate.UsedCount
                && Math.Abs(candidate.Degree - currentDegree) < Math.Abs(bestCandidate.Degree - currentDegree))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ranks by Y spread alone. A lower spread by more than 0.001 wins, and ties are broken
        /// first by more points and then by the angle closer to currentDegree.
        /// </summary>
        private static bool IsBetterAutoCalibrateCandidate(
            double degree,
            double currentDegree,
            int usedCount,
            double ySpread,
            double bestDegree,
            int bestUsedCount,
            double bestYSpread)
        {
            const double ySpreadTieTolerance = 0.001;

            if (ySpread < bestYSpread - ySpreadTieTolerance)
            {
                return true;
            }
            if (Math.Abs(ySpread - bestYSpread) <= ySpreadTieTolerance)
            {
                if (usedCount > bestUsedCount)
                {
                    return true;
                }
                if (usedCount == bestUsedCount
                    && Math.Abs(degree - currentDegree) < Math.Abs(bestDegree - currentDegree))
                {
                    return true;
                }
            }

            return false;
        }

        private static int ClampInt(int value, int min, int max)
        {
            // min is tested before max, so the result is min for every value below min.
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// Sets the residual threshold as a fixed ratio of the points' median distance from the
        /// origin, kept between the minimum and maximum residual thresholds.
        /// </summary>
        private static double GetAutoCalibrateResidualThreshold(List<CalibrationPoint> points)
        {
            List<double> distances = new List<double>(points.Count);
            foreach (CalibrationPoint point in points)
            {
                distances.Add(Math.Sqrt(point.X * point.X + point.Y * point.Y));
            }

            return Clamp(GetMedian(distances) * AutoCalibrateResidualDistanceRatio, AutoCalibrateMinResidualThreshold, AutoCalibrateMaxResidualThreshold);
        }

        /// <summary>
        /// Keeps the points whose beam index is within AutoCalibrateAnchorHalfWindow of
        /// centerIndex, bounds included. For example, a half window of 3 around 50 keeps indices 47
        /// to 53.
        /// </summary>
        private static List<CalibrationPoint> GetAnchorPoints(List<CalibrationPoint> points, int centerIndex)
        {
            List<CalibrationPoint> anchors = new List<CalibrationPoint>();
            foreach (CalibrationPoint point in points)
            {
                if (Math.Abs(point.Index - centerIndex) <= AutoCalibrateAnchorHalfWindow)
                {
                    anchors.Add(point);
                }
            }

            return anchors;
        }

        /// <summary>
        /// Uses the same test as GetAnchorPoints but only counts the matches, so the two must
        /// change together.
        /// </summary>
        private static int CountAnchorInliers(List<CalibrationPoint> points, int centerIndex)
        {
            int count = 0;
            foreach (CalibrationPoint point in points)
            {
                if (Math.Abs(point.Index - centerIndex) <= AutoCalibrateAnchorHalfWindow)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// A seed line from the anchored pair search gives the first inlier set. Each of up to
        /// three refits then re-filters all points, not just the current inliers, and stops early
        /// when the count stays the same. An empty list is returned when no seed line is found.
        /// </summary>
        private static List<CalibrationPoint> SelectAutoCalibrateInliers(List<CalibrationPoint> points,
            List<CalibrationPoint> anchors, double residualThreshold)
        {
            CalibrationLine bestLine;
            if (!TryFindRansacLine(points, anchors, residualThreshold, out bestLine))
            {
                return new List<CalibrationPoint>();
            }

            List<CalibrationPoint> inliers = FilterByResidual(points, bestLine, residualThreshold);
            for (int iteration = 0; iteration < 3; iteration++)
            {
                CalibrationLine fitted;
                double unusedLineRatio;
                if (!TryFitCalibrationLine(inliers, out fitted, out unusedLineRatio))
                {
                    break;
                }

                List<double> residuals = new List<double>(inliers.Count);
                foreach (CalibrationPoint point in inliers)
                {
                    residuals.Add(fitted.GetResidual(point));
                }

                double residualMedian = GetMedian(residuals);
                double residualMad = GetMedianAbsoluteDeviation(residuals, residualMedian);
                // Median plus 4.4478 × MAD of the current residuals, but never below the minimum
                // threshold.
                double refinedThreshold = Math.Max(AutoCalibrateMinResidualThreshold, residualMedian + 4.4478 * residualMad);
                // The refined threshold is capped at the original one, so each refit can only
                // tighten the filter.
                refinedThreshold = Math.Min(residualThreshold, refinedThreshold);

                List<CalibrationPoint> refined = FilterByResidual(points, fitted, refinedThreshold);
                // Only the counts are compared. An unchanged count is taken as converged even if
                // the members changed.
                if (refined.Count == inliers.Count)
                {
                    return refined;
                }

                inliers = refined;
            }

            return inliers;
        }

        /// <summary>
        /// A deterministic search: every anchor is paired with every point at least 8 beams away,
        /// and each pair defines a line that is scored against all points. The score ranks
        /// anchor-side inliers first, then total inliers, then inlier index span, then the smaller
        /// residual sum. Success needs at least one inlier and AutoCalibrateMinAnchorPoints
        /// anchor-side inliers.
        /// </summary>
        private static bool TryFindRansacLine(List<CalibrationPoint> points, List<CalibrationPoint> anchors,
            double residualThreshold, out CalibrationLine bestLine)
        {
            bestLine = default(CalibrationLine);
            int bestInlierCount = 0;
            int bestAnchorCount = 0;
            int bestSpan = 0;
            double bestScore = double.MaxValue;

            foreach (CalibrationPoint anchor in anchors)
            {
                for (int secondIndex = 0; secondIndex < points.Count; secondIndex++)
                {
                    if (points[secondIndex].Index == anchor.Index)
                    {
                        continue;
                    }

                    // Pairs closer than 8 beam indices are skipped, so the two points that define
                    // a line are spread far enough apart to fix its direction.
                    if (Math.Abs(points[secondIndex].Index - anchor.Index) < 8)
                    {
                        continue;
                    }

                    CalibrationLine candidate;
                    if (!TryCreateLine(anchor, points[secondIndex], out candidate))
                    {
                        continue;
                    }

                    int inliers = 0;
                    int anchorInliers = 0;
                    int minIndex = int.MaxValue;
                    int maxIndex = int.MinValue;
                    double scoreSum = 0;
                    foreach (CalibrationPoint point in points)
                    {
                        double residual = candidate.GetResidual(point);
                        if (residual > residualThreshold)
                        {
                            continue;
                        }

                        inliers++;
                        scoreSum += residual;
                        // Anchor-side inliers are counted around this pair's anchor index, not
                        // around the centerIndex used to select the anchors.
                        if (Math.Abs(point.Index - anchor.Index) <= AutoCalibrateAnchorHalfWindow)
                        {
                            anchorInliers++;
                        }
                        if (point.Index < minIndex)
                        {
                            minIndex = point.Index;
                        }
                        if (point.Index > maxIndex)
                        {
                            maxIndex = point.Index;
                        }
                    }

                    // The span measures how far the inliers reach along the beam indices. A line
                    // with no inliers gets a span of 0.
                    int span = inliers > 0 ? maxIndex - minIndex : 0;
                    if (anchorInliers > bestAnchorCount
                        || (anchorInliers == bestAnchorCount && inliers > bestInlierCount)
                        || (anchorInliers == bestAnchorCount && inliers == bestInlierCount && span > bestSpan)
                        || (anchorInliers == bestAnchorCount && inliers == bestInlierCount && span == bestSpan && scoreSum < bestScore))
                    {
                        bestLine = candidate;
                        bestInlierCount = inliers;
                        bestAnchorCount = anchorInliers;
                        bestSpan = span;
                        bestScore = scoreSum;
                    }
                }
            }

            return bestInlierCount > 0 && bestAnchorCount >= AutoCalibrateMinAnchorPoints;
        }

        /// <summary>
        /// Builds a line through two points with a unit normal (-dy, dx)/length and a constant that
        /// puts the first point on the line. For example, (0,0) and (10,0) give normal (0,1),
        /// constant 0 and angle 0. Points closer than 0.0001 apart are rejected.
        /// </summary>
        private static bool TryCreateLine(CalibrationPoint first, CalibrationPoint second, out CalibrationLine line)
        {
            line = default(CalibrationLine);
            double dx = second.X - first.X;
            double dy = second.Y - first.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length <= 0.0001)
            {
                return false;
            }

            double normalX = -dy / length;
            double normalY = dx / length;
            double constant = -(normalX * first.X + normalY * first.Y);
            double angleDegree = NormalizeLineAngle(Math.Atan2(dy, dx) * 180 / Math.PI);
            line = new CalibrationLine(normalX, normalY, constant, angleDegree);
            return true;
        }

        /// <summary>
        /// A total least-squares fit built from the 2×2 covariance of the points. The major axis
        /// gives the line direction, and lineRatio is minor/major, which is 0 for points on a
        /// perfect line and 1 for a round cloud. Fewer than 2 points, or all points at one spot,
        /// return false.
        /// </summary>
        private static bool TryFitCalibrationLine(List<CalibrationPoint> points, out CalibrationLine line, out double lineRatio)
        {
            line = default(CalibrationLine);
            lineRatio = 1;
            if (points == null || points.Count < 2)
            {
                return false;
            }

            double meanX = 0;
            double meanY = 0;
            foreach (CalibrationPoint point in points)
            {
                meanX += point.X;
                meanY += point.Y;
            }
            meanX /= points.Count;
            meanY /= points.Count;

            double xx = 0;
            double yy = 0;
            double xy = 0;
            foreach (CalibrationPoint point in points)
            {
                double dx = point.X - meanX;
                double dy = point.Y - meanY;
                xx += dx * dx;
                yy += dy * dy;
                xy += dx * dy;
            }

            xx /= points.Count;
            yy /= points.Count;
            xy /= points.Count;

            double trace = xx + yy;
            double delta = xx - yy;
            double root = Math.Sqrt(delta * delta + 4 * xy * xy);
            double majorSpread = (trace + root) / 2;
            double minorSpread = (trace - root) / 2;
            if (majorSpread <= 0.0001)
            {
                return false;
            }

            // The principal-axis angle is half of atan2(2·xy, xx − yy). For example, (0,0), (2,0)
            // and (4,0) give xx 8/3, yy 0 and xy 0, so the angle is 0, the normal is (0,1) and
            // lineRatio is 0.
            double angleDegree = NormalizeLineAngle(0.5 * Math.Atan2(2 * xy, delta) * 180 / Math.PI);
            double angleRadian = angleDegree * Math.PI / 180;
            double normalX = -Math.Sin(angleRadian);
            double normalY = Math.Cos(angleRadian);
            double constant = -(normalX * meanX + normalY * meanY);
            // Max(0, …) keeps a tiny negative minor spread left by rounding from making the ratio
            // negative.
            lineRatio = Math.Max(0, minorSpread) / majorSpread;
            line = new CalibrationLine(normalX, normalY, constant, angleDegree);
            return true;
        }

        /// <summary>
        /// A line points the same way after a 180° turn, so angles are folded into [-90, 90]. For
        /// example, 135 becomes -45.
        /// </summary>
        private static double NormalizeLineAngle(double angleDegree)
        {
            while (angleDegree > 90)
            {
                angleDegree -= 180;
            }
            while (angleDegree < -90)
            {
                angleDegree += 180;
            }

            return angleDegree;
        }

        /// <summary>
        /// Keeps points with a residual at or below the threshold, bound included, in their input
        /// order.
        /// </summary>
        private static List<CalibrationPoint> FilterByResidual(List<CalibrationPoint> points,
            CalibrationLine line, double threshold)
        {
            List<CalibrationPoint> filtered = new List<CalibrationPoint>();
            foreach (CalibrationPoint point in points)
            {
                if (line.GetResidual(point) <= threshold)
                {
                    filtered.Add(point);
                }
            }

            return filtered;
        }

        /// <summary>
        /// Returns the highest beam index minus the lowest. Null, empty and single-point lists all
        /// give 0.
        /// </summary>
        private static int GetIndexSpan(List<CalibrationPoint> points)
        {
            if (points == null || points.Count == 0)
            {
                return 0;
            }

            int minIndex = int.MaxValue;
            int maxIndex = int.MinValue;
            foreach (CalibrationPoint point in points)
            {
                if (point.Index < minIndex)
                {
                    minIndex = point.Index;
                }
                if (point.Index > maxIndex)
                {
                    maxIndex = point.Index;
                }
            }

            return maxIndex - minIndex;
        }
    }
}
