/*
 * Computes automatic detection zones from the saved background scan. Each background beam is
 * turned into a point with a forward depth and a sideways lateral offset. A legacy band method
 * finds lateral gaps among those points and builds up to four rectangles. A grid method copies the
 * background into a frame, marks square cells that lie fully in front of the background, picks
 * stepped candidates and converts them to rectangles. Free-space helpers count blocked cells,
 * score splits and format summaries. All methods read shared window state (MainModel beam
 * settings, Install_Postion, BackGround_Buffer) and report failure through a false return plus a
 * message instead of exceptions.
 */
using GUI.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace GUI.View
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Splits the target cells into two sides at split.SplitIndex, along depth or lateral, and
        /// scores the split. largestBlockedArea is the larger of the two sides' blocked counts and
        /// totalBlockedArea is their sum. balance is the absolute difference in cell counts. For
        /// example, ten cells split six and four give balance 2. The bounds argument is not read
        /// here.
        /// </summary>
        private static void GetAutoZoneFreeSpaceSplitScore(
            AutoZoneFreeSpaceGrid grid,
            AutoZoneFreeSpaceCandidate bounds,
            IList<AutoZoneFreeSpaceCell> targetCells,
            AutoZoneFreeSpaceSplit split,
            out int largestBlockedArea,
            out int totalBlockedArea,
            out int balance)
        {
            List<AutoZoneFreeSpaceCell> first = new List<AutoZoneFreeSpaceCell>();
            List<AutoZoneFreeSpaceCell> second = new List<AutoZoneFreeSpaceCell>();
            foreach (AutoZoneFreeSpaceCell cell in targetCells)
            {
                // A cell whose index equals SplitIndex goes to the second side, so SplitIndex is
                // the first index of the second side. For example, SplitIndex 3 by depth sends
                // depth rows 0 to 2 to the first side and rows 3 and up to the second.
                bool firstSide = split.SplitByDepth
                    ? cell.DepthIndex < split.SplitIndex
                    : cell.LateralIndex < split.SplitIndex;
                if (firstSide)
                {
                    first.Add(cell);
                }
                else
                {
                    second.Add(cell);
                }
            }

            // Each side is measured over the bounding box of its cells, so blocked cells lying
            // between that side's cells count too. A side whose bounds cannot be formed scores
            // int.MaxValue, which then becomes largestBlockedArea.
            int firstBlocked = GetAutoZoneFreeSpaceBlockedArea(grid, first);
            int secondBlocked = GetAutoZoneFreeSpaceBlockedArea(grid, second);
            largestBlockedArea = Math.Max(firstBlocked, secondBlocked);
            totalBlockedArea = firstBlocked + secondBlocked;
            balance = Math.Abs(first.Count - second.Count);
        }

        /// <summary>
        /// Counts blocked grid cells inside the candidate's index box. A null grid or invalid
        /// bounds returns int.MaxValue, which is larger than any real count.
        /// </summary>
        private static int GetAutoZoneFreeSpaceBlockedArea(AutoZoneFreeSpaceGrid grid, AutoZoneFreeSpaceCandidate bounds)
        {
            if (grid == null || !bounds.IsValid)
            {
                return int.MaxValue;
            }

            int blockedCellCount = 0;
            // Start indices are inclusive and end indices exclusive. For example, LateralStart 2
            // and LateralEnd 5 visit lateral columns 2, 3 and 4.
            for (int lateralIndex = bounds.LateralStart; lateralIndex < bounds.LateralEnd; lateralIndex++)
            {
                for (int depthIndex = bounds.DepthStart; depthIndex < bounds.DepthEnd; depthIndex++)
                {
                    // The Blocked array is indexed lateral first, then depth, matching the loop
                    // order above.
                    if (grid.Blocked[lateralIndex, depthIndex])
                    {
                        blockedCellCount++;
                    }
                }
            }

            return blockedCellCount;
        }

        /// <summary>
        /// Measures the bounding box that encloses the given cells rather than only the cells
        /// themselves. It returns int.MaxValue when TryGetAutoZoneFreeSpaceBounds cannot produce a
        /// box.
        /// </summary>
        private static int GetAutoZoneFreeSpaceBlockedArea(AutoZoneFreeSpaceGrid grid, IList<AutoZoneFreeSpaceCell> targetCells)
        {
            if (!TryGetAutoZoneFreeSpaceBounds(targetCells, out AutoZoneFreeSpaceCandidate bounds))
            {
                return int.MaxValue;
            }

            return GetAutoZoneFreeSpaceBlockedArea(grid, bounds);
        }

        /// <summary>
        /// Converts a cell-index candidate into a rectangle in grid units. The start and end
        /// indices are mapped through GetDepth and GetLateral, so an exclusive end index gives the
        /// boundary just past the last covered cell. The min edges go through
        /// RoundAutoZoneInwardMin and the max edges through RoundAutoZoneInwardMax. zone is left as
        /// default when the method fails early.
        /// </summary>
        private bool TryCreateAutoZoneFreeSpaceRect(
            AutoZoneFreeSpaceGrid grid,
            AutoZoneFreeSpaceCandidate candidate,
            bool extendToSensor,
            out AutoZoneRect zone)
        {
            zone = default(AutoZoneRect);
            if (grid == null || !candidate.IsValid)
            {
                return false;
            }

            double depthMin = RoundAutoZoneInwardMin(grid.GetDepth(candidate.DepthStart));
            double depthMax = RoundAutoZoneInwardMax(grid.GetDepth(candidate.DepthEnd));
            double lateralMin = RoundAutoZoneInwardMin(grid.GetLateral(candidate.LateralStart));
            double lateralMax = RoundAutoZoneInwardMax(grid.GetLateral(candidate.LateralEnd));
            // Only a candidate that starts at depth row 0 is stretched back to depth 0 when
            // extendToSensor is set. Candidates starting further out keep their rounded start.
            if (extendToSensor && candidate.DepthStart == 0)
            {
                depthMin = 0.0;
            }

            // Rounding can collapse a narrow candidate so that its edges meet or cross. Such a
            // candidate is rejected instead of producing an empty or inverted rectangle.
            if (depthMax <= depthMin || lateralMax <= lateralMin)
            {
                return false;
            }

            // The result is whatever zone.IsValid reports. So zone can hold a built rectangle even
            // when false is returned.
            zone = CreateAutoZoneRect(depthMin, lateralMin, depthMax, lateralMax);
            return zone.IsValid;
        }

        /// <summary>
        /// Builds a multi-line text report for the free-space method. The first block gives the
        /// angle and counts, each guarded to 0 when its source is null. It is followed by one line
        /// per candidate and zone pair. The covered-cell figure is the sum of
        /// CountAutoZoneFreeSpaceCandidateTargets over all candidates, shown next to
        /// availableCellCount.
        /// </summary>
        private static string CreateAutoZoneFreeSpaceSummary(
            double degree,
            AutoZoneBackgroundFrame frame,
            IList<AutoZoneGreenBox> greenBoxes,
            AutoZoneFreeSpaceGrid grid,
            int availableCellCount,
            IList<AutoZoneFreeSpaceCandidate> candidates,
            IList<AutoZoneRect> zones,
            bool usesGreenBoxCrossing)
        {
            List<string> lines = new List<string>();
            int crossedCellCount = 0;
            if (candidates != null)
            {
                foreach (AutoZoneFreeSpaceCandidate candidate in candidates)
                {
                    crossedCellCount += CountAutoZoneFreeSpaceCandidateTargets(grid, candidate);
                }
            }

            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "영역 기준: 저장 배경과 초록 박스\n자동 방식: 1번 최장 안전영역 + 남은 감지공간 큰 영역부터 채움\n각도: {0:0.###}도\n초록 박스: {1}개, 배경 빔: {2}/{3}개\n감지 공간: {4} x {5}, 칸 {6:0} mm, 대상 {7}칸, 덮음 {8}칸\n생성 영역: {9}개",
                degree,
                greenBoxes == null ? 0 : greenBoxes.Count,
                frame == null ? 0 : frame.ValidDistanceCount,
                frame == null ? 0 : frame.BeamCount,
                grid == null ? 0 : grid.DepthCount,
                grid == null ? 0 : grid.LateralCount,
                grid == null ? 0.0 : grid.CellSize,
                availableCellCount,
                crossedCellCount,
                zones == null ? 0 : zones.Count));
            lines.Add("최종 초록 박스 및 저장 배경 겹침 검증: 통과");

            // Candidates and zones are paired by position, only up to the shorter list. For
            // example, three candidates and two zones give two detail lines, numbered from 1.
            int summaryCount = Math.Min(candidates == null ? 0 : candidates.Count, zones == null ? 0 : zones.Count);
            for (int i = 0; i < summaryCount; i++)
            {
                AutoZoneFreeSpaceCandidate candidate = candidates[i];
                AutoZoneRect zone = zones[i];
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}번: 전방 {1:0}~{2:0}, 측면 {3:0}~{4:0} / X1={5}, Y1={6}, X2={7}, Y2={8}",
                    i + 1,
                    grid.GetDepth(candidate.DepthStart),
                    grid.GetDepth(candidate.DepthEnd),
                    grid.GetLateral(candidate.LateralStart),
                    grid.GetLateral(candidate.LateralEnd),
                    zone.Left,
                    zone.Top,
                    zone.Right,
                    zone.Bottom));
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Legacy band method. It projects each usable background beam into depth and lateral
        /// points. Center-axis installs are handed to TryCalculateAutoCenterEmptyRectZones. For
        /// side installs it finds the widest near lateral gap and derives middle and lower bands
        /// from it. On success zones holds exactly four rectangles in fixed order, and the summary
        /// explains each decision.
        /// </summary>
        private bool TryCalculateAutoBandZonesLegacy(double degree, out List<AutoZoneRect> zones, out string summary, out string errorMessage)
        {
            zones = new List<AutoZoneRect>();
            summary = null;
            errorMessage = null;

            // At least two beams are required because the angular step below divides by pointCount
            // - 1.
            int pointCount = MainModel.beam_value;
            if (pointCount < 2)
            {
                errorMessage = "자동 영역 데이터 판정 불가\n센서 포인트 수: " + pointCount.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            // This is the angle between neighbouring beams. For example, a Total_Angle of 90 over
            // 91 points gives 1 degree per beam.
            double lineAngle = MainModel.Total_Angle / (pointCount - 1);
            double projectionAngle = InstallPositionHelper.GetAngleOffset(Install_Postion);
            bool usesSignedLateralGap = UsesAutoZoneSignedLateralGap(Install_Postion);
            List<AutoZonePoint> points = new List<AutoZonePoint>();
            List<double> allWideLateralValues = new List<double>();
            int usableCount = 0;
            int projectedCount = 0;

            for (int beamIndex = 0; beamIndex < pointCount; beamIndex++)
            {
                // For center-axis installs, beams that IsAutoZoneIgnoredCenterEdgeBeam flags are
                // skipped before their distance is even read.
                if (usesSignedLateralGap && IsAutoZoneIgnoredCenterEdgeBeam(beamIndex, pointCount))
                {
                    continue;
                }

                int distance;
                string distanceError;
                // A failed read aborts the whole calculation. By contrast, a distance that is
                // merely out of range only skips that beam.
                if (!TryReadAutoZoneBackgroundDistance(beamIndex, out distance, out distanceError))
                {
                    errorMessage = "자동 영역 데이터 판정 불가\n영역 기준: 저장 배경\n" + distanceError;
                    return false;
                }

                // A zero, negative or too-large distance counts as no return. Such a beam adds to
                // neither usableCount nor the point lists.
                if (distance <= 0 || distance >= AutoZoneInvalidDistance)
                {
                    continue;
                }

                usableCount++;
                bool unsupportedPosition;
                // When TryAddAutoZoneObstaclePoint fails, an unsupported install position aborts
                // the calculation. Any other failure just leaves the beam unprojected.
                if (!TryAddAutoZoneObstaclePoint(beamIndex, distance, degree, lineAngle, projectionAngle, points, allWideLateralValues, true, out unsupportedPosition))
                {
                    if (unsupportedPosition)
                    {
                        errorMessage = "자동 영역 데이터 판정 불가\n설치위치: " + Install_Postion + "\n지원하지 않는 설치 위치입니다.";
                        return false;
                    }
                    continue;
                }

                projectedCount++;
            }

            // Center-axis installs leave here with the counts and points gathered so far. The band
            // logic below is for side installs.
            if (usesSignedLateralGap)
            {
                return TryCalculateAutoCenterEmptyRectZones(
                    degree,
                    pointCount,
                    usableCount,
                    projectedCount,
                    points,
                    out zones,
                    out summary,
                    out errorMessage);
            }

            // At least eight wide-lateral values, collected by TryAddAutoZoneObstaclePoint, are
            // needed before a dominant side can be chosen.
            if (!usesSignedLateralGap && allWideLateralValues.Count < 8)
            {
                errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "자동 영역 기준면 후보가 부족합니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n유효거리: {1}/{2}개\n투영 후보: {3}개\nY후보(|Y|>={4:0}) : {5}개\n필요 포인트: {6}개",
                    degree,
                    usableCount,
                    pointCount,
                    projectedCount,
                    AutoZoneMinWideHalfY,
                    allWideLateralValues.Count,
                    8);
                return false;
            }

            double lateralSign = 1.0;
            if (!usesSignedLateralGap)
            {
                // The sign of the median wide lateral value picks the side the background mostly
                // lies on. A negative median flips every lateral value, so the working side is
                // always positive. GetMedian receives a copy, so any reordering it does leaves
                // allWideLateralValues untouched.
                double medianLateral = GetMedian(new List<double>(allWideLateralValues));
                lateralSign = medianLateral < 0.0 ? -1.0 : 1.0;
            }
            List<AutoZonePoint> candidatePoints = new List<AutoZonePoint>();
            List<double> lateralValues = new List<double>();
            List<double> primaryGapLateralValues = new List<double>();
            foreach (AutoZonePoint point in points)
            {
                double lateral = usesSignedLateralGap ? point.Lateral : point.Lateral * lateralSign;
                // For side installs, only laterals in the range (100, AutoZoneMaxHalfY] after the
                // flip are kept. For example, 80 is dropped and 150 is kept if it is under the
                // cap.
                if (usesSignedLateralGap
                    ? Math.Abs(lateral) > AutoZoneMaxHalfY
                    : (lateral <= 100.0 || lateral > AutoZoneMaxHalfY))
                {
                    continue;
                }

                candidatePoints.Add(new AutoZonePoint(point.Index, point.Depth, lateral));
                lateralValues.Add(lateral);
                // Only points no deeper than AutoZonePrimaryGapSearchDepth feed the primary gap
                // search. All kept points still take part in the later band checks.
                if (point.Depth <= AutoZonePrimaryGapSearchDepth)
                {
                    primaryGapLateralValues.Add(lateral);
                }
            }

            // Eight flipped, in-range points are the minimum needed to search for gaps.
            if (candidatePoints.Count < 8)
            {
                errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "자동 영역 기준 포인트가 부족합니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n설치 방향 Y후보: {1}개\n필요 포인트: {2}개",
                    degree,
                    candidatePoints.Count,
                    8);
                return false;
            }

            // Side installs search for the primary gap among near points only. The same pool is
            // reused for the secondary gap search and is reported in the summary.
            List<double> primaryGapLateralPool = usesSignedLateralGap
                ? lateralValues
                : primaryGapLateralValues;
            double gapMin;
            double gapMax;
            double gapWidth;
            bool primaryGapFound = usesSignedLateralGap
                ? TryFindAutoZoneCenteredVerticalGap(
                    primaryGapLateralPool,
                    out gapMin,
                    out gapMax,
                    out gapWidth)
                : TryFindAutoZoneVerticalGap(
                    primaryGapLateralPool,
                    out gapMin,
                    out gapMax,
                    out gapWidth);
            if (!primaryGapFound)
            {
                errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "자동 영역을 만들 Y 빈구간을 찾지 못했습니다.\n영역 기준: 저장 배경\n방식: {0}\n각도: {1:0.###}도\nY탐색 X상한: {2:0.#}\nY후보: {3}개\n최소 빈구간: {4:0.#}",
                    usesSignedLateralGap ? "중앙축" : "측면",
                    degree,
                    usesSignedLateralGap ? AutoZoneBandMaxDepth : AutoZonePrimaryGapSearchDepth,
                    primaryGapLateralPool.Count,
                    AutoZoneMinVerticalGap);
                return false;
            }

            // The inset is 10 percent of the primary gap width, clamped between
            // AutoZoneMinGapInset and AutoZoneMaxGapInset. For example, a 600-wide gap gives 60
            // when 60 lies inside the clamp.
            double inset = Clamp(gapWidth * 0.10, AutoZoneMinGapInset, AutoZoneMaxGapInset);
            double secondaryGapMin;
            double secondaryGapMax;
            double secondaryGapWidth;
            // The secondary gap is searched only beyond gapMax, so it always lies further out than
            // the primary gap. Its inset is 20 percent of its width, within its own clamp bounds.
            bool secondaryGapFound = TryFindAutoZoneVerticalGapAfter(
                primaryGapLateralPool,
                gapMax,
                out secondaryGapMin,
                out secondaryGapMax,
                out secondaryGapWidth);
            double secondaryInset = secondaryGapFound
                ? Clamp(secondaryGapWidth * 0.20, AutoZoneSecondaryMinGapInset, AutoZoneSecondaryMaxGapInset)
                : inset;
            // The primary band is the gap shrunk by the inset on both sides. For example, a gap of
            // 200 to 800 with inset 60 gives 260 to 740. The middle band starts at gapMax - inset
            // (740 here, never below 100). It ends before the secondary gap's far edge, or at a
            // fallback width when no secondary gap exists. The lower band starts past that far
            // edge.
            double primaryMin = gapMin + inset;
            double primaryMax = gapMax - inset;
            double middleMin = Math.Max(100.0, gapMax - inset);
            double middleMax = secondaryGapFound
                ? secondaryGapMax - secondaryInset
                : gapMax + Math.Max(inset * 2.0, AutoZoneMinSecondaryVerticalGap);
            double lowerMin = secondaryGapFound
                ? secondaryGapMax + secondaryInset
                : middleMax + inset;

            double adaptiveLowerMin;
            // If a near-depth point lies further out than the planned lower start, the lower band
            // is pushed out to it. middleMax is then allowed to grow up to AutoZoneBandGap short
            // of the new start.
            if (TryFindAutoZoneFirstNearDepthY(candidatePoints, middleMin, AutoZoneMaxHalfY, AutoZoneLowerFillNearDepth, out adaptiveLowerMin)
                && adaptiveLowerMin > lowerMin)
            {
                lowerMin = adaptiveLowerMin;
                middleMax = Math.Max(middleMax, lowerMin - AutoZoneBandGap);
            }

            // Applies whether or not the band was adapted: the middle band always ends at least
            // AutoZoneBandGap before the lower band begins.
            middleMax = Math.Min(middleMax, lowerMin - AutoZoneBandGap);

            // Collects lateral values from one inset inside lowerMin outward. These decide how far
            // the lower band reaches.
            List<double> lowerInnerLateralValues = new List<double>();
            foreach (AutoZonePoint point in candidatePoints)
            {
                if (point.Lateral >= lowerMin - inset)
                {
                    lowerInnerLateralValues.Add(point.Lateral);
                }
            }

            // The lower band's outer edge is the 98th percentile of those values plus a fifth of
            // the inset, so a few far outliers do not stretch it. With no values it falls back to
            // a fixed width past lowerMin.
            double lowerMax = lowerInnerLateralValues.Count > 0
                ? GetQuantile(lowerInnerLateralValues, 0.98) + inset * 0.20
                : lowerMin + Math.Max(inset * 3.0, AutoZoneMinSecondaryVerticalGap);
            // The cap at AutoZoneMaxHalfY is applied again after enforcing the minimum height, so
            // the cap wins when the two conflict.
            lowerMax = Math.Min(AutoZoneMaxHalfY, lowerMax);
            if (lowerMax < lowerMin + AutoZoneLowerInnerMinHeight)
            {
                lowerMax = Math.Min(AutoZoneMaxHalfY, lowerMin + AutoZoneLowerInnerMinHeight);
            }

            // A gap narrower than twice the inset leaves no primary band, which fails the whole
            // calculation, unlike zones 2 to 4.
            if (primaryMin >= primaryMax)
            {
                errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "1번 자동 영역 Y 빈칸 범위가 성립하지 않습니다.\n영역 기준: 저장 배경\n1차 Y빈칸: {0:0.#}~{1:0.#}\n여유거리: {2:0.#}\n1번 후보: {3:0.#}~{4:0.#}",
                    gapMin,
                    gapMax,
                    inset,
                    primaryMin,
                    primaryMax);
                return false;
            }

            // The all-zero rectangle zone1 fills any output slot whose zone was not produced.
            AutoZoneRect zone1 = new AutoZoneRect(0, 0, 0, 0);
            // Zone 1 always starts at depth 0. For side installs its far depth comes from
            // GetAutoZoneLeadingClearDepthMax over the primary lateral band.
            double primaryDepthMax = usesSignedLateralGap
                ? AutoZoneBandMaxDepth
                : GetAutoZoneLeadingClearDepthMax(candidatePoints, primaryMin, primaryMax, inset);
            // lateralSign is passed in so the rectangle is built on the original side of the
            // sensor, undoing the earlier flip.
            AutoZoneRect zone1Rect = CreateAutoBandZoneRect(
                0.0,
                primaryMin,
                primaryDepthMax,
                primaryMax,
                lateralSign);
            if (!zone1Rect.IsValid)
            {
                errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "1번 자동 영역 크기가 너무 작습니다.\n영역 기준: 저장 배경\n여유거리: {0:0.#}\n1번: X1={1}, Y1={2}, X2={3}, Y2={4}",
                    inset,
                    zone1Rect.Left,
                    zone1Rect.Top,
                    zone1Rect.Right,
                    zone1Rect.Bottom);
                return false;
            }

            bool hasZone2 = false;
            string zone2Summary = "2번: 중단 Y범위 부족으로 미사용";
            AutoZoneDepthGap zone2Gap = default(AutoZoneDepthGap);
            AutoZoneRect zone2Rect = zone1;
            // Zone 2 is attempted only when the middle band has positive height. Its depth range
            // is the selected leading depth gap, trimmed by the inset through GetInsetGapStart and
            // GetInsetGapEnd.
            if (middleMin < middleMax)
            {
                AutoZoneDepthGap selectedMiddleGap;
                if (TrySelectAutoZoneLeadingGap(
                    GetAutoZoneDepthGaps(candidatePoints, middleMin, middleMax, inset),
                    out selectedMiddleGap))
                {
                    zone2Gap = selectedMiddleGap;
                    zone2Rect = CreateAutoBandZoneRect(
                        GetInsetGapStart(zone2Gap, inset),
                        middleMin,
                        GetInsetGapEnd(zone2Gap, inset),
                        middleMax,
                        lateralSign);
                    hasZone2 = zone2Rect.IsValid;
                    zone2Summary = hasZone2
                        ? string.Format(
                            CultureInfo.InvariantCulture,
                            "2번: X1={0}, Y1={1}, X2={2}, Y2={3}",
                            zone2Rect.Left,
                            zone2Rect.Top,
                            zone2Rect.Right,
                            zone2Rect.Bottom)
                        : "2번: 중단 앞 X빈칸은 찾았지만 영역 크기가 작아 미사용";
                }
                else
                {
                    zone2Summary = string.Format(
                        CultureInfo.InvariantCulture,
                        "2번: 중단 앞 X빈칸 없음으로 미사용 (Y {0:0.#}~{1:0.#})",
                        middleMin,
                        middleMax);
                }
            }

            bool hasZone3 = false;
            bool hasZone4 = false;
            string zone3Summary = "3번: 하단 Y범위 부족으로 미사용";
            string zone4Summary = "4번: 하단 Y범위 부족으로 미사용";
            AutoZoneDepthGap zone3Gap = default(AutoZoneDepthGap);
            AutoZoneDepthGap zone4Gap = default(AutoZoneDepthGap);
            AutoZoneDepthGap zone4PrefixGap = default(AutoZoneDepthGap);
            AutoZoneRect zone3Rect = zone1;
            AutoZoneRect zone4Rect = zone1;
            double zone4SearchMin = lowerMin;
            double zone4SearchMax = lowerMax;
            // Zones 3 and 4 are attempted only when the lower band has positive height. Their
            // outcome strings otherwise keep the "range too small" text set above.
            if (lowerMin < lowerMax)
            {
                if (TryFindLowerFillInternalAutoBand(
                    candidatePoints,
                    lowerMin,
                    lowerMax,
                    inset,
                    AutoZoneLowerFillNearDepth,
                    lateralSign,
                    out zone3Rect,
                    out zone3Gap,
                    out zone4Gap,
                    out zone4SearchMin,
                    out zone4SearchMax))
                {
                    hasZone3 = zone3Rect.IsValid;
                    zone3Summary = hasZone3
                        ? string.Format(
                            CultureInfo.InvariantCulture,
                            "3번: X1={0}, Y1={1}, X2={2}, Y2={3}",
                            zone3Rect.Left,
                            zone3Rect.Top,
                            zone3Rect.Right,
                            zone3Rect.Bottom)
                        : "3번: 하단 내부 X빈칸은 찾았지만 영역 크기가 작아 미사용";
                }
                else
                {
                    zone3Summary = string.Format(
                        CultureInfo.InvariantCulture,
                        "3번: 하단 내부 X빈칸 없음으로 미사용 (Y {0:0.#}~{1:0.#})",
                        lowerMin,
                        lowerMax);
                }

                // When zone 3 was built, zone 4 searches from the lateral start returned by
                // TryFindLowerFillInternalAutoBand. Otherwise it searches the whole lower band
                // from lowerMin.
                double zone4SearchMinForLeadingBand = hasZone3 ? zone4SearchMin : lowerMin;
                if (TryCreateLeadingAutoBandZone(
                    candidatePoints,
                    zone4SearchMinForLeadingBand,
                    lowerMax,
                    inset,
                    lateralSign,
                    out zone4Rect,
                    out zone4PrefixGap))
                {
                    hasZone4 = zone4Rect.IsValid;
                    zone4Summary = hasZone4
                        ? string.Format(
                            CultureInfo.InvariantCulture,
                            "4번: X1={0}, Y1={1}, X2={2}, Y2={3}",
                            zone4Rect.Left,
                            zone4Rect.Top,
                            zone4Rect.Right,
                            zone4Rect.Bottom)
                        : "4번: 하단 앞 X빈칸은 찾았지만 영역 크기가 작아 미사용";
                }
                else
                {
                    zone4Summary = string.Format(
                        CultureInfo.InvariantCulture,
                        "4번: 하단 앞 X빈칸 없음으로 미사용 (Y {0:0.#}~{1:0.#})",
                        zone4SearchMinForLeadingBand,
                        lowerMax);
                }
            }

            // The list always gets four entries in zone-number order, so position identifies the
            // zone. Missing zones are filled with the all-zero zone1, not with zone1Rect.
            zones.Add(zone1Rect);
            zones.Add(hasZone2 ? zone2Rect : zone1);
            zones.Add(hasZone3 ? zone3Rect : zone1);
            zones.Add(hasZone4 ? zone4Rect : zone1);

            // The reported zone count comes from CountValidAutoZones, which judges the filler
            // entries itself. The prefix-gap field is shown only when zone 4 exists and its gap
            // has positive width.
            summary = string.Format(
                CultureInfo.InvariantCulture,
                "영역 기준: 저장 배경\n자동 방식: {0} 1번 최대 수평 빈띠 + 선택 보강 빈칸\n각도: {1:0.###}도\n배경 포인트: {2}/{3}개, 사용 {4}개\n생성 영역: {5}개\nY탐색 X상한: {6:0.#}, Y후보: {7}개\n1번 X끝: {8:0.#}\n1차 Y빈칸: {9:0.#}~{10:0.#} (폭 {11:0.#})\n2차 Y빈칸: {12}\n여유거리: {13:0.#}\n중단 앞 X빈칸: {14}\n하단 첫 내부 X빈칸: {15}\n하단 앞 X빈칸: {16}\n1번: X1={17}, Y1={18}, X2={19}, Y2={20}\n{21}\n{22}\n{23}",
                usesSignedLateralGap ? "중앙축" : "측면",
                degree,
                projectedCount,
                usableCount,
                points.Count,
                CountValidAutoZones(zones),
                usesSignedLateralGap ? AutoZoneBandMaxDepth : AutoZonePrimaryGapSearchDepth,
                primaryGapLateralPool.Count,
                primaryDepthMax,
                gapMin,
                gapMax,
                gapWidth,
                secondaryGapFound
                    ? string.Format(CultureInfo.InvariantCulture, "{0:0.#}~{1:0.#} (폭 {2:0.#})", secondaryGapMin, secondaryGapMax, secondaryGapWidth)
                    : "없음",
                inset,
                hasZone2 ? string.Format(CultureInfo.InvariantCulture, "{0:0.#}~{1:0.#}", zone2Gap.StartDepth, zone2Gap.EndDepth) : "없음",
                hasZone3 ? string.Format(CultureInfo.InvariantCulture, "{0:0.#}~{1:0.#}", zone3Gap.StartDepth, zone3Gap.EndDepth) : "없음",
                hasZone4 && zone4PrefixGap.Width > 0.0 ? string.Format(CultureInfo.InvariantCulture, "{0:0.#}~{1:0.#}", zone4PrefixGap.StartDepth, zone4PrefixGap.EndDepth) : "없음",
                zone1Rect.Left,
                zone1Rect.Top,
                zone1Rect.Right,
                zone1Rect.Bottom,
                zone2Summary,
                zone3Summary,
                zone4Summary);
            return true;
        }

        /// <summary>
        /// Grid-based method. It builds the background frame, then a visibility grid, then stepped
        /// candidates. Center-axis installs use sign 0. Side installs try +1 and -1 and keep the
        /// better set. Each candidate becomes a rectangle through TryCreateAutoZoneSafeRect, and
        /// failure at any stage returns that stage's message.
        /// </summary>
        private bool TryCalculateAutoVisibilityZones(
            double degree,
            out List<AutoZoneRect> zones,
            out string summary,
            out string errorMessage)
        {
            zones = new List<AutoZoneRect>();
            summary = null;
            errorMessage = null;

            AutoZoneBackgroundFrame workingFrame;
            List<AutoZonePoint> projectedPoints;
            string frameError;
            if (!TryCreateAutoZoneBackgroundFrame(degree, out workingFrame, out projectedPoints, out frameError))
            {
                errorMessage = frameError;
                return false;
            }

            AutoZoneVisibilityGrid grid;
            int usableCellCount;
            string gridError;
            if (!TryBuildAutoZoneVisibilityGrid(
                workingFrame,
                projectedPoints,
                out grid,
                out usableCellCount,
                out gridError))
            {
                errorMessage = gridError;
                return false;
            }

            bool isCenterAxis = UsesAutoZoneSignedLateralGap(Install_Postion);
            int selectedLateralSign = 0;
            List<AutoZoneGridCandidate> selectedCandidates;
            if (isCenterAxis)
            {
                if (!TryBuildAutoZoneSteppedCandidates(grid, 0, out selectedCandidates))
                {
                    errorMessage = CreateAutoZoneVisibilityNoCandidateMessage(
                        workingFrame,
                        grid,
                        usableCellCount,
                        "중앙축 계단형 영역");
                    return false;
                }
            }
            else
            {
                List<AutoZoneGridCandidate> positiveCandidates;
                List<AutoZoneGridCandidate> negativeCandidates;
                bool positiveFound = TryBuildAutoZoneSteppedCandidates(grid, 1, out positiveCandidates);
                bool negativeFound = TryBuildAutoZoneSteppedCandidates(grid, -1, out negativeCandidates);
                if (!positiveFound && !negativeFound)
                {
                    errorMessage = CreateAutoZoneVisibilityNoCandidateMessage(
                        workingFrame,
                        grid,
                        usableCellCount,
                        "모서리 실내측 계단형 영역");
                    return false;
                }

                // The positive side is chosen when it has candidates and either the negative side
                // has none or IsBetterAutoZoneSteppedCandidateSet prefers it. Every other case,
                // including the comparator not preferring positive, selects the negative side.
                if (positiveFound
                    && (!negativeFound
                        || IsBetterAutoZoneSteppedCandidateSet(grid, positiveCandidates, negativeCandidates)))
                {
                    selectedLateralSign = 1;
                    selectedCandidates = positiveCandidates;
                }
                else
                {
                    selectedLateralSign = -1;
                    selectedCandidates = negativeCandidates;
                }
            }

            // Candidates that fail conversion are dropped silently. Only a completely empty result
            // is an error.
            foreach (AutoZoneGridCandidate candidate in selectedCandidates)
            {
                AutoZoneRect safeZone;
                if (TryCreateAutoZoneSafeRect(grid, candidate, out safeZone))
                {
                    zones.Add(safeZone);
                }
            }

            if (zones.Count == 0)
            {
                errorMessage = CreateAutoZoneVisibilityNoCandidateMessage(
                    workingFrame,
                    grid,
                    usableCellCount,
                    "계단형 영역 좌표 변환");
                return false;
            }

            summary = CreateAutoZoneVisibilitySummary(
                degree,
                workingFrame,
                grid,
                usableCellCount,
                isCenterAxis,
                selectedLateralSign,
                selectedCandidates,
                zones);
            return true;
        }

        /// <summary>
        /// Reads every beam of the saved background into a new frame and projects usable beams into
        /// forward points. It succeeds only when at least eight beams have valid distances and at
        /// least eight points lie beyond AutoZoneMinDepth.
        /// </summary>
        private bool TryCreateAutoZoneBackgroundFrame(
            double degree,
            out AutoZoneBackgroundFrame frame,
            out List<AutoZonePoint> projectedPoints,
            out string errorMessage)
        {
            frame = null;
            projectedPoints = new List<AutoZonePoint>();
            errorMessage = null;

            int beamCount = MainModel.beam_value;
            if (beamCount < 2)
            {
                errorMessage = "자동 영역 데이터 판정 불가\n센서 포인트 수: " + beamCount.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            byte[] sourceBackground = BackGround_Buffer;
            if (sourceBackground == null)
            {
                errorMessage = "자동 영역 데이터 판정 불가\n영역 기준: 저장 배경\n배경 버퍼가 없습니다.";
                return false;
            }

            // Distances are read from a copy of the background bytes, so the parsing works on one
            // fixed snapshot.
            byte[] workingBuffer = new byte[sourceBackground.Length];
            Buffer.BlockCopy(sourceBackground, 0, workingBuffer, 0, sourceBackground.Length);

            double lineAngle = MainModel.Total_Angle / (beamCount - 1);
            // Beam i points at workingStartAngle - lineAngle * i degrees, so the scan runs from
            // the start angle down through Total_Angle. For example, Total_Angle 90, degree 0 and
            // offset 0 put beam 0 at 90 degrees and the last beam at 0 degrees.
            double workingStartAngle = MainModel.Total_Angle + degree + InstallPositionHelper.GetAngleOffset(Install_Postion);
            frame = new AutoZoneBackgroundFrame(beamCount, workingStartAngle, lineAngle);

            for (int beamIndex = 0; beamIndex < beamCount; beamIndex++)
            {
                int distance;
                string distanceError;
                if (!TryReadAutoZoneDistance(workingBuffer, beamIndex, "배경", out distance, out distanceError))
                {
                    errorMessage = "자동 영역 데이터 판정 불가\n영역 기준: 저장 배경\n" + distanceError;
                    return false;
                }

                // Skipped beams keep HasBackground false. The visibility test later treats samples
                // that fall on them as not visible.
                if (distance <= 0 || distance >= AutoZoneInvalidDistance)
                {
                    continue;
                }

                frame.Distances[beamIndex] = distance;
                frame.HasBackground[beamIndex] = true;
                frame.ValidDistanceCount++;

                // Converts the beam angle from degrees to radians and the polar distance into raw
                // sensor-plane coordinates before install-specific projection.
                double angle = (workingStartAngle - lineAngle * beamIndex) * Math.PI / 180.0;
                double rawX = Math.Cos(angle) * distance;
                double rawY = Math.Sin(angle) * distance;
                double depth;
                double lateral;
                // A projection failure is treated as an unsupported install position and stops the
                // whole frame build.
                if (!TryProjectAutoZonePoint(rawX, rawY, out depth, out lateral))
                {
                    errorMessage = "자동 영역 데이터 판정 불가\n설치위치: " + Install_Postion + "\n지원하지 않는 설치 위치입니다.";
                    return false;
                }

                // Beams too close in depth still count as valid distances, but they are not added
                // as projected points.
                if (depth <= AutoZoneMinDepth)
                {
                    continue;
                }

                projectedPoints.Add(new AutoZonePoint(beamIndex, depth, lateral));
                frame.ProjectedPointCount++;
            }

            if (frame.ValidDistanceCount < 8 || projectedPoints.Count < 8)
            {
                errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "자동 영역 기준 포인트가 부족합니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n유효 배경 빔: {1}/{2}개\n전방 투영 포인트: {3}개\n필요 포인트: {4}개",
                    degree,
                    frame.ValidDistanceCount,
                    beamCount,
                    projectedPoints.Count,
                    8);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lays a square-cell grid over the region spanned by the background points. Cells that are
        /// visible in front of the background are marked usable, then cells hit by background
        /// points are marked blocked. usableCellCount is the number of visible cells counted before
        /// blocking.
        /// </summary>
        private bool TryBuildAutoZoneVisibilityGrid(
            AutoZoneBackgroundFrame frame,
            List<AutoZonePoint> backgroundPoints,
            out AutoZoneVisibilityGrid grid,
            out int usableCellCount,
            out string errorMessage)
        {
            grid = null;
            usableCellCount = 0;
            errorMessage = null;
            if (frame == null || backgroundPoints == null || backgroundPoints.Count == 0)
            {
                errorMessage = "자동 영역 데이터 판정 불가\n영역 기준: 저장 배경\n전방 배경 포인트가 없습니다.";
                return false;
            }

            double minimumDepth = AutoZoneMinDepth;
            double searchDepthMax = 0.0;
            double searchLateralMin = double.MaxValue;
            double searchLateralMax = double.MinValue;
            // Finds the deepest point and the lateral extent of every point beyond
            // AutoZoneMinDepth. These set the search envelope.
            foreach (AutoZonePoint point in backgroundPoints)
            {
                if (point.Depth <= AutoZoneMinDepth)
                {
                    continue;
                }

                if (point.Depth > searchDepthMax)
                {
                    searchDepthMax = point.Depth;
                }
                if (point.Lateral < searchLateralMin)
                {
                    searchLateralMin = point.Lateral;
                }
                if (point.Lateral > searchLateralMax)
                {
                    searchLateralMax = point.Lateral;
                }
            }

            // The far depth limit is pulled back by AutoZoneBackgroundClearance, so the grid stops
            // short of the deepest background return.
            searchDepthMax = searchDepthMax - AutoZoneBackgroundClearance;
            if (searchLateralMin == double.MaxValue || searchLateralMax <= searchLateralMin
                || searchDepthMax - minimumDepth < AutoZoneMinimumDepthSpan)
            {
                errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "자동 영역 검색 범위가 부족합니다.\n영역 기준: 저장 배경\n전방 X: {0:0.#}~{1:0.#}\n측면 Y: {2:0.#}~{3:0.#}\n최소 길이: {4:0.#}",
                    minimumDepth,
                    searchDepthMax,
                    searchLateralMin == double.MaxValue ? 0.0 : searchLateralMin,
                    searchLateralMax == double.MinValue ? 0.0 : searchLateralMax,
                    AutoZoneMinimumDepthSpan);
                return false;
            }

            // For side installs whose points lie entirely on one side, the envelope is extended
            // toward the sensor axis by AutoZoneBeamEnvelopeExtension, but never past 0. For
            // example, a minimum of 300 with an extension of 500 becomes 0.
            bool isSideSurface = !UsesAutoZoneSignedLateralGap(Install_Postion);
            if (isSideSurface)
            {
                if (searchLateralMin > 0.0)
                {
                    searchLateralMin = Math.Max(0.0, searchLateralMin - AutoZoneBeamEnvelopeExtension);
                }
                else if (searchLateralMax < 0.0)
                {
                    searchLateralMax = Math.Min(0.0, searchLateralMax + AutoZoneBeamEnvelopeExtension);
                }
            }

            double depthRange = searchDepthMax - minimumDepth;
            double lateralRange = searchLateralMax - searchLateralMin;
            // Cell size is at least 100 mm and grows so the larger of the depth and lateral spans
            // fits in about AutoZoneVisibilityGridMaxAxisCells cells.
            double cellSize = Math.Max(AutoZoneVisibilityGridMinCellSize, Math.Max(depthRange, lateralRange) / AutoZoneVisibilityGridMaxAxisCells);
            // Rounds the cell size up to a multiple of AutoZoneRoundUnit; for example 137 with a
            // multiple of 10 becomes 140.
            cellSize = Math.Ceiling(cellSize / AutoZoneRoundUnit) * AutoZoneRoundUnit;
            // The grid's depth origin works out to 0, and flooring to a cell multiple keeps it at
            // 0.
            double depthMin = Math.Max(0.0, -200.0);
            depthMin = Math.Floor(depthMin / cellSize) * cellSize;
            // The lateral bounds are widened outward to cell multiples. For example, with a 140
            // cell, -310 becomes -420 and 500 becomes 560.
            double lateralMin = Math.Floor(searchLateralMin / cellSize) * cellSize;
            double lateralMax = Math.Ceiling(searchLateralMax / cellSize) * cellSize;
            // Flooring drops a partial last cell. For example, a depth limit of 1000 with 140
            // cells gives 7 cells ending at 980, so no cell reaches past the clearance-reduced
            // limit.
            int depthCount = (int)Math.Floor((searchDepthMax - depthMin) / cellSize);
            int lateralCount = (int)Math.Floor((lateralMax - lateralMin) / cellSize);
            if (depthCount <= 0 || lateralCount <= 0)
            {
                errorMessage = "자동 영역 검색 격자를 만들 수 없습니다.\n영역 기준: 저장 배경";
                return false;
            }

            grid = new AutoZoneVisibilityGrid(depthMin, lateralMin, cellSize, depthCount, lateralCount);
            // Each cell is tested over its full square, from its low edge to low edge plus
            // CellSize on both axes.
            for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
            {
                double lateralLow = grid.GetLateral(lateralIndex);
                double lateralHigh = lateralLow + grid.CellSize;
                for (int depthIndex = 0; depthIndex < grid.DepthCount; depthIndex++)
                {
                    double depthLow = grid.GetDepth(depthIndex);
                    double depthHigh = depthLow + grid.CellSize;
                    if (!IsAutoZoneGridCellVisible(frame, depthLow, depthHigh, lateralLow, lateralHigh))
                    {
                        continue;
                    }

                    grid.Usable[lateralIndex, depthIndex] = true;
                    usableCellCount = usableCellCount + 1;
                }
            }
            // Blocking runs after counting, so usableCellCount does not subtract blocked cells.
            // The empty check below depends only on visibility.
            MarkAutoZoneBackgroundBlockedCells(grid, backgroundPoints);

            if (usableCellCount == 0)
            {
                errorMessage = CreateAutoZoneVisibilityNoCandidateMessage(
                    frame,
                    grid,
                    usableCellCount,
                    "배경 앞 가시공간");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether a grid cell lies fully in front of the background. It samples a 3 by 3
        /// pattern: corners, edge midpoints and the center. Every sample must be beyond
        /// AutoZoneMinDepth, map back to raw coordinates, fall on a beam that has a background
        /// distance, and stay at least AutoZoneBackgroundClearance short of it. A single failing
        /// sample makes the cell not visible.
        /// </summary>
        private bool IsAutoZoneGridCellVisible(
            AutoZoneBackgroundFrame frame,
            double depthMin,
            double depthMax,
            double lateralMin,
            double lateralMax)
        {
            if (frame == null)
            {
                return false;
            }

            bool allSamplesAreBeforeBackground = true;
            bool hasSample = false;
            for (int lateralStep = 0; lateralStep <= 2; lateralStep++)
            {
                // Steps 0, 1 and 2 give the low edge, the midpoint and the high edge of the cell
                // on each axis.
                double lateral = lateralMin + (lateralMax - lateralMin) * lateralStep / 2.0;
                for (int depthStep = 0; depthStep <= 2; depthStep++)
                {
                    double depth = depthMin + (depthMax - depthMin) * depthStep / 2.0;
                    if (depth < AutoZoneMinDepth)
                    {
                        allSamplesAreBeforeBackground = false;
                        continue;
                    }

                    double rawX;
                    double rawY;
                    if (!TryUnprojectAutoZonePoint(depth, lateral, out rawX, out rawY))
                    {
                        allSamplesAreBeforeBackground = false;
                        continue;
                    }

                    double pointDistance = Math.Sqrt(rawX * rawX + rawY * rawY);
                    int beamIndex;
                    // A sample at the origin, or one whose direction maps to no beam, fails the
                    // cell.
                    if (pointDistance <= 0.0 || !TryGetAutoZoneBackgroundBeamIndex(frame, rawX, rawY, out beamIndex))
                    {
                        allSamplesAreBeforeBackground = false;
                        continue;
                    }

                    hasSample = true;
                    if (!frame.HasBackground[beamIndex])
                    {
                        allSamplesAreBeforeBackground = false;
                        continue;
                    }

                    // For example, with clearance 200 and background 2000, a sample at 1800 passes
                    // because 2000 is not greater than 2000. A sample at 1801 fails.
                    if (pointDistance + AutoZoneBackgroundClearance > frame.Distances[beamIndex])
                    {
                        allSamplesAreBeforeBackground = false;
                    }
                }
            }

            return allSamplesAreBeforeBackground && hasSample;
        }
    }
}
