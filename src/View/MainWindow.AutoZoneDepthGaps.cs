/*
 * Turns laser distance readings into rectangular detection zones, working in depth (X) and lateral
 * (Y) coordinates. TryCalculateAutoZones reads each beam of the stored background buffer through
 * TryReadAutoZoneDistance, converts it to a point, takes median depth and lateral values from a
 * front or centre subset, and derives a far narrow zone and a near wide zone from them. The other
 * helpers work on lists of AutoZonePoint: they find empty depth intervals between obstacles inside
 * a lateral band, pick a leading, nearest or widest interval, and shrink it by an inset before
 * building band rectangles. Separate helpers find open lateral gaps, split points into depth
 * clusters, and format a summary of the chosen fill candidates.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Globalization;
using GUI.Model;

namespace GUI.View
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Finds the first empty depth interval beyond depthStart, among points whose lateral value
        /// lies in [minY, maxY]. Only depths in (depthStart, searchDepthMax] that are also below
        /// AutoZoneBandMaxDepth count as obstacles. Example with inset 20 and depthStart 100:
        /// obstacle depths 130, 140 and 260 give intervals 100–130 (30) and 130–140 (10), which
        /// both fail the length test of more than 50, then 140–260 (120), which is returned if 120
        /// also reaches minGap.
        /// </summary>
        private static bool TryFindFirstAutoZoneDepthGapAfter(
            List<AutoZonePoint> points,
            double minY,
            double maxY,
            double depthStart,
            double searchDepthMax,
            double inset,
            out AutoZoneDepthGap gap)
        {
            gap = new AutoZoneDepthGap();

            // An empty lateral band or a search range with no length cannot hold a gap, so the out
            // value stays default-constructed.
            if (points == null ||
                minY >= maxY ||
                searchDepthMax <= depthStart)
            {
                return false;
            }

            List<double> depthValues = new List<double>();
            foreach (AutoZonePoint point in points)
            {
                if (point.Lateral < minY ||
                    point.Lateral > maxY ||
                    point.Depth <= depthStart ||
                    point.Depth > searchDepthMax ||
                    point.Depth >= AutoZoneBandMaxDepth)
                {
                    continue;
                }

                depthValues.Add(point.Depth);
            }

            // A usable gap must reach at least three insets, and it must exceed two insets plus 10
            // so that something remains once both ends are pulled in by the inset. These are the
            // same two tests that AddAutoZoneDepthGapIfValid applies.
            double minGap = Math.Max(AutoZoneMinDepthGap, inset * 3);
            // With no obstacles in range, the whole stretch from depthStart to searchDepthMax is
            // the only possible gap.
            if (depthValues.Count == 0)
            {
                if (searchDepthMax - depthStart >= minGap &&
                    searchDepthMax - depthStart > inset * 2 + 10)
                {
                    gap = new AutoZoneDepthGap(depthStart, searchDepthMax);
                    return true;
                }

                return false;
            }

            // Sorting makes the consecutive depths adjacent, so every empty interval appears as
            // the space between previous and the current depth.
            depthValues.Sort();
            double previous = depthStart;
            foreach (double depth in depthValues)
            {
                if (depth - previous >= minGap &&
                    depth - previous > inset * 2 + 10)
                {
                    gap = new AutoZoneDepthGap(previous, depth);
                    return true;
                }

                // A repeated depth leaves previous where it is, so duplicates only add zero-length
                // comparisons.
                if (depth > previous)
                {
                    previous = depth;
                }
            }

            // The last interval runs from the deepest obstacle out to searchDepthMax and is
            // checked only after every interior interval has failed.
            if (searchDepthMax - previous >= minGap &&
                searchDepthMax - previous > inset * 2 + 10)
            {
                gap = new AutoZoneDepthGap(previous, searchDepthMax);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports whether a candidate rectangle overlaps any already selected one by more than
        /// maxOverlapRatio of the smaller of the two Area values. Example: depth 100–300 against
        /// 200–400 and lateral 0–100 against 50–150 overlap by 100 × 50 = 5000. With Area values of
        /// 20000 each, the ratio is 0.25.
        /// </summary>
        private static bool HasExcessiveAutoZoneOverlap(
            AutoZoneFillCandidate candidate,
            List<AutoZoneFillCandidate> selectedCandidates,
            double maxOverlapRatio)
        {
            if (selectedCandidates == null)
            {
                return false;
            }

            foreach (AutoZoneFillCandidate selected in selectedCandidates)
            {
                double depthOverlap = Math.Min(candidate.DepthMax, selected.DepthMax) - Math.Max(candidate.DepthMin, selected.DepthMin);
                // Rectangles that only touch or are apart in depth have no shared area, so the
                // lateral test is skipped.
                if (depthOverlap <= 0)
                {
                    continue;
                }

                double lateralOverlap = Math.Min(candidate.LateralMax, selected.LateralMax) - Math.Max(candidate.LateralMin, selected.LateralMin);
                if (lateralOverlap <= 0)
                {
                    continue;
                }

                double overlapArea = depthOverlap * lateralOverlap;
                double minArea = Math.Min(candidate.Area, selected.Area);
                // Dividing by the smaller area makes a small rectangle that sits mostly inside a
                // large one count as overlapping. The minArea > 0 test keeps a degenerate
                // rectangle from causing a division by zero.
                if (minArea > 0 && overlapArea / minArea > maxOverlapRatio)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Forces the list to exactly three entries. It appends zero rectangles when there are
        /// fewer and drops entries from the end when there are more, so callers can index slots 0
        /// to 2 without checking the count.
        /// </summary>
        private static void PadAutoZoneFillZones(List<AutoZoneRect> fillZones)
        {
            if (fillZones == null)
            {
                return;
            }

            AutoZoneRect empty = new AutoZoneRect(0, 0, 0, 0);
            while (fillZones.Count < 3)
            {
                fillZones.Add(empty);
            }

            while (fillZones.Count > 3)
            {
                fillZones.RemoveAt(fillZones.Count - 1);
            }
        }

        /// <summary>
        /// Builds the multi-line text describing the chosen fill candidates. Candidates are
        /// numbered from 2 because the first zone is reported separately. When fewer than three
        /// were selected, a final line gives how many more are needed; for example, one selected
        /// reports 2.
        /// </summary>
        private static string CreateAutoZoneCenterFillSummary(
            List<AutoZoneFillCandidate> selectedCandidates,
            int candidateCount,
            int searchDepthPointCount,
            double searchDepthMax)
        {
            // With nothing selected, only the number of rear reference points and the search depth
            // limit are reported.
            if (selectedCandidates == null || selectedCandidates.Count == 0)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "2~4번: 1번 뒤쪽 빈구간 후보 없음\n후방 기준 포인트: {0}개\n검색 X상한: {1:0.#}",
                    searchDepthPointCount,
                    searchDepthMax);
            }

            List<string> lines = new List<string>();
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "2~4번 후보: {0}개 중 {1}개 선택\n후방 기준 포인트: {2}개\n검색 X상한: {3:0.#}",
                candidateCount,
                selectedCandidates.Count,
                searchDepthPointCount,
                searchDepthMax));

            for (int i = 0; i < selectedCandidates.Count; i++)
            {
                AutoZoneFillCandidate candidate = selectedCandidates[i];
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}번: X {1:0.#}~{2:0.#}, Lateral {3:0.#}~{4:0.#}",
                    i + 2,
                    candidate.DepthMin,
                    candidate.DepthMax,
                    candidate.LateralMin,
                    candidate.LateralMax));
            }

            if (selectedCandidates.Count < 3)
            {
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "미선택: 겹치지 않는 보강 후보 {0}개 부족",
                    3 - selectedCandidates.Count));
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Returns the widest space between adjacent sorted lateral values that is at least
        /// AutoZoneMinVerticalGap and whose upper edge reaches AutoZoneMinWideHalfY. The list is
        /// copied before sorting, so the caller's order is untouched. When two gaps have the same
        /// size, the first one found is kept because the comparison is strict.
        /// </summary>
        private static bool TryFindAutoZoneVerticalGap(
            List<double> yValues,
            out double gapLowY,
            out double gapHighY,
            out double gapSize)
        {
            gapLowY = 0;
            gapHighY = 0;
            gapSize = 0;

            if (yValues == null || yValues.Count < 2)
            {
                return false;
            }

            List<double> sortedY = new List<double>(yValues);
            sortedY.Sort();

            for (int i = 1; i < sortedY.Count; i++)
            {
                double low = sortedY[i - 1];
                double high = sortedY[i];
                double size = high - low;
                if (size < AutoZoneMinVerticalGap || high < AutoZoneMinWideHalfY)
                {
                    continue;
                }

                if (size > gapSize)
                {
                    gapLowY = low;
                    gapHighY = high;
                    gapSize = size;
                }
            }

            return gapSize >= AutoZoneMinVerticalGap;
        }

        /// <summary>
        /// Chooses a lateral gap of at least AutoZoneMinVerticalGap, preferring one that spans Y =
        /// 0. The first spanning gap is taken and is replaced only by a strictly larger spanning
        /// gap. Until one is found, non-spanning gaps compete by how close their nearer edge is to
        /// 0, and within 0.001 the larger one wins. Example with sorted values -300, -50, 80, 400
        /// and a minimum of 100: -300 to -50 is taken first with distance 50, then -50 to 80 spans
        /// 0 and replaces it, and 80 to 400 is ignored.
        /// </summary>
        private static bool TryFindAutoZoneCenteredVerticalGap(
            List<double> yValues,
            out double gapLowY,
            out double gapHighY,
            out double gapSize)
        {
            gapLowY = 0;
            gapHighY = 0;
            gapSize = 0;

            if (yValues == null || yValues.Count < 2)
            {
                return false;
            }

            List<double> sortedY = new List<double>(yValues);
            sortedY.Sort();

            double bestCenteredDistance = double.MaxValue;
            bool centeredGapFound = false;
            for (int i = 1; i < sortedY.Count; i++)
            {
                double low = sortedY[i - 1];
                double high = sortedY[i];
                double size = high - low;
                if (size < AutoZoneMinVerticalGap)
                {
                    continue;
                }

                // A gap spans the centre when its edges are on opposite sides of 0 or touch it.
                // The distance to the centre is then 0; otherwise it is the smaller absolute edge
                // value.
                bool containsCenter = low <= 0 && high >= 0;
                double distanceToCenter = containsCenter ? 0 : Math.Min(Math.Abs(low), Math.Abs(high));

                if (containsCenter && !centeredGapFound)
                {
                    centeredGapFound = true;
                    gapLowY = low;
                    gapHighY = high;
                    gapSize = size;
                    bestCenteredDistance = 0;
                    continue;
                }

                if (containsCenter && size > gapSize)
                {
                    gapLowY = low;
                    gapHighY = high;
                    gapSize = size;
                    continue;
                }

                // Once a spanning gap exists, no off-centre gap can displace it, and an off-centre
                // gap farther from 0 than the current best is also rejected.
                if (centeredGapFound || distanceToCenter > bestCenteredDistance)
                {
                    continue;
                }

                if (Math.Abs(distanceToCenter - bestCenteredDistance) <= 0.001 &&
                    size <= gapSize)
                {
                    continue;
                }

                gapLowY = low;
                gapHighY = high;
                gapSize = size;
                bestCenteredDistance = distanceToCenter;
            }

            return gapSize >= AutoZoneMinVerticalGap;
        }

        /// <summary>
        /// Returns the widest adjacent lateral gap whose lower value is strictly above minLowY and
        /// whose size reaches AutoZoneMinSecondaryVerticalGap. This allows a second gap to be
        /// searched beyond one already found.
        /// </summary>
        private static bool TryFindAutoZoneVerticalGapAfter(
            List<double> yValues,
            double minLowY,
            out double gapLowY,
            out double gapHighY,
            out double gapSize)
        {
            gapLowY = 0;
            gapHighY = 0;
            gapSize = 0;

            if (yValues == null || yValues.Count < 2)
            {
                return false;
            }

            List<double> sortedY = new List<double>(yValues);
            sortedY.Sort();

            for (int i = 1; i < sortedY.Count; i++)
            {
                double low = sortedY[i - 1];
                double high = sortedY[i];
                double size = high - low;
                if (low <= minLowY || size < AutoZoneMinSecondaryVerticalGap)
                {
                    continue;
                }

                if (size > gapSize)
                {
                    gapLowY = low;
                    gapHighY = high;
                    gapSize = size;
                }
            }

            return gapSize >= AutoZoneMinSecondaryVerticalGap;
        }

        /// <summary>
        /// Among points in the lateral band [minY, maxY] with depth in (AutoZoneMinDepth,
        /// maxDepth], returns the smallest lateral value. The method returns false when no point
        /// qualifies.
        /// </summary>
        private static bool TryFindAutoZoneFirstNearDepthY(
            List<AutoZonePoint> points,
            double minY,
            double maxY,
            double maxDepth,
            out double nearY)
        {
            nearY = 0;

            if (points == null || minY >= maxY)
            {
                return false;
            }

            double earliestLateral = double.MaxValue;
            foreach (AutoZonePoint point in points)
            {
                if (point.Lateral < minY ||
                    point.Lateral > maxY ||
                    point.Depth <= AutoZoneMinDepth ||
                    point.Depth > maxDepth)
                {
                    continue;
                }

                if (point.Lateral < earliestLateral)
                {
                    earliestLateral = point.Lateral;
                }
            }

            // The sentinel is left unchanged only when no point passed the filters.
            if (earliestLateral == double.MaxValue)
            {
                return false;
            }

            nearY = earliestLateral;
            return true;
        }

        /// <summary>
        /// Gives the deepest depth a zone starting at the sensor can reach in the lateral band
        /// before the shallowest obstacle, keeping a clearance of the larger of AutoZoneBandGap and
        /// the inset. With no obstacle in (AutoZoneMinDepth, AutoZoneBandMaxDepth), the full
        /// AutoZoneBandMaxDepth is clear. Example: an obstacle at 900 with a clearance of 100 gives
        /// 800, which is then clamped between AutoZoneMinDepth and AutoZoneBandMaxDepth.
        /// </summary>
        private static double GetAutoZoneLeadingClearDepthMax(
            List<AutoZonePoint> points,
            double minY,
            double maxY,
            double inset)
        {
            if (points == null || minY >= maxY)
            {
                return 0;
            }

            double firstObstacleDepth = double.MaxValue;
            foreach (AutoZonePoint point in points)
            {
                if (point.Lateral < minY ||
                    point.Lateral > maxY ||
                    point.Depth <= AutoZoneMinDepth ||
                    point.Depth >= AutoZoneBandMaxDepth)
                {
                    continue;
                }

                if (point.Depth < firstObstacleDepth)
                {
                    firstObstacleDepth = point.Depth;
                }
            }

            if (firstObstacleDepth == double.MaxValue)
            {
                return AutoZoneBandMaxDepth;
            }

            double end = firstObstacleDepth - Math.Max(AutoZoneBandGap, inset);
            return Clamp(end, AutoZoneMinDepth, AutoZoneBandMaxDepth);
        }

        /// <summary>
        /// Lists every empty depth interval in the lateral band, running from depth 0 through the
        /// sorted obstacle depths to AutoZoneBandMaxDepth. Each interval must pass
        /// AddAutoZoneDepthGapIfValid, and the result is ordered widest first. Unlike the other
        /// searches, any positive depth counts as an obstacle here, not only depths beyond
        /// AutoZoneMinDepth.
        /// </summary>
        private static List<AutoZoneDepthGap> GetAutoZoneDepthGaps(
            List<AutoZonePoint> points,
            double minY,
            double maxY,
            double inset)
        {
            List<AutoZoneDepthGap> gaps = new List<AutoZoneDepthGap>();
            if (points == null || minY >= maxY)
            {
                return gaps;
            }

            List<double> depthValues = new List<double>();
            foreach (AutoZonePoint point in points)
            {
                if (point.Lateral < minY ||
                    point.Lateral > maxY ||
                    point.Depth <= 0 ||
                    point.Depth >= AutoZoneBandMaxDepth)
                {
                    continue;
                }

                depthValues.Add(point.Depth);
            }

            double minGap = Math.Max(AutoZoneMinDepthGap, inset * 3);
            // With no obstacles in the band, the whole range from 0 to AutoZoneBandMaxDepth is
            // offered as one gap.
            if (depthValues.Count == 0)
            {
                AddAutoZoneDepthGapIfValid(gaps, 0, AutoZoneBandMaxDepth, minGap, inset);
                return gaps;
            }

            depthValues.Sort();
            // The interval from depth 0 to the nearest obstacle is added first.
            AddAutoZoneDepthGapIfValid(gaps, 0, depthValues[0], minGap, inset);
            for (int i = 1; i < depthValues.Count; i++)
            {
                AddAutoZoneDepthGapIfValid(gaps, depthValues[i - 1], depthValues[i], minGap, inset);
            }

            AddAutoZoneDepthGapIfValid(gaps, depthValues[depthValues.Count - 1], AutoZoneBandMaxDepth, minGap, inset);
            // Sorting by descending Width puts the widest gap first. List.Sort is not stable, so
            // gaps of equal width may come out in any order.
            gaps.Sort(delegate(AutoZoneDepthGap first, AutoZoneDepthGap second)
            {
                return second.Width.CompareTo(first.Width);
            });
            return gaps;
        }

        /// <summary>
        /// Adds the interval only when it meets both length rules. With inset 20, the width must
        /// exceed 2 × 20 + 10 = 50 and also reach minGap, which the callers set to at least 3 × 20
        /// = 60.
        /// </summary>
        private static void AddAutoZoneDepthGapIfValid(
            List<AutoZoneDepthGap> gaps,
            double startDepth,
            double endDepth,
            double minGap,
            double inset)
        {
            if (gaps == null)
            {
                return;
            }

            if (endDepth - startDepth < minGap)
            {
                return;
            }

            if (endDepth - startDepth <= inset * 2 + 10)
            {
                return;
            }

            gaps.Add(new AutoZoneDepthGap(startDepth, endDepth));
        }

        /// <summary>
        /// Prefers a leading gap and falls back to the widest non-leading gap only when no leading
        /// one qualifies.
        /// </summary>
        private static bool TrySelectAutoZoneLeadingOrInternalGap(List<AutoZoneDepthGap> gaps, out AutoZoneDepthGap selectedGap)
        {
            selectedGap = new AutoZoneDepthGap();
            if (TrySelectAutoZoneLeadingGap(gaps, out selectedGap))
            {
                return true;
            }

            return TrySelectAutoZoneInternalGap(gaps, out selectedGap);
        }

        /// <summary>
        /// Builds a band zone over [minY, maxY] from the widest leading gap in that band. The zone
        /// reaches depth 0 and ends one inset before the obstacle. The result is true only when
        /// CreateAutoBandZoneRect produced a valid rectangle.
        /// </summary>
        private bool TryCreateLeadingAutoBandZone(
            List<AutoZonePoint> points,
            double minY,
            double maxY,
            double inset,
            double lateralSign,
            out AutoZoneRect zone,
            out AutoZoneDepthGap gap)
        {
            zone = new AutoZoneRect(0, 0, 0, 0);
            gap = new AutoZoneDepthGap();

            if (minY >= maxY)
            {
                return false;
            }

            List<AutoZoneDepthGap> gaps = GetAutoZoneDepthGaps(points, minY, maxY, inset);
            if (!TrySelectAutoZoneLeadingGap(gaps, out gap))
            {
                return false;
            }

            double depthStart = GetInsetGapStart(gap, inset);
            double depthEnd = GetInsetGapEnd(gap, inset);
            zone = CreateAutoBandZoneRect(depthStart, minY, depthEnd, maxY, lateralSign);
            return zone.IsValid;
        }

        /// <summary>
        /// Slides a lateral window upward from minY in steps of AutoZoneLowerFillSearchStep and
        /// returns the first window that has a leading gap ending no deeper than nearDepthLimit and
        /// also an internal gap that yields a valid zone. The zone is built from the nearest
        /// internal gap. AutoZoneLowerFillSearchStep must be positive for the loop to end.
        /// </summary>
        private bool TryFindLowerFillInternalAutoBand(
            List<AutoZonePoint> points,
            double minY,
            double maxY,
            double inset,
            double nearDepthLimit,
            double lateralSign,
            out AutoZoneRect zone,
            out AutoZoneDepthGap internalGap,
            out AutoZoneDepthGap leadingGap,
            out double bandTopY,
            out double bandBottomY)
        {
            zone = new AutoZoneRect(0, 0, 0, 0);
            internalGap = new AutoZoneDepthGap();
            leadingGap = new AutoZoneDepthGap();
            bandTopY = 0;
            bandBottomY = 0;

            if (points == null || minY >= maxY)
            {
                return false;
            }

            // The window height is the band height held between the lower-fill minimum and
            // maximum. Example: a band from 0 to 1000 with limits 300 and 600 gives windows 600
            // high with tops from 0 up to 700, and the later windows are cut off at 1000.
            double innerHeight = Clamp(maxY - minY, AutoZoneLowerInnerMinHeight, AutoZoneLowerInnerMaxHeight);

            // The 0.001 tolerance keeps a top that should land exactly on the last position from
            // being skipped by rounding in the repeated additions.
            for (double lowerTop = minY; lowerTop <= Math.Max(minY, maxY - AutoZoneLowerInnerMinHeight) + 0.001; lowerTop += AutoZoneLowerFillSearchStep)
            {
                double lowerBottom = Math.Min(maxY, lowerTop + innerHeight);
                // A window cut off by maxY can fall below the minimum height. If the whole band is
                // shorter than that minimum, every window is skipped and the method returns false.
                if (lowerBottom - lowerTop < AutoZoneLowerInnerMinHeight)
                {
                    continue;
                }

                List<AutoZoneDepthGap> gaps = GetAutoZoneDepthGaps(points, lowerTop, lowerBottom, inset);
                AutoZoneDepthGap currentLeadingGap;
                AutoZoneDepthGap currentInternalGap;
                if (!TrySelectAutoZoneLeadingGap(gaps, out currentLeadingGap))
                {
                    continue;
                }

                // A window whose clear space from the sensor runs past nearDepthLimit is rejected,
                // even when an internal gap exists behind it.
                if (currentLeadingGap.EndDepth > nearDepthLimit)
                {
                    continue;
                }

                if (!TrySelectAutoZoneNearestInternalGap(gaps, out currentInternalGap))
                {
                    continue;
                }

                AutoZoneRect currentZone = CreateAutoBandZoneRect(
                    GetInsetGapStart(currentInternalGap, inset),
                    lowerTop,
                    GetInsetGapEnd(currentInternalGap, inset),
                    lowerBottom,
                    lateralSign);
                if (!currentZone.IsValid)
                {
                    continue;
                }

                zone = currentZone;
                internalGap = currentInternalGap;
                leadingGap = currentLeadingGap;
                bandTopY = lowerTop;
                bandBottomY = lowerBottom;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a band zone over [minY, maxY] from the non-leading gap that starts closest to the
        /// sensor. The zone is shrunk by the inset at both ends.
        /// </summary>
        private bool TryCreateNearestInternalAutoBandZone(
            List<AutoZonePoint> points,
            double minY,
            double maxY,
            double inset,
            double lateralSign,
            out AutoZoneRect zone,
            out AutoZoneDepthGap gap)
        {
            zone = new AutoZoneRect(0, 0, 0, 0);
            gap = new AutoZoneDepthGap();

            if (minY >= maxY)
            {
                return false;
            }

            List<AutoZoneDepthGap> gaps = GetAutoZoneDepthGaps(points, minY, maxY, inset);
            if (!TrySelectAutoZoneNearestInternalGap(gaps, out gap))
            {
                return false;
            }

            double depthStart = GetInsetGapStart(gap, inset);
            double depthEnd = GetInsetGapEnd(gap, inset);
            zone = CreateAutoBandZoneRect(depthStart, minY, depthEnd, maxY, lateralSign);
            return zone.IsValid;
        }

        /// <summary>
        /// Picks the widest gap marked as leading. Because only a strictly wider gap replaces the
        /// current pick, the first of several equal-width gaps in list order is kept. The result
        /// counts only if the chosen Width is positive.
        /// </summary>
        private static bool TrySelectAutoZoneLeadingGap(List<AutoZoneDepthGap> gaps, out AutoZoneDepthGap selectedGap)
        {
            selectedGap = new AutoZoneDepthGap();
            if (gaps == null)
            {
                return false;
            }

            foreach (AutoZoneDepthGap gap in gaps)
            {
                if (!gap.IsLeading || gap.Width <= selectedGap.Width)
                {
                    continue;
                }

                selectedGap = gap;
            }

            return selectedGap.Width > 0;
        }

        /// <summary>
        /// Picks the non-leading gap with the smallest StartDepth, meaning the first empty space
        /// behind an obstacle. If two gaps start at the same depth, the earlier one in the list is
        /// kept.
        /// </summary>
        private static bool TrySelectAutoZoneNearestInternalGap(List<AutoZoneDepthGap> gaps, out AutoZoneDepthGap selectedGap)
        {
            selectedGap = new AutoZoneDepthGap();
            if (gaps == null)
            {
                return false;
            }

            double earliestStart = double.MaxValue;
            foreach (AutoZoneDepthGap gap in gaps)
            {
                if (gap.IsLeading || gap.StartDepth >= earliestStart)
                {
                    continue;
                }

                earliestStart = gap.StartDepth;
                selectedGap = gap;
            }

            return selectedGap.Width > 0;
        }

        /// <summary>
        /// Picks the widest non-leading gap using the same strict comparison as the leading search.
        /// </summary>
        private static bool TrySelectAutoZoneInternalGap(List<AutoZoneDepthGap> gaps, out AutoZoneDepthGap selectedGap)
        {
            selectedGap = new AutoZoneDepthGap();
            if (gaps == null)
            {
                return false;
            }

            foreach (AutoZoneDepthGap gap in gaps)
            {
                if (gap.IsLeading || gap.Width <= selectedGap.Width)
                {
                    continue;
                }

                selectedGap = gap;
            }

            return selectedGap.Width > 0;
        }

        /// <summary>
        /// A leading gap starts at depth 0 and is not inset, so the zone reaches the sensor. Other
        /// gaps start one inset past the obstacle that bounds them; for example, a gap from 140 to
        /// 260 with inset 20 starts at 160.
        /// </summary>
        private static double GetInsetGapStart(AutoZoneDepthGap gap, double inset)
        {
            if (gap.IsLeading)
            {
                return 0;
            }

            return gap.StartDepth + inset;
        }

        /// <summary>
        /// The far end is pulled in by the inset and floored at 0. For the gap from 140 to 260 with
        /// inset 20 it ends at 240.
        /// </summary>
        private static double GetInsetGapEnd(AutoZoneDepthGap gap, double inset)
        {
            return Math.Max(0, gap.EndDepth - inset);
        }

        /// <summary>
        /// Groups points into runs by depth. After sorting a copy by depth, a new cluster begins
        /// wherever two neighbouring depths differ by more than gapThreshold. Example: depths 100,
        /// 120, 300 and 310 with a threshold of 50 give {100, 120} and {300, 310}. Every returned
        /// cluster has at least one point, and null or empty input gives an empty list.
        /// </summary>
        private static List<List<AutoZonePoint>> SplitAutoZoneDepthClusters(
            List<AutoZonePoint> points,
            double gapThreshold)
        {
            List<List<AutoZonePoint>> clusters = new List<List<AutoZonePoint>>();
            if (points == null || points.Count == 0)
            {
                return clusters;
            }

            List<AutoZonePoint> sortedPoints = new List<AutoZonePoint>(points);
            sortedPoints.Sort(delegate(AutoZonePoint first, AutoZonePoint second)
            {
                return first.Depth.CompareTo(second.Depth);
            });

            List<AutoZonePoint> currentCluster = new List<AutoZonePoint>();
            AutoZonePoint previous = sortedPoints[0];
            currentCluster.Add(previous);

            for (int i = 1; i < sortedPoints.Count; i++)
            {
                AutoZonePoint point = sortedPoints[i];
                if (point.Depth - previous.Depth > gapThreshold)
                {
                    clusters.Add(currentCluster);
                    currentCluster = new List<AutoZonePoint>();
                }

                currentCluster.Add(point);
                previous = point;
            }

            clusters.Add(currentCluster);
            return clusters;
        }

        private static double GetAutoZoneClusterMedianDepth(List<AutoZonePoint> cluster)
        {
            List<double> values = new List<double>();
            if (cluster != null)
            {
                foreach (AutoZonePoint point in cluster)
                {
                    values.Add(point.Depth);
                }
            }

            return GetMedian(values);
        }

        /// <summary>
        /// Leaves both bounds at 0 for a null or empty cluster. Otherwise it scans once for the
        /// smallest and largest depth.
        /// </summary>
        private static void GetAutoZoneClusterDepthRange(List<AutoZonePoint> cluster, out double minDepth, out double maxDepth)
        {
            minDepth = 0;
            maxDepth = 0;
            if (cluster == null || cluster.Count == 0)
            {
                return;
            }

            minDepth = double.MaxValue;
            maxDepth = double.MinValue;
            foreach (AutoZonePoint point in cluster)
            {
                if (point.Depth < minDepth)
                {
                    minDepth = point.Depth;
                }

                if (point.Depth > maxDepth)
                {
                    maxDepth = point.Depth;
                }
            }
        }

        /// <summary>
        /// Builds the default zone set from the stored background scan. Any buffer read failure or
        /// unsupported install position aborts with an error message. The returned list always has
        /// four entries: a far narrow zone, a near wide zone, and two empty rectangles.
        /// </summary>
        private bool TryCalculateAutoZones(double degree, out List<AutoZoneRect> zones, out string summary, out string errorMessage)
        {
            zones = new List<AutoZoneRect>();
            summary = null;
            errorMessage = null;

            int beamCount = MainModel.beam_value;
            if (beamCount < 2)
            {
                errorMessage = "자동 영역 데이터 판정 불가\n센서 포인트 수: " + beamCount.ToString(CultureInfo.InvariantCulture);
                return false;
            }

            // Beams are spread evenly over Total_Angle. The centre index rounds down for an even
            // count; for example, 811 beams give 405.
            double angleStep = MainModel.Total_Angle / (beamCount - 1);
            double angleOffset = InstallPositionHelper.GetAngleOffset(Install_Postion);
            int centerIndex = (beamCount - 1) / 2;
            // The centre window half-width grows with the beam count through
            // AutoCalibrateFlatWindowRatio and is held between the configured minimum and maximum.
            int halfWindow = ClampInt((int)Math.Round(beamCount * AutoCalibrateFlatWindowRatio), AutoCalibrateFlatMinHalfWindow, AutoCalibrateFlatMaxHalfWindow);

            List<double> frontDepths = new List<double>();
            List<double> frontLateralCandidates = new List<double>();
            List<double> centerDepths = new List<double>();
            List<double> centerLaterals = new List<double>();

            int validBackgroundCount = 0;
            int xOver100Count = 0;
            for (int i = 0; i < beamCount; i++)
            {
                int distance;
                string bufferError;
                if (!TryReadAutoZoneBackgroundDistance(i, out distance, out bufferError))
                {
                    errorMessage = "자동 영역 데이터 판정 불가\n영역 기준: 저장 배경\n" + bufferError;
                    return false;
                }

                // Zero readings and readings at or beyond AutoZoneInvalidDistance are skipped
                // rather than treated as errors. Only the remaining readings count as valid
                // background.
                if (distance <= 0 || distance >= AutoZoneInvalidDistance)
                {
                    continue;
                }

                validBackgroundCount++;

                // The beam angle decreases with the index, starting from Total_Angle plus the
                // requested rotation and the install-position offset. The cosine and sine of that
                // angle then split the distance into depth and lateral parts.
                double angle = (MainModel.Total_Angle + degree + angleOffset - (angleStep * i)) * Math.PI / 180.0;
                double rawDepth = Math.Cos(angle) * distance;
                double rawLateral = Math.Sin(angle) * distance;

                double xValue;
                double yValue;
                if (!TryProjectAutoZonePoint(rawDepth, rawLateral, out xValue, out yValue))
                {
                    errorMessage = "자동 영역 데이터 판정 불가\n설치위치: " + Install_Postion + "\n지원하지 않는 설치 위치입니다.";
                    return false;
                }

                if (xValue <= AutoZoneMinDepth)
                {
                    continue;
                }

                xOver100Count++;
                // A point can be counted in both the centre set and the front set.
                if (Math.Abs(i - centerIndex) <= halfWindow)
                {
                    centerDepths.Add(xValue);
                    centerLaterals.Add(yValue);
                }

                // The front set is chosen by the actual direction of the projected point, measured
                // from the depth axis, not by beam index.
                if (Math.Abs(Math.Atan2(yValue, xValue) * 180.0 / Math.PI) <= AutoZoneFrontHalfAngleDegree)
                {
                    frontDepths.Add(xValue);
                    frontLateralCandidates.Add(yValue);
                }
            }

            List<double> baseDepths = frontDepths;
            List<double> baseLaterals = frontLateralCandidates;
            string baseCriterion = "정면각 ±" + AutoZoneFrontHalfAngleDegree.ToString("0.#", CultureInfo.InvariantCulture) + "도";
            // The front set is preferred. The centre set is used only when the front set has fewer
            // than AutoZoneMinFrontPoints points, and an error follows if the centre set is also
            // short.
            if (frontDepths.Count < AutoZoneMinFrontPoints)
            {
                baseDepths = centerDepths;
                baseLaterals = centerLaterals;
                baseCriterion = "중앙 fallback";
            }

            if (baseDepths.Count < AutoZoneMinFrontPoints)
            {
                errorMessage = string.Format(CultureInfo.InvariantCulture,
                    "자동 영역 기준 포인트가 부족합니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n전체빔: {1}개\n유효거리(0<거리<{2:0}): {3}개\nX>{4:0} 통과: {5}개\n정면각 ±{6:0.#}도 포인트: {7}개\n중앙 fallback 포인트: {8}개\n선택 기준: {9}\n필요 포인트: {10}개",
                    degree, beamCount, AutoZoneInvalidDistance, validBackgroundCount, AutoZoneMinDepth, xOver100Count, AutoZoneFrontHalfAngleDegree, frontDepths.Count, centerDepths.Count, baseCriterion, AutoZoneMinFrontPoints);
                return false;
            }

            double centerDepth = GetMedian(new List<double>(baseDepths));
            double lateralMedian = GetMedian(new List<double>(baseLaterals));
            if (centerDepth < AutoZoneMinFrontDepth)
            {
                errorMessage = string.Format(CultureInfo.InvariantCulture,
                    "정면 기준면 거리가 너무 짧습니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n선택 기준: {1}\n선택 포인트: {2}개\n정면각 포인트: {3}개\n중앙 fallback 포인트: {4}개\n기준거리 median X: {5:0.#}\n최소 기준거리: {6:0.#}\ncenterY median: {7:0.#}\n유효거리: {8}/{9}개\nX>{10:0} 통과: {11}개",
                    degree, baseCriterion, baseDepths.Count, frontDepths.Count, centerDepths.Count, centerDepth, AutoZoneMinFrontDepth, lateralMedian, validBackgroundCount, beamCount, AutoZoneMinDepth, xOver100Count);
                return false;
            }

            // The bands are laid out backward from the reference surface. The far band ends
            // AutoZoneFrontMargin in front of it, and the near band ends AutoZoneBandGap before
            // the far band. Example: a median of 3000 with a margin of 200, a far width of 500, a
            // gap of 100 and a near width of 800 gives a far band of 2300–2800 and a near band of
            // 1400–2200.
            double farMax = centerDepth - AutoZoneFrontMargin;
            double farMin = farMax - AutoZoneFarBandWidth;
            double nearMax = farMin - AutoZoneBandGap;
            double nearMin = nearMax - AutoZoneNearBandWidth;
            // Only the near band's start is raised to AutoZoneMinDepth. If that collapses either
            // band, the next check reports an error.
            if (nearMin < AutoZoneMinDepth)
            {
                nearMin = AutoZoneMinDepth;
            }

            if (nearMax <= nearMin || farMax <= farMin)
            {
                errorMessage = string.Format(CultureInfo.InvariantCulture,
                    "자동 영역 깊이를 계산할 수 없습니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n선택 기준: {1}\n기준거리 median X: {2:0.#}\ncenterY median: {3:0.#}\nnearLeft: {4:0.#}\nnearRight: {5:0.#}\nfarLeft: {6:0.#}\nfarRight: {7:0.#}",
                    degree, baseCriterion, centerDepth, lateralMedian, nearMin, nearMax, farMin, farMax);
                return false;
            }

            // The wide half-width is the lateral reach of the scan's half angle at the near band's
            // far edge, held between AutoZoneMinWideHalfY and AutoZoneMaxHalfY.
            double systemMaxHalfY = Clamp(Math.Tan(MainModel.Total_Angle * 0.5 * Math.PI / 180.0) * nearMax, AutoZoneMinWideHalfY, AutoZoneMaxHalfY);
            // The narrow half-width is a fraction of the wide one. Its ceiling is 100 less than
            // the wide one, unless that would drop below AutoZoneMinNarrowHalfY.
            double narrowMaxHalfY = Math.Max(AutoZoneMinNarrowHalfY, systemMaxHalfY - 100);
            double narrowHalfY = Clamp(systemMaxHalfY * AutoZoneNarrowHalfRatio, AutoZoneMinNarrowHalfY, narrowMaxHalfY);
            // Both zones are centred on the median lateral value, so a reference surface off to
            // one side moves them sideways.
            AutoZoneRect firstZone = CreateAutoZoneRect(farMin, lateralMedian - narrowHalfY, farMax, lateralMedian + narrowHalfY);
            AutoZoneRect secondZone = CreateAutoZoneRect(nearMin, lateralMedian - systemMaxHalfY, nearMax, lateralMedian + systemMaxHalfY);

            if (!firstZone.IsValid || !secondZone.IsValid)
            {
                errorMessage = string.Format(CultureInfo.InvariantCulture,
                    "자동 영역 크기가 너무 작습니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n선택 기준: {1}\n기준거리 median X: {2:0.#}\ncenterY median: {3:0.#}\n1번: X1={4}, Y1={5}, X2={6}, Y2={7}\n2번: X1={8}, Y1={9}, X2={10}, Y2={11}",
                    degree, baseCriterion, centerDepth, lateralMedian, firstZone.Left, firstZone.Top, firstZone.Right, firstZone.Bottom, secondZone.Left, secondZone.Top, secondZone.Right, secondZone.Bottom);
                return false;
            }

            zones.Add(firstZone);
            zones.Add(secondZone);
            // Slots three and four are filled with zero rectangles, so the list holds four
            // entries.
            zones.Add(new AutoZoneRect(0, 0, 0, 0));
            zones.Add(new AutoZoneRect(0, 0, 0, 0));
            summary = string.Format(CultureInfo.InvariantCulture,
                "영역 기준: 저장 배경\n데이터 기준: {0}\n선택 포인트: {1}개 (정면각 {2}개 / 중앙 {3}개)\n유효거리: {4}/{5}개\nX>{6:0} 통과: {7}개\n기준거리 median X: {8:0.#}\ncenterY median: {9:0.#}\n1번: X1={10}, Y1={11}, X2={12}, Y2={13}\n2번: X1={14}, Y1={15}, X2={16}, Y2={17}",
                baseCriterion, baseDepths.Count, frontDepths.Count, centerDepths.Count, validBackgroundCount, beamCount, AutoZoneMinDepth, xOver100Count, centerDepth, lateralMedian, firstZone.Left, firstZone.Top, firstZone.Right, firstZone.Bottom, secondZone.Left, secondZone.Top, secondZone.Right, secondZone.Bottom);
            return true;
        }

        private bool TryReadAutoZoneBackgroundDistance(int index, out int distance, out string errorMessage)
        {
            distance = 0;
            errorMessage = null;
            return TryReadAutoZoneDistance(BackGround_Buffer, index, "배경", out distance, out errorMessage);
        }

        /// <summary>
        /// Same read as the background version, but on the live buffer and without passing back the
        /// error text.
        /// </summary>
        private bool TryReadAutoZoneLiveDistance(int index, out int distance)
        {
            distance = 0;
            string errorMessage;
            return TryReadAutoZoneDistance(Live_Buffer, index, "라이브", out distance, out errorMessage);
        }

        /// <summary>
        /// Reads beam index as a little-endian 16-bit value after a 4-byte header, so the result is
        /// between 0 and 65535. Example: index 3 uses bytes 10 and 11 and needs a buffer of at
        /// least 12 bytes, which is the figure the error message reports.
        /// </summary>
        private static bool TryReadAutoZoneDistance(byte[] buffer, int index, string label, out int distance, out string errorMessage)
        {
            distance = 0;
            errorMessage = null;

            if (buffer == null)
            {
                errorMessage = label + " 버퍼가 없습니다.";
                return false;
            }

            int offset = 4 + index * 2;
            if (offset + 1 >= buffer.Length)
            {
                errorMessage = string.Format(CultureInfo.InvariantCulture,
                    "{0} 버퍼 길이가 부족합니다. index={1}, 필요={2}, 실제={3}",
                    label, index, offset + 2, buffer.Length);
                return false;
            }

            distance = buffer[offset] | (buffer[offset + 1] << 8);
            return true;
        }

        /// <summary>
        /// Projects one reading with the same angle rule as TryCalculateAutoZones. It keeps the
        /// point only when its depth is in (AutoZoneMinDepth, AutoZoneBandMaxDepth] and its
        /// absolute lateral value is at most AutoZoneMaxHalfY. A false result is either a rejected
        /// point or an unsupported install position, and unsupportedInstallPosition tells the two
        /// apart.
        /// </summary>
        private bool TryAddAutoZoneObstaclePoint(
            int index,
            int distance,
            double degree,
            double angleStep,
            double angleOffset,
            List<AutoZonePoint> obstaclePoints,
            List<double> lateralCandidates,
            bool addLateralCandidate,
            out bool unsupportedInstallPosition)
        {
            unsupportedInstallPosition = false;

            double angle = (MainModel.Total_Angle + degree + angleOffset - (angleStep * index)) * Math.PI / 180.0;
            double rawDepth = Math.Cos(angle) * distance;
            double rawLateral = Math.Sin(angle) * distance;

            double xValue;
            double yValue;
            if (!TryProjectAutoZonePoint(rawDepth, rawLateral, out xValue, out yValue))
            {
                unsupportedInstallPosition = true;
                return false;
            }

            if (xValue <= AutoZoneMinDepth || xValue > AutoZoneBandMaxDepth)
            {
                return false;
            }

            double lateralAbs = Math.Abs(yValue);
            if (lateralAbs > AutoZoneMaxHalfY)
            {
                return false;
            }

            obstaclePoints.Add(new AutoZonePoint(index, xValue, yValue));
            // Only kept points far enough to the side, with an absolute lateral value of at least
            // AutoZoneMinWideHalfY, become lateral candidates, and only when the caller asks for
            // them. The lateral list is not touched otherwise.
            if (addLateralCandidate && lateralAbs >= AutoZoneMinWideHalfY)
            {
                lateralCandidates.Add(yValue);
            }

            return true;
        }
    }
}
