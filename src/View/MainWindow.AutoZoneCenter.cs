/*
 * Builds rectangular auto zones in a central area from obstacle points given as Depth and Lateral,
 * by one of two strategies. The empty-rectangle strategy filters the points and derives a search
 * window from quantiles, clearance and trimmed means. It slides lateral bands across that window
 * and cuts each band's depth range at nearby obstacles into free segments. It then ranks those
 * segments and keeps up to AutoZoneMaximumCount that do not overlap too much. The band strategy
 * places zone 1 in the first depth gap of an inset lateral range, then adds up to three fill zones
 * behind it. Both strategies convert candidates with CreateAutoZoneRect, keep only valid
 * rectangles, and return false with a formatted message when a stage runs out of room or points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace GUI.View
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Packs up to AutoZoneMaximumCount empty rectangles into the obstacle-free space ahead of
        /// the center line. On success, zones and summary are filled and true is returned. Every
        /// failing stage returns false with errorMessage describing the search window reached so
        /// far, and zones is left empty. validDistanceCount and projectedPointCount are only passed
        /// through to the summary text.
        /// </summary>
        private bool TryCalculateAutoCenterEmptyRectZones(
            double degree,
            int beamCount,
            int validDistanceCount,
            int projectedPointCount,
            List<AutoZonePoint> obstaclePoints,
            out List<AutoZoneRect> zones,
            out string summary,
            out string errorMessage)
        {
            // The out values are set first so that each early return leaves defined results.
            zones = new List<AutoZoneRect>();
            summary = null;
            errorMessage = null;

            // The 8-point floor is checked twice: here on the raw input, and again after
            // filtering, because filtering can drop most of the points.
            if (obstaclePoints == null || obstaclePoints.Count < 8)
            {
                errorMessage =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "중앙형 자동 영역 기준 포인트가 부족합니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n투영 포인트: {1}개\n필요 포인트: {2}개",
                        degree,
                        obstaclePoints == null ? 0 : obstaclePoints.Count,
                        8);
                return false;
            }

            // The three lists grow together, so usablePoints[i] always matches lateralValues[i]
            // and depthValues[i].
            List<AutoZonePoint> usablePoints = new List<AutoZonePoint>();
            List<double> lateralValues = new List<double>();
            List<double> depthValues = new List<double>();
            foreach (AutoZonePoint point in obstaclePoints)
            {
                // Both depth bounds are exclusive, so a point lying exactly on AutoZoneMinDepth or
                // AutoZoneBandMaxDepth is ignored.
                if (point.Depth <= AutoZoneMinDepth || point.Depth >= AutoZoneBandMaxDepth)
                {
                    continue;
                }

                if (Math.Abs(point.Lateral) >= AutoZoneMaxHalfY)
                {
                    continue;
                }

                usablePoints.Add(point);
                lateralValues.Add(point.Lateral);
                depthValues.Add(point.Depth);
            }

            // Fewer than 8 points are left once depth and lateral filtering has run, which is too
            // few for stable quantiles.
            if (usablePoints.Count < 8)
            {
                errorMessage =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "중앙형 자동 영역에 쓸 수 있는 포인트가 부족합니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n사용 가능 포인트: {1}개\n필요 포인트: {2}개",
                        degree,
                        usablePoints.Count,
                        8);
                return false;
            }

            double clearance = AutoZoneEmptyRectObstacleClearance;
            // Quantiles are used instead of the raw min and max, so a few stray points at the far
            // edges cannot widen the window.
            double observedMinLateral = GetQuantile(lateralValues, AutoZoneEmptyRectObservedLowQuantile);
            double observedMaxLateral = GetQuantile(lateralValues, AutoZoneEmptyRectObservedHighQuantile);
            // The observed extent is pulled inward by clearance and capped at ±AutoZoneMaxHalfY.
            // Example: with quantiles -1500 and 1800 and a clearance of 100, the window is
            // -1400..1700, unless the cap is smaller.
            double lateralMin = Math.Max(-AutoZoneMaxHalfY, observedMinLateral + clearance);
            double lateralMax = Math.Min(AutoZoneMaxHalfY, observedMaxLateral - clearance);
            // The window is forced to contain lateral 0. If every point lies to the right and
            // lateralMin would come out as 300, it is reset to 0 so the search still covers the
            // center.
            if (lateralMin > 0.0)
            {
                lateralMin = 0.0;
            }

            if (lateralMax < 0.0)
            {
                lateralMax = 0.0;
            }

            double lateralMeanLimit;
            int lateralMeanLimitCount;
            double upperLateralMeanLimit;
            int upperLateralMeanLimitCount;
            // The false call averages the negative side and yields the lower limit; the true call
            // below averages the positive side and yields the upper limit.
            bool hasLateralMeanLimit = TryCalculateAutoZoneLateralMeanLimit(
                usablePoints,
                false,
                out lateralMeanLimit,
                out lateralMeanLimitCount);
            bool hasUpperLateralMeanLimit = TryCalculateAutoZoneLateralMeanLimit(
                usablePoints,
                true,
                out upperLateralMeanLimit,
                out upperLateralMeanLimitCount);
            // A side limit is applied only when it tightens the window and still leaves at least
            // AutoZoneMinimumLateralSpan to the opposite edge. Otherwise the quantile edge is
            // kept.
            if (hasLateralMeanLimit && lateralMeanLimit > lateralMin && lateralMeanLimit < lateralMax - AutoZoneMinimumLateralSpan)
            {
                lateralMin = lateralMeanLimit;
            }
            if (hasUpperLateralMeanLimit && upperLateralMeanLimit < lateralMax && upperLateralMeanLimit > lateralMin + AutoZoneMinimumLateralSpan)
            {
                lateralMax = upperLateralMeanLimit;
            }
            // The summary is built once and reused by both later error messages and by the success
            // summary.
            string lateralMeanLimitSummary = CreateAutoZoneLateralMeanLimitSummary(
                hasLateralMeanLimit,
                lateralMeanLimit,
                lateralMeanLimitCount,
                hasUpperLateralMeanLimit,
                upperLateralMeanLimit,
                upperLateralMeanLimitCount);

            // The depth search always starts at AutoZoneMinDepth. Only the far end is derived from
            // the data.
            double depthMin = AutoZoneMinDepth;
            double depthMeanLimit = GetTrimmedMean(
                depthValues,
                AutoZoneEmptyRectMeanLimitTrimLowQuantile,
                AutoZoneEmptyRectMeanLimitTrimHighQuantile);
            // depthMax is the smallest of three values: the band limit, the high depth quantile
            // minus clearance, and the trimmed mean depth. Example: with a limit of 6000, a
            // quantile of 4200, a clearance of 100 and a mean of 3500, depthMax is 3500.
            double depthMax = Math.Min(Math.Min(AutoZoneBandMaxDepth, GetQuantile(depthValues, AutoZoneEmptyRectObservedHighQuantile) - clearance), depthMeanLimit);
            // The window must still reach both minimum spans after all the narrowing, or there is
            // no room to place a rectangle at all.
            if (lateralMax - lateralMin < AutoZoneMinimumLateralSpan || depthMax - depthMin < AutoZoneMinimumDepthSpan)
            {
                errorMessage =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "중앙형 자동 영역 검색 범위가 부족합니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\nLateral범위: {1:0.#}~{2:0.#} (폭 {3:0.#})\nX범위: {4:0.#}~{5:0.#} (길이 {6:0.#})\nX평균 제한: {7:0.#}\n여유거리: {8:0.#}\nY평균 제한: {9}",
                        degree,
                        lateralMin,
                        lateralMax,
                        lateralMax - lateralMin,
                        depthMin,
                        depthMax,
                        depthMax - depthMin,
                        depthMeanLimit,
                        clearance,
                        lateralMeanLimitSummary);
                return false;
            }

            // Candidates are deduplicated across all bands, so each rounded rectangle appears at
            // most once.
            List<AutoZoneFillCandidate> candidates = BuildAutoZoneEmptyRectCandidates(
                usablePoints,
                depthMin,
                depthMax,
                lateralMin,
                lateralMax,
                clearance);
            if (candidates.Count == 0)
            {
                errorMessage =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "중앙형 자동 영역 빈 사각형 후보가 없습니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n사용 포인트: {1}개\nLateral범위: {2:0.#}~{3:0.#}\nX범위: {4:0.#}~{5:0.#}\nX평균 제한: {6:0.#}\n여유거리: {7:0.#}\nY평균 제한: {8}",
                        degree,
                        usablePoints.Count,
                        lateralMin,
                        lateralMax,
                        depthMin,
                        depthMax,
                        depthMeanLimit,
                        clearance,
                        lateralMeanLimitSummary);
                return false;
            }

            // The primary order picks a single anchor: the widest candidate, with area, height and
            // then nearer DepthMin used to break near-ties.
            candidates.Sort(delegate (AutoZoneFillCandidate first, AutoZoneFillCandidate second)
            {
                return CompareAutoZoneEmptyRectPrimary(first, second);
            });

            List<AutoZoneFillCandidate> selectedCandidates = new List<AutoZoneFillCandidate>(AutoZoneMaximumCount);
            // The anchor is taken before the resort, so it is always the first zone regardless of
            // where the fill order places it.
            selectedCandidates.Add(candidates[0]);
            // The remaining slots are filled in fill order, which is largest area first, and the
            // greedy loop below depends on that order.
            candidates.Sort(delegate (AutoZoneFillCandidate first, AutoZoneFillCandidate second)
            {
                return CompareAutoZoneEmptyRectFill(first, second);
            });
            foreach (AutoZoneFillCandidate candidate in candidates)
            {
                if (selectedCandidates.Count >= AutoZoneMaximumCount)
                {
                    break;
                }

                // Each candidate is tested only against the zones already chosen. A candidate that
                // overlaps the chosen set beyond AutoZoneCenterFillMaxOverlapRatio is skipped, not
                // trimmed.
                if (!HasExcessiveAutoZoneOverlap(candidate, selectedCandidates, AutoZoneCenterFillMaxOverlapRatio))
                {
                    selectedCandidates.Add(candidate);
                }
            }

            // validCandidates and zones are appended together, so index i in one always describes
            // index i in the other, which the summary relies on.
            List<AutoZoneFillCandidate> validCandidates = new List<AutoZoneFillCandidate>();
            foreach (AutoZoneFillCandidate candidate in selectedCandidates)
            {
                AutoZoneRect zone = CreateAutoZoneRect(
                    candidate.DepthMin,
                    candidate.LateralMin,
                    candidate.DepthMax,
                    candidate.LateralMax);
                // A candidate can pass the span checks in depth and lateral units and still give
                // an invalid rectangle once converted; such candidates are dropped here.
                if (zone.IsValid)
                {
                    validCandidates.Add(candidate);
                    zones.Add(zone);
                }
            }

            if (zones.Count == 0)
            {
                errorMessage =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "중앙형 자동 영역 후보가 좌표 변환 후 유효하지 않습니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n선택 후보: {1}개\n검색 Lateral: {2:0.#}~{3:0.#}\nX범위: {4:0.#}~{5:0.#}",
                        degree,
                        selectedCandidates.Count,
                        lateralMin,
                        lateralMax,
                        depthMin,
                        depthMax);
                return false;
            }

            // candidates.Count is still the full candidate total after the resort, so the summary
            // reports how many were found against how many were kept.
            summary = CreateAutoZoneEmptyRectSummary(
                validCandidates,
                candidates.Count,
                usablePoints.Count,
                validDistanceCount,
                projectedPointCount,
                degree,
                lateralMin,
                lateralMax,
                depthMin,
                depthMax,
                depthMeanLimit,
                clearance,
                lateralMeanLimitSummary,
                zones);
            return true;
        }

        /// <summary>
        /// Trimmed mean of the lateral values on one side of center. Returns false when fewer than
        /// 8 points lie on that side; pointCount is still set so the summary can show it.
        /// </summary>
        private static bool TryCalculateAutoZoneLateralMeanLimit(
            List<AutoZonePoint> points,
            bool positiveSide,
            out double meanLimit,
            out int pointCount)
        {
            meanLimit = 0.0;
            pointCount = 0;

            if (points == null)
            {
                return false;
            }

            List<double> values = new List<double>();
            foreach (AutoZonePoint point in points)
            {
                // Points within AutoZoneEmptyRectMeanLimitMinAbs of center are excluded from both
                // sides, so near-center points do not pull either limit toward zero.
                if (positiveSide && point.Lateral < AutoZoneEmptyRectMeanLimitMinAbs)
                {
                    continue;
                }
                if (!positiveSide && point.Lateral > -AutoZoneEmptyRectMeanLimitMinAbs)
                {
                    continue;
                }

                values.Add(point.Lateral);
            }

            pointCount = values.Count;
            if (values.Count < 8)
            {
                return false;
            }

            meanLimit = GetTrimmedMean(
                values,
                AutoZoneEmptyRectMeanLimitTrimLowQuantile,
                AutoZoneEmptyRectMeanLimitTrimHighQuantile);
            return true;
        }

        /// <summary>
        /// Averages the values lying between two quantiles, bounds included. An empty or null list
        /// gives 0.0.
        /// </summary>
        private static double GetTrimmedMean(
            List<double> values,
            double lowQuantile,
            double highQuantile)
        {
            if (values == null || values.Count == 0)
            {
                return 0.0;
            }

            // Because the bounds come from the same list, duplicates equal to a bound are kept.
            // Example: for 1, 2, 2, 2, 100 with bounds 2 and 2, the mean is 2.
            double lowValue = GetQuantile(values, lowQuantile);
            double highValue = GetQuantile(values, highQuantile);
            double sum = 0.0;
            int count = 0;
            foreach (double value in values)
            {
                if (value < lowValue || value > highValue)
                {
                    continue;
                }

                sum += value;
                count++;
            }

            // If no value falls between the two bounds, the median is returned instead of dividing
            // by zero.
            if (count == 0)
            {
                // A new list with the same values is passed, so whatever GetMedian does to its
                // argument leaves the caller's list unchanged.
                return GetMedian(new List<double>(values));
            }

            return sum / count;
        }

        /// <summary>
        /// Formats whichever side limits were found, each with its point count, joined by a comma.
        /// When neither side has a limit, a fixed "none" word is returned.
        /// </summary>
        private static string CreateAutoZoneLateralMeanLimitSummary(
            bool hasLowerMeanLimit,
            double lowerMeanLimit,
            int lowerMeanLimitCount,
            bool hasUpperMeanLimit,
            double upperMeanLimit,
            int upperMeanLimitCount)
        {
            List<string> parts = new List<string>();
            if (hasLowerMeanLimit)
            {
                parts.Add(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "하한 {0:0.#}({1}개)",
                        lowerMeanLimit,
                        lowerMeanLimitCount));
            }
            if (hasUpperMeanLimit)
            {
                parts.Add(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "상한 {0:0.#}({1}개)",
                        upperMeanLimit,
                        upperMeanLimitCount));
            }

            if (parts.Count == 0)
            {
                return "없음";
            }

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Candidate rectangles come from two steps: a set of lateral bands is made first, then
        /// each band is cut along depth at nearby obstacles.
        /// </summary>
        private static List<AutoZoneFillCandidate> BuildAutoZoneEmptyRectCandidates(
            List<AutoZonePoint> points,
            double depthMin,
            double depthMax,
            double lateralMin,
            double lateralMax,
            double clearance)
        {
            List<AutoZoneFillCandidate> candidates = new List<AutoZoneFillCandidate>();
            List<AutoZoneLateralBand> bands = BuildAutoZoneLateralBands(lateralMin, lateralMax);
            // A single key set is shared by every band, so the same rectangle produced from two
            // bands is added only once.
            HashSet<string> candidateKeys = new HashSet<string>();

            foreach (AutoZoneLateralBand band in bands)
            {
                AddAutoZoneEmptyRectCandidatesForBand(
                    candidates,
                    candidateKeys,
                    points,
                    depthMin,
                    depthMax,
                    band,
                    clearance);
            }

            return candidates;
        }

        /// <summary>
        /// Lists distinct lateral bands inside [lateralMin, lateralMax] at several widths and
        /// positions. The list is empty when the window is narrower than
        /// AutoZoneMinimumLateralSpan.
        /// </summary>
        private static List<AutoZoneLateralBand> BuildAutoZoneLateralBands(
            double lateralMin,
            double lateralMax)
        {
            List<AutoZoneLateralBand> bands = new List<AutoZoneLateralBand>();
            HashSet<string> keys = new HashSet<string>();
            double domainWidth = lateralMax - lateralMin;
            if (domainWidth < AutoZoneMinimumLateralSpan)
            {
                return bands;
            }

            // The widths are four fractions of the window plus five fixed sizes. Each is capped at
            // the window width below, so on a narrow window several hints collapse to the same
            // width and rely on key deduplication.
            List<double> widthHints = new List<double>();
            widthHints.Add(domainWidth);
            widthHints.Add(domainWidth * 0.85);
            widthHints.Add(domainWidth * 0.70);
            widthHints.Add(domainWidth * 0.55);
            widthHints.Add(1500.0);
            widthHints.Add(1200.0);
            widthHints.Add(900.0);
            widthHints.Add(650.0);
            widthHints.Add(450.0);

            foreach (double widthHint in widthHints)
            {
                // Example: with a window of -1000..800 (1800 wide), the 1500 hint stays 1500,
                // while the full-width hint of 1800 allows only the start -1000.
                double width = Math.Min(domainWidth, widthHint);
                if (width < AutoZoneMinimumLateralSpan)
                {
                    continue;
                }

                double upperStart = lateralMax - width;
                // Each width is tried left-aligned, right-aligned and centered on lateral 0.
                // Example: a width of 900 in -1000..800 gives -1000..-100, -100..800 and
                // -450..450.
                AddAutoZoneLateralBand(bands, keys, lateralMin, lateralMax, lateralMin, width);
                AddAutoZoneLateralBand(bands, keys, lateralMin, lateralMax, upperStart, width);
                AddAutoZoneLateralBand(bands, keys, lateralMin, lateralMax, -width / 2.0, width);

                double lastRequestedStart = double.NaN;
                // The sweep moves by AutoZoneEmptyRectLateralStep from the left edge. The 0.001
                // tolerance lets a start that lands on upperStart with rounding error still count.
                for (double requestedStart = lateralMin; requestedStart <= upperStart + 0.001; requestedStart += AutoZoneEmptyRectLateralStep)
                {
                    AddAutoZoneLateralBand(bands, keys, lateralMin, lateralMax, requestedStart, width);
                    lastRequestedStart = requestedStart;
                }
                // If the sweep stopped more than 1.0 short of the right edge, the right-aligned
                // band is offered again. It usually matches an existing key and is discarded.
                if (double.IsNaN(lastRequestedStart) || upperStart - lastRequestedStart > 1.0)
                {
                    AddAutoZoneLateralBand(bands, keys, lateralMin, lateralMax, upperStart, width);
                }
            }

            return bands;
        }

        /// <summary>
        /// Fits a band of the given width into the domain and adds it unless a band with the same
        /// rounded start and end already exists.
        /// </summary>
        private static void AddAutoZoneLateralBand(
            List<AutoZoneLateralBand> bands,
            HashSet<string> keys,
            double domainMin,
            double domainMax,
            double requestedStart,
            double width)
        {
            if (bands == null || keys == null || width < AutoZoneMinimumLateralSpan || domainMax <= domainMin)
            {
                return;
            }

            // A band wider than the domain has no legal start and is dropped.
            double maxStart = domainMax - width;
            if (maxStart < domainMin)
            {
                return;
            }

            // The requested start is clamped into [domainMin, maxStart]. Example: a centered
            // request of -900 in -1000..800 with a width of 1800 becomes -1000.
            double start = Clamp(requestedStart, domainMin, maxStart);
            double end = start + width;
            // This guards against start + width exceeding domainMax through floating-point
            // rounding by pinning the end and recomputing the start.
            if (end > domainMax)
            {
                end = domainMax;
                start = end - width;
            }
            if (end - start < AutoZoneMinimumLateralSpan)
            {
                return;
            }

            // Keys use the rounded start and end in invariant culture, so bands that differ only
            // by rounding noise are treated as the same band.
            string key = RoundAutoZoneValue(start).ToString(CultureInfo.InvariantCulture) +
                ":" +
                RoundAutoZoneValue(end).ToString(CultureInfo.InvariantCulture);
            if (!keys.Add(key))
            {
                return;
            }

            bands.Add(new AutoZoneLateralBand(start, end));
        }

        /// <summary>
        /// Walks one band along depth and offers each free segment between obstacles as a
        /// candidate. A segment keeps clearance from every obstacle in the band and stays within
        /// [depthMin, depthMax].
        /// </summary>
        private static void AddAutoZoneEmptyRectCandidatesForBand(
            List<AutoZoneFillCandidate> candidates,
            HashSet<string> candidateKeys,
            List<AutoZonePoint> points,
            double depthMin,
            double depthMax,
            AutoZoneLateralBand band,
            double clearance)
        {
            if (candidates == null || candidateKeys == null || points == null)
            {
                return;
            }
            if (band.Width < AutoZoneMinimumLateralSpan || depthMax - depthMin < AutoZoneMinimumDepthSpan)
            {
                return;
            }

            List<double> depths = new List<double>();
            // The band is widened by clearance on both sides when looking for obstacles, so a
            // point just outside the band still blocks it.
            double blockerLateralMin = band.LateralMin - clearance;
            double blockerLateralMax = band.LateralMax + clearance;
            foreach (AutoZonePoint point in points)
            {
                if (point.Lateral < blockerLateralMin || point.Lateral > blockerLateralMax)
                {
                    continue;
                }

                // Points up to depthMax + clearance still count, because such a point pulls the
                // last segment's end back inside the window.
                if (point.Depth <= depthMin || point.Depth >= depthMax + clearance)
                {
                    continue;
                }

                depths.Add(point.Depth);
            }

            // Depths are sorted so that the segments are emitted in order from near to far.
            depths.Sort();
            double segmentStart = depthMin;
            foreach (double depth in depths)
            {
                // Each obstacle closes the current segment clearance before its depth. Example:
                // with depthMin 300, depthMax 3000, clearance 100 and obstacles at 1200, 1250 and
                // 2500, the segments are 300..1100, 1300..1150 (rejected), 1350..2400, then
                // 2600..3000 after the loop.
                double segmentEnd = Math.Min(depthMax, depth - clearance);
                TryAddAutoZoneEmptyRectCandidate(
                    candidates,
                    candidateKeys,
                    segmentStart,
                    band.LateralMin,
                    segmentEnd,
                    band.LateralMax);

                // The next segment reopens clearance past the obstacle. The check stops
                // segmentStart from moving backward when obstacles share a depth.
                double nextSegmentStart = depth + clearance;
                if (nextSegmentStart > segmentStart)
                {
                    segmentStart = nextSegmentStart;
                }
            }

            // The open run after the last obstacle, or the whole band when none is near, ends at
            // depthMax.
            TryAddAutoZoneEmptyRectCandidate(
                candidates,
                candidateKeys,
                segmentStart,
                band.LateralMin,
                depthMax,
                band.LateralMax);
        }

        /// <summary>
        /// Rejects segments shorter than either minimum span, including inverted ones where the end
        /// lies before the start. Surviving segments are added only if their rounded corner key is
        /// new.
        /// </summary>
        private static void TryAddAutoZoneEmptyRectCandidate(
            List<AutoZoneFillCandidate> candidates,
            HashSet<string> candidateKeys,
            double depthMin,
            double lateralMin,
            double depthMax,
            double lateralMax)
        {
            if (depthMax - depthMin < AutoZoneMinimumDepthSpan)
            {
                return;
            }
            if (lateralMax - lateralMin < AutoZoneMinimumLateralSpan)
            {
                return;
            }

            // The key is built from all four rounded bounds, so the same rectangle reached from
            // two bands collapses into one candidate.
            string key = RoundAutoZoneValue(depthMin).ToString(CultureInfo.InvariantCulture) + ":" +
                RoundAutoZoneValue(lateralMin).ToString(CultureInfo.InvariantCulture) + ":" +
                RoundAutoZoneValue(depthMax).ToString(CultureInfo.InvariantCulture) + ":" +
                RoundAutoZoneValue(lateralMax).ToString(CultureInfo.InvariantCulture);
            if (!candidateKeys.Add(key))
            {
                return;
            }

            candidates.Add(new AutoZoneFillCandidate(depthMin, lateralMin, depthMax, lateralMax));
        }

        /// <summary>
        /// Orders candidates by Width descending, treating widths within
        /// AutoZoneEmptyRectPrimaryDepthTie as equal. Ties then fall to larger Area, larger Height,
        /// and finally smaller DepthMin.
        /// </summary>
        private static int CompareAutoZoneEmptyRectPrimary(
            AutoZoneFillCandidate first,
            AutoZoneFillCandidate second)
        {
            // Example: with widths of 1200 and 1180 and a tie threshold of 50, the two are treated
            // as equal width and area decides.
            double widthDifference = second.Width - first.Width;
            if (Math.Abs(widthDifference) > AutoZoneEmptyRectPrimaryDepthTie)
            {
                return widthDifference > 0.0 ? 1 : -1;
            }

            int areaComparison = second.Area.CompareTo(first.Area);
            if (areaComparison != 0)
            {
                return areaComparison;
            }

            int heightComparison = second.Height.CompareTo(first.Height);
            if (heightComparison != 0)
            {
                return heightComparison;
            }

            // The nearer rectangle wins the last tie, so the order is deterministic when the sizes
            // match.
            return first.DepthMin.CompareTo(second.DepthMin);
        }

        /// <summary>
        /// Fill order: exact comparisons on Area, then Width, then Height, all descending, then
        /// nearer DepthMin. There is no tie threshold here.
        /// </summary>
        private static int CompareAutoZoneEmptyRectFill(
            AutoZoneFillCandidate first,
            AutoZoneFillCandidate second)
        {
            int areaComparison = second.Area.CompareTo(first.Area);
            if (areaComparison != 0)
            {
                return areaComparison;
            }

            int widthComparison = second.Width.CompareTo(first.Width);
            if (widthComparison != 0)
            {
                return widthComparison;
            }

            int heightComparison = second.Height.CompareTo(first.Height);
            if (heightComparison != 0)
            {
                return heightComparison;
            }

            return first.DepthMin.CompareTo(second.DepthMin);
        }

        /// <summary>
        /// Builds a multi-line report: one header line with the search window and counts, then one
        /// line per kept zone with its depth and lateral bounds next to the converted rectangle's
        /// Left, Top, Right and Bottom.
        /// </summary>
        private static string CreateAutoZoneEmptyRectSummary(
            List<AutoZoneFillCandidate> selectedCandidates,
            int candidateCount,
            int usablePointCount,
            int validDistanceCount,
            int projectedPointCount,
            double degree,
            double lateralMin,
            double lateralMax,
            double depthMin,
            double depthMax,
            double depthMeanLimit,
            double clearance,
            string meanLimitSummary,
            List<AutoZoneRect> zones)
        {
            List<string> lines = new List<string>();
            lines.Add(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "영역 기준: 저장 배경\n자동 방식: 중앙형 빈 사각형 패킹\n각도: {0:0.###}도\n배경 포인트: {1}/{2}개, 사용 {3}개\n검색 Lateral: {4:0.#}~{5:0.#}, X: {6:0.#}~{7:0.#}\nX평균 제한: {8:0.#}\nY평균 제한: {9}\n여유거리: {10:0.#}\n후보: {11}개 중 {12}개 선택",
                    degree,
                    projectedPointCount,
                    validDistanceCount,
                    usablePointCount,
                    lateralMin,
                    lateralMax,
                    depthMin,
                    depthMax,
                    depthMeanLimit,
                    meanLimitSummary,
                    clearance,
                    candidateCount,
                    selectedCandidates == null ? 0 : selectedCandidates.Count));

            if (selectedCandidates != null)
            {
                // Output is capped at AutoZoneMaximumCount lines, even if a longer list is passed
                // in.
                for (int i = 0; i < selectedCandidates.Count && i < AutoZoneMaximumCount; i++)
                {
                    AutoZoneFillCandidate candidate = selectedCandidates[i];
                    // Zones are matched to candidates by index. If zones is shorter, an all-zero
                    // rectangle is printed instead of throwing.
                    AutoZoneRect zone = zones != null && zones.Count > i
                        ? zones[i]
                        : new AutoZoneRect(0, 0, 0, 0);
                    lines.Add(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "{0}번: X {1:0.#}~{2:0.#}, Lateral {3:0.#}~{4:0.#} / X1={5}, Y1={6}, X2={7}, Y2={8}",
                            i + 1,
                            candidate.DepthMin,
                            candidate.DepthMax,
                            candidate.LateralMin,
                            candidate.LateralMax,
                            zone.Left,
                            zone.Top,
                            zone.Right,
                            zone.Bottom));
                }
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Places zone 1 in the first depth gap of the central lateral range, then adds fill zones
        /// behind it. Fill zones are optional: the method succeeds whenever zone 1 is valid, and
        /// the fill result only changes the summary. The live counts are not used here.
        /// </summary>
        private bool TryCalculateAutoCenterBandZones(
            double degree,
            int beamCount,
            int validDistanceCount,
            int projectedPointCount,
            int liveValidDistanceCount,
            int liveProjectedPointCount,
            List<AutoZonePoint> obstaclePoints,
            out List<AutoZoneRect> zones,
            out string summary,
            out string errorMessage)
        {
            zones = new List<AutoZoneRect>();
            summary = null;
            errorMessage = null;

            if (obstaclePoints == null || obstaclePoints.Count < 8)
            {
                errorMessage =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "중앙형 자동 영역 기준 포인트가 부족합니다.\n영역 기준: 저장 배경\n각도: {0:0.###}도\n투영 포인트: {1}개\n필요 포인트: {2}개",
                        degree,
                        obstaclePoints == null ? 0 : obstaclePoints.Count,
                        8);
                return false;
            }

            // Unlike the empty-rectangle path, every input point is used here, with no depth or
            // lateral filter.
            List<double> lateralValues = new List<double>();
            foreach (AutoZonePoint point in obstaclePoints)
            {
                lateralValues.Add(point.Lateral);
            }

            double observedMinLateral = GetQuantile(lateralValues, AutoZoneCenterLateralLowQuantile);
            double observedMaxLateral = GetQuantile(lateralValues, AutoZoneCenterLateralHighQuantile);
            double observedLateralWidth = observedMaxLateral - observedMinLateral;
            if (observedLateralWidth < AutoZoneMinimumLateralSpan)
            {
                errorMessage =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "중앙형 1번 영역의 좌우 폭이 부족합니다.\n영역 기준: 저장 배경\nLateral범위: {0:0.#}~{1:0.#}\n폭: {2:0.#}\n필요 폭: {3:0.#}",
                        observedMinLateral,
                        observedMaxLateral,
                        observedLateralWidth,
                        AutoZoneMinimumLateralSpan);
                return false;
            }

            // The inset is 3% of the observed width, clamped between AutoZoneMinGapInset and
            // AutoZoneMaxGapInset. Example: a width of 2500 gives 75 when that lies between the
            // bounds. The same inset is reused for the depth gap ends and for the fill zones.
            double centerGapInset = Clamp(observedLateralWidth * 0.03, AutoZoneMinGapInset, AutoZoneMaxGapInset);
            double zoneLateralMin = Math.Max(-AutoZoneMaxHalfY, observedMinLateral + centerGapInset);
            double zoneLateralMax = Math.Min(AutoZoneMaxHalfY, observedMaxLateral - centerGapInset);
            // As in the empty-rectangle path, the lateral range is forced to include 0.
            if (zoneLateralMin > 0.0)
            {
                zoneLateralMin = 0.0;
            }
            if (zoneLateralMax < 0.0)
            {
                zoneLateralMax = 0.0;
            }

            if (zoneLateralMax - zoneLateralMin < AutoZoneMinimumLateralSpan)
            {
                errorMessage =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "중앙형 1번 영역의 여유 적용 후 좌우 폭이 부족합니다.\n영역 기준: 저장 배경\nLateral범위: {0:0.#}~{1:0.#}\n여유거리: {2:0.#}",
                        zoneLateralMin,
                        zoneLateralMax,
                        centerGapInset);
                return false;
            }

            // Depth gaps are searched only among points inside the inset lateral range, using the
            // same inset.
            List<AutoZoneDepthGap> depthGaps = GetAutoZoneDepthGaps(
                obstaclePoints,
                zoneLateralMin,
                zoneLateralMax,
                centerGapInset);
            AutoZoneDepthGap leadingGap;
            if (!TrySelectAutoZoneLeadingGap(depthGaps, out leadingGap))
            {
                // The reported minimum gap is the larger of AutoZoneMinDepthGap and three insets.
                errorMessage =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "중앙형 1번 영역의 앞쪽 X 빈칸을 찾지 못했습니다.\n영역 기준: 저장 배경\nLateral범위: {0:0.#}~{1:0.#}\n최소 X빈칸: {2:0.#}",
                        zoneLateralMin,
                        zoneLateralMax,
                        Math.Max(AutoZoneMinDepthGap, centerGapInset * 3.0));
                return false;
            }

            // Zone 1's depth is the chosen gap shrunk by the inset at each end.
            double zoneDepthMin = GetInsetGapStart(leadingGap, centerGapInset);
            double zoneDepthMax = GetInsetGapEnd(leadingGap, centerGapInset);
            AutoZoneRect zone = CreateAutoZoneRect(
                zoneDepthMin,
                zoneLateralMin,
                zoneDepthMax,
                zoneLateralMax);
            if (!zone.IsValid)
            {
                errorMessage =
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "중앙형 1번 영역 크기가 너무 작습니다.\n영역 기준: 저장 배경\nX빈칸: {0:0.#}~{1:0.#}\nLateral범위: {2:0.#}~{3:0.#}\n1번: X1={4}, Y1={5}, X2={6}, Y2={7}",
                        leadingGap.StartDepth,
                        leadingGap.EndDepth,
                        zoneLateralMin,
                        zoneLateralMax,
                        zone.Left,
                        zone.Top,
                        zone.Right,
                        zone.Bottom);
                return false;
            }
            List<AutoZoneRect> fillZones;
            string fillSummary;
            // Fill zones start AutoZoneBandGap beyond zone 1's far edge, which keeps them from
            // touching it. Their boolean result is not checked; fillZones is always a list,
            // possibly empty.
            TryCreateCenterFillAutoZones(
                obstaclePoints,
                zoneLateralMin,
                zoneLateralMax,
                zoneDepthMax + AutoZoneBandGap,
                centerGapInset,
                out fillZones,
                out fillSummary);
            // Zone 1 is always first in the output, followed by zero to three fill zones.
            zones.Add(zone);
            zones.AddRange(fillZones);

            summary =
                string.Format(
                    CultureInfo.InvariantCulture,
                    "영역 기준: 저장 배경\n자동 방식: 중앙형 1번 앞쪽 depth 빈구간 + 2~4번 후방 빈구간 보강\n각도: {0:0.###}도\n배경 포인트: {1}/{2}개, 사용 {3}개\nLateral 원본범위: {4:0.#}~{5:0.#}\nLateral 적용범위: {6:0.#}~{7:0.#}\n여유거리: {8:0.#}\n1번 앞 X빈칸: {9:0.#}~{10:0.#}\n1번: X1={11}, Y1={12}, X2={13}, Y2={14}\n{15}",
                    degree,
                    projectedPointCount,
                    validDistanceCount,
                    obstaclePoints.Count,
                    observedMinLateral,
                    observedMaxLateral,
                    zoneLateralMin,
                    zoneLateralMax,
                    centerGapInset,
                    leadingGap.StartDepth,
                    leadingGap.EndDepth,
                    zone.Left,
                    zone.Top,
                    zone.Right,
                    zone.Bottom,
                    fillSummary);
            return true;
        }

        /// <summary>
        /// Searches for up to three rectangles behind depthStart within the same lateral range,
        /// taking the first free depth gap under bands of many widths and positions. Returns true
        /// only if at least one valid zone is produced. fillSummary explains the outcome either
        /// way.
        /// </summary>
        private bool TryCreateCenterFillAutoZones(
            List<AutoZonePoint> obstaclePoints,
            double lateralMin,
            double lateralMax,
            double depthStart,
            double inset,
            out List<AutoZoneRect> fillZones,
            out string fillSummary)
        {
            fillZones = new List<AutoZoneRect>(3);
            fillSummary = null;

            double searchDepthMax;
            int searchDepthPointCount;
            // The far search limit comes from the points behind depthStart. Without enough of
            // them, no fill is attempted.
            if (!TryGetAutoZoneCenterFillSearchDepthMax(
                obstaclePoints,
                lateralMin,
                lateralMax,
                depthStart,
                out searchDepthMax,
                out searchDepthPointCount))
            {
                fillSummary = "2~4번: 1번 뒤쪽 기준 포인트가 부족해서 보강 영역을 만들지 않았습니다.";
                return false;
            }

            double availableLateralWidth = lateralMax - lateralMin;
            // When the available width is below AutoZoneCenterFillMinBandWidth, both band limits
            // collapse to that width and exactly one width is tried.
            double minBandWidth = Math.Min(AutoZoneCenterFillMinBandWidth, availableLateralWidth);
            double maxBandWidth = Math.Min(AutoZoneCenterFillMaxBandWidth, availableLateralWidth);
            if (maxBandWidth < AutoZoneMinimumLateralSpan)
            {
                fillSummary = string.Format(
                    CultureInfo.InvariantCulture,
                    "2~4번: 보강 영역 lateral 폭이 부족합니다. 폭 {0:0.#}, 필요 {1:0.#}",
                    maxBandWidth,
                    AutoZoneMinimumLateralSpan);
                return false;
            }

            List<AutoZoneFillCandidate> candidates = new List<AutoZoneFillCandidate>();
            double lastGeneratedBandWidth = double.NaN;
            // Band widths step from min to max. Example: with a minimum of 600, a maximum of 1000
            // and a step of 300, the widths tried are 600 and 900, and 1000 is added below because
            // it is more than 1.0 past the last one.
            for (double bandWidth = minBandWidth; bandWidth <= maxBandWidth + 0.001; bandWidth += AutoZoneCenterFillBandWidthStep)
            {
                AddAutoZoneCenterFillCandidatesForBandWidth(
                    candidates,
                    obstaclePoints,
                    lateralMin,
                    lateralMax,
                    bandWidth,
                    depthStart,
                    searchDepthMax,
                    inset);
                lastGeneratedBandWidth = bandWidth;
            }
            if (double.IsNaN(lastGeneratedBandWidth) || maxBandWidth - lastGeneratedBandWidth > 1.0)
            {
                AddAutoZoneCenterFillCandidatesForBandWidth(
                    candidates,
                    obstaclePoints,
                    lateralMin,
                    lateralMax,
                    maxBandWidth,
                    depthStart,
                    searchDepthMax,
                    inset);
            }

            // Candidates are ranked by larger Area, then nearer DepthMin, then larger Height.
            candidates.Sort(delegate (AutoZoneFillCandidate first, AutoZoneFillCandidate second)
            {
                int areaComparison = second.Area.CompareTo(first.Area);
                if (areaComparison != 0)
                {
                    return areaComparison;
                }

                int depthComparison = first.DepthMin.CompareTo(second.DepthMin);
                if (depthComparison != 0)
                {
                    return depthComparison;
                }

                return second.Height.CompareTo(first.Height);
            });

            List<AutoZoneFillCandidate> selectedCandidates = new List<AutoZoneFillCandidate>(3);
            foreach (AutoZoneFillCandidate candidate in candidates)
            {
                if (selectedCandidates.Count >= 3)
                {
                    break;
                }

                // The same greedy overlap test as the empty-rectangle path, with the 3 slots
                // filled in ranked order.
                if (!HasExcessiveAutoZoneOverlap(candidate, selectedCandidates, AutoZoneCenterFillMaxOverlapRatio))
                {
                    selectedCandidates.Add(candidate);
                }
            }

            // Candidates whose converted rectangle is invalid are dropped, and the summary lists
            // only the ones kept.
            List<AutoZoneFillCandidate> validCandidates = new List<AutoZoneFillCandidate>();
            for (int i = 0; i < selectedCandidates.Count; i++)
            {
                AutoZoneFillCandidate candidate = selectedCandidates[i];
                AutoZoneRect zone = CreateAutoZoneRect(
                    candidate.DepthMin,
                    candidate.LateralMin,
                    candidate.DepthMax,
                    candidate.LateralMax);
                if (zone.IsValid)
                {
                    validCandidates.Add(candidate);
                    fillZones.Add(zone);
                }
            }

            fillSummary = CreateAutoZoneCenterFillSummary(validCandidates, candidates.Count, searchDepthPointCount, searchDepthMax);
            return fillZones.Count > 0;
        }

        /// <summary>
        /// Sets searchDepthMax to a depth quantile of the points inside the lateral range and
        /// strictly between depthStart and AutoZoneBandMaxDepth. Fails when no such point exists or
        /// when the result leaves less than AutoZoneMinimumDepthSpan beyond depthStart.
        /// </summary>
        private static bool TryGetAutoZoneCenterFillSearchDepthMax(
            List<AutoZonePoint> obstaclePoints,
            double lateralMin,
            double lateralMax,
            double depthStart,
            out double searchDepthMax,
            out int searchDepthPointCount)
        {
            searchDepthMax = 0.0;
            searchDepthPointCount = 0;

            if (obstaclePoints == null || lateralMin >= lateralMax)
            {
                return false;
            }

            List<double> depthValues = new List<double>();
            foreach (AutoZonePoint point in obstaclePoints)
            {
                // The lateral bounds are inclusive here, while the depth bounds below are
                // exclusive.
                if (point.Lateral < lateralMin || point.Lateral > lateralMax)
                {
                    continue;
                }

                if (point.Depth <= depthStart || point.Depth >= AutoZoneBandMaxDepth)
                {
                    continue;
                }

                depthValues.Add(point.Depth);
            }

            // The count is set before the emptiness check, so it holds the count on failure as
            // well.
            searchDepthPointCount = depthValues.Count;
            if (depthValues.Count == 0)
            {
                return false;
            }

            // The quantile can only lower the band limit, never raise it. Example: with a quantile
            // of 4500 and a limit of 6000, the result is 4500.
            searchDepthMax = Math.Min(AutoZoneBandMaxDepth, GetQuantile(depthValues, AutoZoneCenterFillDepthQuantile));
            return searchDepthMax > depthStart + AutoZoneMinimumDepthSpan;
        }

        /// <summary>
        /// Slides a band of fixed width across [lateralMin, lateralMax] in
        /// AutoZoneCenterFillSearchStep increments and tries one candidate at each position. Bands
        /// wider than the range produce nothing.
        /// </summary>
        private static void AddAutoZoneCenterFillCandidatesForBandWidth(
            List<AutoZoneFillCandidate> candidates,
            List<AutoZonePoint> obstaclePoints,
            double lateralMin,
            double lateralMax,
            double bandWidth,
            double depthStart,
            double searchDepthMax,
            double inset)
        {
            if (candidates == null || bandWidth < AutoZoneMinimumLateralSpan || lateralMin >= lateralMax)
            {
                return;
            }

            double upperStart = lateralMax - bandWidth;
            if (upperStart < lateralMin)
            {
                return;
            }

            double lastStart = double.NaN;
            // The 0.001 tolerance admits a final start that equals upperStart up to rounding
            // error.
            for (double bandLateralMin = lateralMin; bandLateralMin <= upperStart + 0.001; bandLateralMin += AutoZoneCenterFillSearchStep)
            {
                TryAddAutoZoneCenterFillCandidate(
                    candidates,
                    obstaclePoints,
                    bandLateralMin,
                    bandLateralMin + bandWidth,
                    depthStart,
                    searchDepthMax,
                    inset);
                lastStart = bandLateralMin;
            }

            // If the steps did not reach the right edge within 1.0, one right-aligned band is
            // tried, so the rightmost strip is always covered.
            if (double.IsNaN(lastStart) || upperStart - lastStart > 1.0)
            {
                TryAddAutoZoneCenterFillCandidate(
                    candidates,
                    obstaclePoints,
                    upperStart,
                    upperStart + bandWidth,
                    depthStart,
                    searchDepthMax,
                    inset);
            }
        }

        /// <summary>
        /// Adds at most one candidate for the given lateral band: the first free depth gap found
        /// after depthStart and up to searchDepthMax, trimmed by the inset.
        /// </summary>
        private static void TryAddAutoZoneCenterFillCandidate(
            List<AutoZoneFillCandidate> candidates,
            List<AutoZonePoint> obstaclePoints,
            double lateralMin,
            double lateralMax,
            double depthStart,
            double searchDepthMax,
            double inset)
        {
            AutoZoneDepthGap gap;
            if (!TryFindFirstAutoZoneDepthGapAfter(
                obstaclePoints,
                lateralMin,
                lateralMax,
                depthStart,
                searchDepthMax,
                inset,
                out gap))
            {
                return;
            }

            // A gap that begins at depthStart keeps that start without an inset, because the
            // spacing from zone 1 is already set by AutoZoneBandGap. A gap that begins after an
            // obstacle is pushed inset past it. Example: with an inset of 50, a gap of 2100..3400
            // where depthStart is 2100 gives 2100..3350, while a gap of 2600..3400 gives
            // 2650..3350.
            double depthMin = gap.StartDepth <= depthStart + 0.001
                ? depthStart
                : gap.StartDepth + inset;
            double depthMax = gap.EndDepth - inset;
            // After trimming, the gap must still span AutoZoneMinimumDepthSpan. The lateral check
            // guards against bands narrowed by rounding.
            if (depthMax - depthMin < AutoZoneMinimumDepthSpan)
            {
                return;
            }
            if (lateralMax - lateralMin < AutoZoneMinimumLateralSpan)
            {
                return;
            }

            candidates.Add(new AutoZoneFillCandidate(
                depthMin,
                lateralMin,
                depthMax,
                lateralMax));
        }
    }
}
