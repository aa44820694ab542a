/*
 * Turns a cell grid, indexed [lateral, depth] with Usable and BackgroundBlocked flags, into
 * rectangular zone candidates and then into rounded zone rectangles and report text. Background
 * points first mark cells within AutoZoneBackgroundClearance as blocked. The clear-run searches,
 * the stepped builder and the safe-rect check all read those flags, so the marking has to happen
 * before them. The stepped path picks a visible, background-clear depth band for each column,
 * fills columns that have none from their neighbours, and evens out corners into a staircase. It
 * then uses dynamic programming to choose up to AutoZoneMaximumCount non-overlapping column ranges
 * with the most area. A second path finds the single best rectangle of Usable cells with a
 * histogram stack, and RemoveAutoZoneGridCandidate clears those cells so a later search finds a
 * different rectangle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using GUI.Model;

namespace GUI.View
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// For each background point, marks every cell whose square lies within the clearance
        /// radius of that point. It tests the cell's nearest point rather than its centre, so a
        /// cell the circle only grazes is still blocked. Only cells inside the circle's bounding
        /// box are visited.
        /// </summary>
        private static void MarkAutoZoneBackgroundBlockedCells(
            AutoZoneVisibilityGrid grid,
            List<AutoZonePoint> backgroundPoints)
        {
            if (grid == null || backgroundPoints == null || backgroundPoints.Count == 0)
            {
                return;
            }

            // Squared radius so the distance test below needs no square root.
            double blockedRadiusSquared = AutoZoneBackgroundClearance * AutoZoneBackgroundClearance;
            for (int i = 0; i < backgroundPoints.Count; i++)
            {
                AutoZonePoint point = backgroundPoints[i];
                // Floor for the lower index and ceiling for the exclusive upper index cover every
                // cell the box touches. With origin 0, CellSize 10, clearance 15 and depth 42, the
                // range is floor(2.7)=2 up to ceil(5.7)=6, so cells 2..5 are tested. The box is
                // clamped to the grid, and a point far outside it gives an empty range.
                int minDepthIndex = Math.Max(0, (int)Math.Floor((point.Depth - AutoZoneBackgroundClearance - grid.DepthOrigin) / grid.CellSize));
                int maxDepthIndex = Math.Min(grid.DepthCount, (int)Math.Ceiling((point.Depth + AutoZoneBackgroundClearance - grid.DepthOrigin) / grid.CellSize));
                int minLateralIndex = Math.Max(0, (int)Math.Floor((point.Lateral - AutoZoneBackgroundClearance - grid.LateralOrigin) / grid.CellSize));
                int maxLateralIndex = Math.Min(grid.LateralCount, (int)Math.Ceiling((point.Lateral + AutoZoneBackgroundClearance - grid.LateralOrigin) / grid.CellSize));

                for (int lateralIndex = minLateralIndex; lateralIndex < maxLateralIndex; lateralIndex++)
                {
                    double cellLateralMinimum = grid.GetLateral(lateralIndex);
                    double cellLateralMaximum = cellLateralMinimum + grid.CellSize;
                    // The lateral clamp does not depend on depth, so it is computed once per
                    // column.
                    double clampedLateral = Clamp(point.Lateral, cellLateralMinimum, cellLateralMaximum);

                    for (int depthIndex = minDepthIndex; depthIndex < maxDepthIndex; depthIndex++)
                    {
                        double cellDepthMinimum = grid.GetDepth(depthIndex);
                        double cellDepthMaximum = cellDepthMinimum + grid.CellSize;
                        // Clamp pulls the point into the cell's span on each axis, which gives the
                        // cell's closest point. A point inside the cell gives deltas of 0 and
                        // always blocks it.
                        double clampedDepth = Clamp(point.Depth, cellDepthMinimum, cellDepthMaximum);
                        double depthDelta = point.Depth - clampedDepth;
                        double lateralDelta = point.Lateral - clampedLateral;
                        if (depthDelta * depthDelta + lateralDelta * lateralDelta <= blockedRadiusSquared)
                        {
                            // The flag array is indexed [lateral, depth], the same order used by
                            // Usable throughout.
                            grid.BackgroundBlocked[lateralIndex, depthIndex] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a grid point (depth, lateral) to screen axes for the current install position,
        /// using a sign and axis swap for each case. The checks run in order, so a position that
        /// matches several helpers takes the first branch. For example, top centre maps depth 100,
        /// lateral 20 to screen (-20, 100). An unmatched position returns false with zeros.
        /// </summary>
        private bool TryUnprojectAutoZonePoint(double depth, double lateral, out double screenX, out double screenY)
        {
            if (InstallPositionHelper.IsTopCenter(Install_Postion)
                || InstallPositionHelper.IsTopRight(Install_Postion))
            {
                screenX = -lateral;
                screenY = depth;
                return true;
            }

            if (InstallPositionHelper.IsBottomCenter(Install_Postion))
            {
                screenX = lateral;
                screenY = -depth;
                return true;
            }

            if (InstallPositionHelper.UsesRightBottomTransform(Install_Postion))
            {
                screenX = -depth;
                screenY = -lateral;
                return true;
            }

            if (InstallPositionHelper.UsesBottomTransform(Install_Postion))
            {
                screenX = depth;
                screenY = -lateral;
                return true;
            }

            if (InstallPositionHelper.UsesLeftOrigin(Install_Postion))
            {
                screenX = depth;
                screenY = lateral;
                return true;
            }

            screenX = 0.0;
            screenY = 0.0;
            return false;
        }

        /// <summary>
        /// Finds the beam nearest to a screen point's direction. The code treats beam i as lying at
        /// BeamStartDegree - i*AngleStep, so angles fall as the index rises. With start 135, step
        /// 0.5 and 541 beams, the end is -135 and the centre is 0, and the point (0, 1) at 90
        /// degrees gives (135-90)/0.5 = beam 90. At least two beams and a positive step are needed.
        /// </summary>
        private static bool TryGetAutoZoneBackgroundBeamIndex(
            AutoZoneBackgroundFrame frame,
            double screenX,
            double screenY,
            out int beamIndex)
        {
            beamIndex = 0;
            if (frame == null || frame.BeamCount < 2 || frame.AngleStep <= 0.0)
            {
                return false;
            }

            // Atan2 gives -180..180 degrees, measured from the screen X axis towards Y.
            double requestedScreenDegree = Math.Atan2(screenY, screenX)
                * 180.0
                / Math.PI;
            double frameEndDegree = frame.BeamStartDegree
                - frame.AngleStep
                * (frame.BeamCount - 1);
            // The midpoint of the frame's span is the anchor the loops below unwrap towards.
            double frameCenterDegree = (frame.BeamStartDegree + frameEndDegree) / 2.0;

            // atan2 결과는 +/-180도에서 감기기 때문에 사용자가 화면으로 보는
            // 배경 프레임의 연속 각도대로 한 번만 펼친 뒤 인덱스를 계산한다.
            while (requestedScreenDegree - frameCenterDegree > 180.0)
            {
                // The angle is unwrapped to within 180 of the frame centre, so a frame that
                // crosses ±180 still indexes correctly.
                requestedScreenDegree -= 360.0;
            }

            while (requestedScreenDegree - frameCenterDegree < -180.0)
            {
                requestedScreenDegree += 360.0;
            }

            double rawIndex = (frame.BeamStartDegree - requestedScreenDegree)
                / frame.AngleStep;
            // Half a step of slack on each side lets angles just past the first or last beam round
            // onto it, while anything further out is rejected as outside the frame.
            if (rawIndex < -0.5 || rawIndex > frame.BeamCount - 0.5)
            {
                return false;
            }

            // Math.Round rounds halves to even, so 2.5 gives beam 2. At the upper edge with 4
            // beams, a raw value of 3.5 rounds to 4, which the clamp below brings back to 3.
            beamIndex = (int)Math.Round(rawIndex);
            if (beamIndex < 0)
            {
                beamIndex = 0;
            }
            else if (beamIndex >= frame.BeamCount)
            {
                beamIndex = frame.BeamCount - 1;
            }

            return true;
        }

        /// <summary>
        /// Fills candidates sorted by CompareAutoZoneSteppedCandidates and returns whether any were
        /// found. cornerSideSign 0 allows every column. A nonzero sign keeps only the columns on
        /// that side of lateral zero, uses the corner staircase, and changes how equal-score ranges
        /// are broken.
        /// </summary>
        private bool TryBuildAutoZoneSteppedCandidates(
            AutoZoneVisibilityGrid grid,
            int cornerSideSign,
            out List<AutoZoneGridCandidate> candidates)
        {
            // 각 세로줄마다 확실히 보이는 칸을 고른 뒤, 배경 O가 남는 연속
            // 범위로 줄인다. 그 다음 세로줄 범위마다 "범위 높이 x 범위 길이"의
            // 면적 합이 가장 큰 영역들을 동적계획법으로 고른다.
            candidates = new List<AutoZoneGridCandidate>(AutoZoneMaximumCount);
            // An empty grid returns false with an empty list.
            if (grid == null || grid.LateralCount == 0 || grid.DepthCount == 0)
            {
                return false;
            }

            // Depth runs in these arrays are half-open [start, end) cell ranges, and -1 marks a
            // column with no run. hasRun means the column has a clear run of its own, not one
            // borrowed from its neighbours.
            int columnCount = grid.LateralCount;
            int[] clearRunStarts = new int[columnCount];
            int[] clearRunEnds = new int[columnCount];
            bool[] hasRun = new bool[columnCount];
            int[] steppedRunStarts = new int[columnCount];
            int[] steppedRunEnds = new int[columnCount];
            int[] envelopeStarts = new int[columnCount];
            int[] envelopeEnds = new int[columnCount];
            int[] envelopeEndCandidates = new int[columnCount];
            int[] envelopeStartCandidates = new int[columnCount];

            // First pass: for each column, the longest Usable run is found, then the
            // background-clear run that holds that run's first cell. The clear run only looks at
            // background flags, so it can reach past the visible run at either end.
            for (int lateralIndex = 0; lateralIndex < columnCount; lateralIndex++)
            {
                clearRunStarts[lateralIndex] = -1;
                clearRunEnds[lateralIndex] = -1;
                envelopeStarts[lateralIndex] = -1;
                envelopeEnds[lateralIndex] = -1;
                envelopeEndCandidates[lateralIndex] = -1;
                envelopeStartCandidates[lateralIndex] = -1;
                if (!IsAutoZoneLateralCellAllowed(grid, lateralIndex, cornerSideSign))
                {
                    continue;
                }

                hasRun[lateralIndex] = TryGetLongestAutoZoneVisibleRun(
                    grid,
                    lateralIndex,
                    out steppedRunStarts[lateralIndex],
                    out steppedRunEnds[lateralIndex]);
                // If the visible run's first cell is itself blocked, the column gets no run of its
                // own.
                if (hasRun[lateralIndex]
                    && !TryGetAutoZoneBackgroundClearRun(
                        grid,
                        lateralIndex,
                        steppedRunStarts[lateralIndex],
                        out clearRunStarts[lateralIndex],
                        out clearRunEnds[lateralIndex]))
                {
                    hasRun[lateralIndex] = false;
                }
            }

            // Forward pass: each allowed column records the nearest own-run clear range at or to
            // its left. A disallowed column resets the carry, so ranges never leak across it.
            int currentStart = -1;
            int currentEnd = -1;
            for (int lateralIndex = 0; lateralIndex < columnCount; lateralIndex++)
            {
                if (!IsAutoZoneLateralCellAllowed(grid, lateralIndex, cornerSideSign))
                {
                    currentStart = -1;
                    currentEnd = -1;
                    continue;
                }

                if (hasRun[lateralIndex])
                {
                    currentStart = clearRunStarts[lateralIndex];
                    currentEnd = clearRunEnds[lateralIndex];
                }

                envelopeStarts[lateralIndex] = currentStart;
                envelopeEnds[lateralIndex] = currentEnd;
            }

            currentStart = -1;
            currentEnd = -1;
            // The backward pass does the same from the right, so a gap column learns about both
            // its neighbours.
            for (int lateralIndex = columnCount - 1; lateralIndex >= 0; lateralIndex--)
            {
                if (!IsAutoZoneLateralCellAllowed(grid, lateralIndex, cornerSideSign))
                {
                    currentStart = -1;
                    currentEnd = -1;
                    continue;
                }

                if (hasRun[lateralIndex])
                {
                    currentStart = clearRunStarts[lateralIndex];
                    currentEnd = clearRunEnds[lateralIndex];
                }

                envelopeStartCandidates[lateralIndex] = currentStart;
                envelopeEndCandidates[lateralIndex] = currentEnd;
            }

            // Columns with no run of its own borrow a range. When both neighbours exist, their
            // intersection is used: left [3,10) and right [5,12) give [5,10), and an empty
            // intersection gives nothing. Otherwise the one neighbour that exists is used. The
            // column's clear run that overlaps that reference most is then taken, and hasRun stays
            // false.
            for (int lateralIndex = 0; lateralIndex < columnCount; lateralIndex++)
            {
                if (hasRun[lateralIndex]
                    || !IsAutoZoneLateralCellAllowed(grid, lateralIndex, cornerSideSign))
                {
                    continue;
                }

                int referenceStart = envelopeStarts[lateralIndex];
                int referenceEnd = envelopeEnds[lateralIndex];
                int backwardStart = envelopeStartCandidates[lateralIndex];
                int backwardEnd = envelopeEndCandidates[lateralIndex];
                if (referenceStart >= 0 && backwardStart >= 0)
                {
                    referenceStart = Math.Max(referenceStart, backwardStart);
                    referenceEnd = Math.Min(referenceEnd, backwardEnd);
                    if (referenceEnd <= referenceStart)
                    {
                        referenceStart = -1;
                        referenceEnd = -1;
                    }
                }
                else if (referenceStart < 0)
                {
                    referenceStart = backwardStart;
                    referenceEnd = backwardEnd;
                }

                if (referenceStart >= 0)
                {
                    // On failure the outputs are written as -1, so the column stays empty.
                    TryGetAutoZoneBackgroundClearRunClosestToRange(
                        grid,
                        lateralIndex,
                        referenceStart,
                        referenceEnd,
                        out clearRunStarts[lateralIndex],
                        out clearRunEnds[lateralIndex]);
                }
            }

            // Center installs skip the staircase, because every column is allowed there.
            if (cornerSideSign != 0)
            {
                ApplyAutoZoneCornerStaircaseEnvelope(
                    grid,
                    cornerSideSign,
                    clearRunStarts,
                    clearRunEnds,
                    hasRun,
                    steppedRunEnds);
            }

            // Indexed [startColumn, endColumn exclusive]. For each start column the range grows to
            // the right while the band, the intersection of the columns' clear runs, stays
            // non-empty.
            AutoZoneGridCandidate[,] rangeCandidates = new AutoZoneGridCandidate[columnCount, columnCount + 1];
            bool[,] hasRangeCandidate = new bool[columnCount, columnCount + 1];
            for (int startColumn = 0; startColumn < columnCount; startColumn++)
            {
                // The band starts as the full depth and can only narrow as columns are added.
                int bandStart = 0;
                int bandEnd = grid.DepthCount;
                bool foundSteppedColumn = false;
                int actualSteppedColumnCount = 0;
                for (int endColumn = startColumn; endColumn < columnCount; endColumn++)
                {
                    // An empty or disallowed column ends the range, because a band must be
                    // continuous across columns.
                    if (!IsAutoZoneLateralCellAllowed(grid, endColumn, cornerSideSign)
                        || clearRunStarts[endColumn] < 0
                        || clearRunEnds[endColumn] <= clearRunStarts[endColumn])
                    {
                        break;
                    }

                    if (clearRunStarts[endColumn] > bandStart)
                    {
                        bandStart = clearRunStarts[endColumn];
                    }

                    if (clearRunEnds[endColumn] < bandEnd)
                    {
                        bandEnd = clearRunEnds[endColumn];
                    }

                    if (hasRun[endColumn])
                    {
                        foundSteppedColumn = true;
                        actualSteppedColumnCount++;
                    }

                    // Leading borrowed columns narrow the band but can't start a candidate until a
                    // column with its own run is included.
                    if (!foundSteppedColumn)
                    {
                        continue;
                    }

                    // Since the band only shrinks, an empty band also empties every wider range
                    // from this start.
                    if (bandEnd <= bandStart)
                    {
                        break;
                    }

                    int rangeColumnCount = endColumn - startColumn + 1;
                    // This uses continue rather than break, because later own-run columns can
                    // raise the ratio again. If the ratio were 0.6, a five-column range would need
                    // ceil(3.0) = 3 own-run columns.
                    if (actualSteppedColumnCount < Math.Ceiling(
                        rangeColumnCount * AutoZoneMinimumVisibleColumnRatio))
                    {
                        continue;
                    }

                    // The argument order is depth start, depth end, lateral start, lateral end
                    // (exclusive), as in the histogram search.
                    AutoZoneGridCandidate candidate = new AutoZoneGridCandidate(
                        bandStart,
                        bandEnd,
                        startColumn,
                        endColumn + 1);

                    if (!IsAutoZoneSteppedBandLargeEnough(grid, candidate))
                    {
                        continue;
                    }

                    rangeCandidates[startColumn, endColumn + 1] = candidate;
                    hasRangeCandidate[startColumn, endColumn + 1] = true;
                }
            }

            // rangeAreaSums[k, e] is the best score over columns [0, e) using at most k ranges.
            // Each chosen range ends where the one before it starts, so the ranges never overlap.
            // Each range scores its area minus AutoZoneBandSelectionPenalty, which discourages
            // splitting into many small zones.
            double[,] rangeAreaSums = new double[AutoZoneMaximumCount + 1, columnCount + 1];
            int[,] previousCounts = new int[AutoZoneMaximumCount + 1, columnCount + 1];
            int[,] previousEnds = new int[AutoZoneMaximumCount + 1, columnCount + 1];
            AutoZoneGridCandidate[,] chosenCandidates = new AutoZoneGridCandidate[AutoZoneMaximumCount + 1, columnCount + 1];
            // The default back-pointer means skip column end-1 and keep the count. For end 0 it
            // points to itself, and the row of zero zones stays all zero.
            for (int zoneCount = 0; zoneCount <= AutoZoneMaximumCount; zoneCount++)
            {
                for (int end = 0; end <= columnCount; end++)
                {
                    previousCounts[zoneCount, end] = zoneCount;
                    previousEnds[zoneCount, end] = Math.Max(0, end - 1);
                }
            }

            for (int zoneCount = 1; zoneCount <= AutoZoneMaximumCount; zoneCount++)
            {
                for (int end = 1; end <= columnCount; end++)
                {
                    // The baseline is leaving column end-1 uncovered, which stores the default
                    // candidate.
                    double bestRangeAreaSum = rangeAreaSums[zoneCount, end - 1];
                    int bestPreviousCount = zoneCount;
                    int bestPreviousEnd = end - 1;
                    AutoZoneGridCandidate bestChosenCandidate = default(AutoZoneGridCandidate);

                    for (int start = 0; start < end; start++)
                    {
                        if (!hasRangeCandidate[start, end])
                        {
                            continue;
                        }

                        AutoZoneGridCandidate rangeCandidate = rangeCandidates[start, end];
                        // Uses the best score for one fewer range up to this range's start, so the
                        // DP recurrence chains non-overlapping ranges.
                        double candidateAreaSum = rangeAreaSums[zoneCount - 1, start]
                            + GetAutoZoneGridCandidateArea(grid, rangeCandidate)
                            - AutoZoneBandSelectionPenalty;
                        bool hasBetterAreaSum =
                            candidateAreaSum > bestRangeAreaSum + 0.001;
                        // Scores within 0.001 count as equal and are decided by the primary
                        // candidate ordering. The baseline candidate counts as invalid, so a valid
                        // range whose score only ties the skip still replaces it.
                        bool hasEqualAreaSum =
                            Math.Abs(candidateAreaSum - bestRangeAreaSum) <= 0.001
                            && IsBetterAutoZoneGridCandidate(
                                grid,
                                rangeCandidate,
                                bestChosenCandidate,
                                cornerSideSign == 0,
                                true);

                        if (hasBetterAreaSum || hasEqualAreaSum)
                        {
                            bestRangeAreaSum = candidateAreaSum;
                            bestPreviousCount = zoneCount - 1;
                            bestPreviousEnd = start;
                            bestChosenCandidate = rangeCandidate;
                        }
                    }

                    rangeAreaSums[zoneCount, end] = bestRangeAreaSum;
                    previousCounts[zoneCount, end] = bestPreviousCount;
                    previousEnds[zoneCount, end] = bestPreviousEnd;
                    chosenCandidates[zoneCount, end] = bestChosenCandidate;
                }
            }

            // Keeps the zone count with the highest total, preferring the smaller count on
            // near-ties. If no total beats 0 by more than 0.001, the count stays 0 and the list
            // stays empty.
            int bestAreaSumZoneCount = 0;
            double bestAreaSum = 0.0;
            for (int zoneCount = 1; zoneCount <= AutoZoneMaximumCount; zoneCount++)
            {
                if (rangeAreaSums[zoneCount, columnCount] > bestAreaSum + 0.001)
                {
                    bestAreaSum = rangeAreaSums[zoneCount, columnCount];
                    bestAreaSumZoneCount = zoneCount;
                }
            }

            // Walks the back-pointers from the full column width. Skip steps carry the default
            // candidate, which the IsValid check filters out.
            for (int zoneCount = bestAreaSumZoneCount, end = columnCount;
                zoneCount > 0 && end > 0;
                )
            {
                AutoZoneGridCandidate chosenCandidate = chosenCandidates[zoneCount, end];
                int nextZoneCount = previousCounts[zoneCount, end];
                int nextEnd = previousEnds[zoneCount, end];

                if (chosenCandidate.IsValid)
                {
                    candidates.Add(chosenCandidate);
                }

                // Stops if a back-pointer leads back to the same cell, so the walk always ends.
                if (nextZoneCount == zoneCount && nextEnd == end)
                {
                    break;
                }

                zoneCount = nextZoneCount;
                end = nextEnd;
            }

            // The walk collects ranges from right to left. Reversing restores column order before
            // the final sort.
            candidates.Reverse();

            // Final order: deepest band first, then nearest lateral zero, then widest.
            candidates.Sort(delegate (AutoZoneGridCandidate left, AutoZoneGridCandidate right)
            {
                return CompareAutoZoneSteppedCandidates(grid, left, right);
            });
            return candidates.Count > 0;
        }

        /// <summary>
        /// Scans one column for runs of Usable cells and keeps the longest. On a tie the first run
        /// found is kept, because a later run never has a smaller start. For example, usable 1 1 0
        /// 1 1 1 gives [3,6). Returns false if the column has no usable cell.
        /// </summary>
        private static bool TryGetLongestAutoZoneVisibleRun(
            AutoZoneVisibilityGrid grid,
            int lateralIndex,
            out int depthStart,
            out int depthEnd)
        {
            // 연속으로 보이는 가장 긴 구간만 사용한다. 중간에 비는 칸이 있으면
            // 그 위/아래가 서로 다른 구간으로 나뉜다.
            depthStart = 0;
            depthEnd = 0;
            if (grid == null || lateralIndex < 0 || lateralIndex >= grid.LateralCount)
            {
                return false;
            }

            int bestStart = 0;
            int bestEnd = 0;
            int currentStart = -1;

            // The extra step at DepthCount acts as a non-usable stopper that closes a run reaching
            // the far edge.
            for (int depthIndex = 0; depthIndex <= grid.DepthCount; depthIndex++)
            {
                bool usable = depthIndex < grid.DepthCount
                    && grid.Usable[lateralIndex, depthIndex];
                if (usable)
                {
                    if (currentStart < 0)
                    {
                        currentStart = depthIndex;
                    }

                    continue;
                }

                if (currentStart >= 0)
                {
                    int currentLength = depthIndex - currentStart;
                    int bestLength = bestEnd - bestStart;
                    if (currentLength > bestLength
                        || (currentLength == bestLength && currentStart < bestStart))
                    {
                        bestStart = currentStart;
                        bestEnd = depthIndex;
                    }

                    currentStart = -1;
                }
            }

            if (bestEnd <= bestStart)
            {
                return false;
            }

            depthStart = bestStart;
            depthEnd = bestEnd;
            return true;
        }

        /// <summary>
        /// Grows the widest unblocked depth range that holds targetDepthIndex. With blocked cells
        /// at 2 and 7 and target 4, the result is [3,7). It fails if the target is out of range or
        /// itself blocked.
        /// </summary>
        private static bool TryGetAutoZoneBackgroundClearRun(
            AutoZoneVisibilityGrid grid,
            int lateralIndex,
            int targetDepthIndex,
            out int depthStart,
            out int depthEnd)
        {
            depthStart = -1;
            depthEnd = -1;
            if (grid == null
                || lateralIndex < 0 || lateralIndex >= grid.LateralCount
                || targetDepthIndex < 0 || targetDepthIndex >= grid.DepthCount
                || grid.BackgroundBlocked[lateralIndex, targetDepthIndex])
            {
                return false;
            }

            int clearStart = targetDepthIndex;
            while (clearStart > 0 && !grid.BackgroundBlocked[lateralIndex, clearStart - 1])
            {
                clearStart--;
            }

            int clearEnd = targetDepthIndex + 1;
            while (clearEnd < grid.DepthCount && !grid.BackgroundBlocked[lateralIndex, clearEnd])
            {
                clearEnd++;
            }

            if (clearEnd <= clearStart)
            {
                return false;
            }

            depthStart = clearStart;
            depthEnd = clearEnd;
            return true;
        }

        /// <summary>
        /// Checks every maximal unblocked run in the column and keeps the one with the largest
        /// overlap with [referenceStart, referenceEnd). Equal overlaps prefer the longer run, and
        /// otherwise the first. For example, with reference [5,10), the runs [0,6) (overlap 1) and
        /// [8,20) (overlap 2) give [8,20).
        /// </summary>
        private static bool TryGetAutoZoneBackgroundClearRunClosestToRange(
            AutoZoneVisibilityGrid grid,
            int lateralIndex,
            int referenceStart,
            int referenceEnd,
            out int depthStart,
            out int depthEnd)
        {
            depthStart = -1;
            depthEnd = -1;
            if (grid == null
                || lateralIndex < 0 || lateralIndex >= grid.LateralCount
                || referenceStart < 0 || referenceEnd <= referenceStart)
            {
                return false;
            }

            int bestOverlap = 0;
            int currentStart = -1;
            // The step at DepthCount is treated as blocked, which closes the final run.
            for (int depthIndex = 0; depthIndex <= grid.DepthCount; depthIndex++)
            {
                bool clear = depthIndex < grid.DepthCount
                    && !grid.BackgroundBlocked[lateralIndex, depthIndex];
                if (clear)
                {
                    if (currentStart < 0)
                    {
                        currentStart = depthIndex;
                    }

                    continue;
                }

                if (currentStart < 0)
                {
                    continue;
                }

                int overlapStart = Math.Max(currentStart, referenceStart);
                int overlapEnd = Math.Min(depthIndex, referenceEnd);
                int overlap = overlapEnd - overlapStart;
                if (overlap > bestOverlap
                    || (overlap == bestOverlap && overlap > 0
                        && depthIndex - currentStart > depthEnd - depthStart))
                {
                    bestOverlap = overlap;
                    depthStart = currentStart;
                    depthEnd = depthIndex;
                }

                currentStart = -1;
            }

            // The outputs are only written when an overlap is positive, so a failure leaves them
            // at -1.
            if (bestOverlap <= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks the columns away from the start chosen by the sign. Each column's clear-run start
        /// is raised to at least the start of the previous kept column, so starts never fall along
        /// the walk. Starts of 2, 1, 4, 3 become 2, 2, 4, 4 as long as each end still exceeds its
        /// start. A disallowed column resets the chain.
        /// </summary>
        private static void ApplyAutoZoneCornerStaircaseEnvelope(
            AutoZoneVisibilityGrid grid,
            int cornerSideSign,
            int[] clearRunStarts,
            int[] clearRunEnds,
            bool[] hasRun,
            int[] runEnds)
        {
            if (grid == null || clearRunStarts == null || clearRunEnds == null
                || hasRun == null || runEnds == null)
            {
                return;
            }

            int previousEnd = -1;
            // A positive sign walks up from column 0, and any other sign walks down from the last
            // column.
            int start = cornerSideSign > 0 ? 0 : grid.LateralCount - 1;
            int step = cornerSideSign > 0 ? 1 : -1;

            while (start >= 0 && start < grid.LateralCount)
            {
                if (!IsAutoZoneLateralCellAllowed(grid, start, cornerSideSign))
                {
                    previousEnd = -1;
                    start += step;
                    continue;
                }

                if (clearRunStarts[start] >= 0)
                {
                    // Starts are only raised, never lowered, so the steps climb in the walking
                    // direction.
                    if (previousEnd >= 0 && clearRunStarts[start] < previousEnd)
                    {
                        clearRunStarts[start] = previousEnd;
                    }

                    // Once the raised start reaches the end, nothing is left. The column is
                    // emptied and drops out of range building.
                    if (clearRunEnds[start] <= clearRunStarts[start])
                    {
                        clearRunStarts[start] = -1;
                        clearRunEnds[start] = -1;
                        hasRun[start] = false;
                    }
                    else
                    {
                        // previousEnd holds the previous kept column's start, not its end.
                        previousEnd = clearRunStarts[start];
                        // runEnds is the end of the visible run. If the raised start is at or past
                        // it, the band no longer covers any of the column's visible cells, so the
                        // column stops counting as its own run.
                        if (hasRun[start] && runEnds[start] <= clearRunStarts[start])
                        {
                            hasRun[start] = false;
                        }
                    }
                }

                start += step;
            }
        }

        /// <summary>
        /// Fails for an invalid or out-of-grid candidate, or if any cell in its rectangle is
        /// background-blocked. The whole rectangle is scanned, not just its edges.
        /// </summary>
        private static bool IsAutoZoneGridCandidateBackgroundClear(
            AutoZoneVisibilityGrid grid,
            AutoZoneGridCandidate candidate)
        {
            if (grid == null || !candidate.IsValid
                || candidate.LateralStart < 0
                || candidate.LateralEnd > grid.LateralCount
                || candidate.DepthStart < 0
                || candidate.DepthEnd > grid.DepthCount)
            {
                return false;
            }

            for (int lateralIndex = candidate.LateralStart;
                lateralIndex < candidate.LateralEnd;
                lateralIndex++)
            {
                for (int depthIndex = candidate.DepthStart;
                    depthIndex < candidate.DepthEnd;
                    depthIndex++)
                {
                    if (grid.BackgroundBlocked[lateralIndex, depthIndex])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Converts cell counts to lengths. It needs at least one cell of depth, the minimum
        /// lateral span and AutoZoneBandMinimumArea. Unlike the primary check,
        /// AutoZoneMinimumDepthSpan is not applied here.
        /// </summary>
        private static bool IsAutoZoneSteppedBandLargeEnough(
            AutoZoneVisibilityGrid grid,
            AutoZoneGridCandidate candidate)
        {
            if (grid == null || !candidate.IsValid)
            {
                return false;
            }

            double depthSpan = candidate.DepthCellCount * grid.CellSize;
            double lateralSpan = candidate.LateralCellCount * grid.CellSize;
            double area = depthSpan * lateralSpan;

            return depthSpan >= grid.CellSize
                && lateralSpan >= AutoZoneMinimumLateralSpan
                && area >= AutoZoneBandMinimumArea;
        }

        /// <summary>
        /// Area in grid units squared, for example 12 cells at CellSize 50 gives 30000. The DP
        /// compares this value against the penalty.
        /// </summary>
        private static double GetAutoZoneGridCandidateArea(
            AutoZoneVisibilityGrid grid,
            AutoZoneGridCandidate candidate)
        {
            if (grid == null || !candidate.IsValid)
            {
                return 0.0;
            }

            return candidate.AreaCellCount * grid.CellSize * grid.CellSize;
        }

        /// <summary>
        /// Sort order: more depth cells first, then nearer lateral zero, then more lateral cells,
        /// then lower lateral start, then lower depth start.
        /// </summary>
        private static int CompareAutoZoneSteppedCandidates(
            AutoZoneVisibilityGrid grid,
            AutoZoneGridCandidate left,
            AutoZoneGridCandidate right)
        {
            if (left.DepthCellCount != right.DepthCellCount)
            {
                return right.DepthCellCount.CompareTo(left.DepthCellCount);
            }

            double leftDistance = GetAutoZoneCandidateCenterDistance(grid, left);
            double rightDistance = GetAutoZoneCandidateCenterDistance(grid, right);
            if (Math.Abs(leftDistance - rightDistance) > 0.001)
            {
                return leftDistance.CompareTo(rightDistance);
            }

            if (left.LateralCellCount != right.LateralCellCount)
            {
                return right.LateralCellCount.CompareTo(left.LateralCellCount);
            }

            if (left.LateralStart != right.LateralStart)
            {
                return left.LateralStart.CompareTo(right.LateralStart);
            }

            return left.DepthStart.CompareTo(right.DepthStart);
        }

        /// <summary>
        /// Compares two sets by total area first. If the totals are within 0.001, the set whose
        /// deepest member has more depth cells wins. A null set counts as empty, and equal sets
        /// return false.
        /// </summary>
        private static bool IsBetterAutoZoneSteppedCandidateSet(
            AutoZoneVisibilityGrid grid,
            List<AutoZoneGridCandidate> candidateSet,
            List<AutoZoneGridCandidate> currentSet)
        {
            double candidateArea = 0.0;
            double currentArea = 0.0;
            int candidateMaxDepth = 0;
            int currentMaxDepth = 0;

            if (candidateSet != null)
            {
                foreach (AutoZoneGridCandidate candidate in candidateSet)
                {
                    candidateArea += GetAutoZoneGridCandidateArea(grid, candidate);
                    candidateMaxDepth = Math.Max(
                        candidateMaxDepth,
                        candidate.DepthCellCount);
                }
            }

            if (currentSet != null)
            {
                foreach (AutoZoneGridCandidate candidate in currentSet)
                {
                    currentArea += GetAutoZoneGridCandidateArea(grid, candidate);
                    currentMaxDepth = Math.Max(
                        currentMaxDepth,
                        candidate.DepthCellCount);
                }
            }

            if (Math.Abs(candidateArea - currentArea) > 0.001)
            {
                return candidateArea > currentArea;
            }

            return candidateMaxDepth > currentMaxDepth;
        }

        /// <summary>
        /// Finds the best rectangle of Usable cells in allowed columns with a histogram search.
        /// heights[d] counts the consecutive qualifying columns ending at the current one, and a
        /// stack per column lists every maximal rectangle. Each rectangle must pass the size check
        /// and beat the current best. Returns false if none qualifies.
        /// </summary>
        private bool TryFindBestAutoZoneGridCandidate(
            AutoZoneVisibilityGrid grid,
            bool isCentralInstall,
            int cornerSideSign,
            bool isPrimary,
            out AutoZoneGridCandidate bestCandidate)
        {
            bestCandidate = default(AutoZoneGridCandidate);
            if (grid == null || grid.DepthCount == 0 || grid.LateralCount == 0)
            {
                return false;
            }

            int[] heights = new int[grid.DepthCount];
            for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
            {
                bool isLateralAllowed =
                    IsAutoZoneLateralCellAllowed(grid, lateralIndex, cornerSideSign);
                for (int depthIndex = 0; depthIndex < grid.DepthCount; depthIndex++)
                {
                    // A disallowed or unusable cell resets the height to 0, which also stops
                    // rectangles from spanning across disallowed columns.
                    heights[depthIndex] =
                        isLateralAllowed && grid.Usable[lateralIndex, depthIndex]
                            ? heights[depthIndex] + 1
                            : 0;
                }

                // The stack holds depth indices whose heights never fall from bottom to top.
                int[] stack = new int[grid.DepthCount];
                int stackCount = 0;
                for (int depthIndex = 0; depthIndex <= grid.DepthCount; depthIndex++)
                {
                    // The zero height at DepthCount pops everything still on the stack, so the
                    // last rectangles are also checked.
                    int currentHeight = depthIndex == grid.DepthCount
                        ? 0
                        : heights[depthIndex];

                    while (stackCount > 0 && heights[stack[stackCount - 1]] > currentHeight)
                    {
                        int heightIndex = stack[--stackCount];
                        int height = heights[heightIndex];
                        // A popped bar spans back to just past the new stack top, or to depth 0 if
                        // the stack is empty. With heights [2,3,1], reaching depth 2 pops index 1,
                        // giving depth [1,2) over 3 columns. It then pops index 0, giving [0,2)
                        // over 2 columns.
                        int depthStart = stackCount == 0
                            ? 0
                            : stack[stackCount - 1] + 1;
                        // The height counts columns, so the rectangle covers the last height
                        // columns up to and including the current one.
                        int lateralStart = lateralIndex + 1 - height;
                        AutoZoneGridCandidate candidate = new AutoZoneGridCandidate(
                            depthStart,
                            depthIndex,
                            lateralStart,
                            lateralIndex + 1);

                        if (IsAutoZoneGridCandidateLargeEnough(grid, candidate, isPrimary)
                            && IsBetterAutoZoneGridCandidate(
                                grid,
                                candidate,
                                bestCandidate,
                                isCentralInstall,
                                isPrimary))
                        {
                            bestCandidate = candidate;
                        }
                    }

                    if (depthIndex < grid.DepthCount)
                    {
                        stack[stackCount++] = depthIndex;
                    }
                }
            }

            return bestCandidate.IsValid;
        }

        /// <summary>
        /// A sign of 0 or below keeps columns whose upper edge is at or below 0, and a positive
        /// sign keeps columns whose lower edge is at or above 0. A column that spans zero, such as
        /// -5..5, is rejected on both sides.
        /// </summary>
        private static bool IsAutoZoneLateralCellAllowed(
            AutoZoneVisibilityGrid grid,
            int lateralIndex,
            int cornerSideSign)
        {
            // 중앙 4방향에서는 모든 좌우 칸을 사용한다. 모서리 설치에서는
            // 실내측 부호 쪽의 칸만 사용한다.
            if (cornerSideSign == 0)
            {
                return true;
            }

            double minimumLateral = grid.GetLateral(lateralIndex);
            double maximumLateral = minimumLateral + grid.CellSize;
            if (cornerSideSign <= 0)
            {
                return maximumLateral <= 0.0;
            }

            return minimumLateral >= 0.0;
        }

        /// <summary>
        /// Secondary candidates only need to be valid. Primary ones must meet both minimum spans,
        /// measured in grid units.
        /// </summary>
        private static bool IsAutoZoneGridCandidateLargeEnough(
            AutoZoneVisibilityGrid grid,
            AutoZoneGridCandidate candidate,
            bool isPrimary)
        {
            if (!candidate.IsValid)
            {
                return false;
            }

            if (!isPrimary)
            {
                return true;
            }

            double depthCoverage = candidate.DepthCellCount * grid.CellSize;
            double lateralCoverage = candidate.LateralCellCount * grid.CellSize;
            return depthCoverage >= AutoZoneMinimumDepthSpan
                && lateralCoverage >= AutoZoneMinimumLateralSpan;
        }

        /// <summary>
        /// Primary ordering is more depth cells, then nearer lateral zero, then more lateral cells.
        /// Secondary ordering is more area, then depth, then width. Both then fall back to centre
        /// distance, lower depth start and lower lateral start. A full tie returns false, so the
        /// first candidate found is kept.
        /// </summary>
        private static bool IsBetterAutoZoneGridCandidate(
            AutoZoneVisibilityGrid grid,
            AutoZoneGridCandidate candidate,
            AutoZoneGridCandidate currentBest,
            bool isCentralInstall,
            bool isPrimary)
        {
            if (!candidate.IsValid)
            {
                return false;
            }

            if (!currentBest.IsValid)
            {
                return true;
            }

            if (isPrimary)
            {
                if (candidate.DepthCellCount != currentBest.DepthCellCount)
                {
                    return candidate.DepthCellCount > currentBest.DepthCellCount;
                }

                double candidateDistance = GetAutoZoneCandidateCenterDistance(grid, candidate);
                double bestDistance = GetAutoZoneCandidateCenterDistance(grid, currentBest);
                if (Math.Abs(candidateDistance - bestDistance) > 0.001)
                {
                    return candidateDistance < bestDistance;
                }

                if (candidate.LateralCellCount != currentBest.LateralCellCount)
                {
                    return candidate.LateralCellCount > currentBest.LateralCellCount;
                }
            }
            else
            {
                if (candidate.AreaCellCount != currentBest.AreaCellCount)
                {
                    return candidate.AreaCellCount > currentBest.AreaCellCount;
                }

                if (candidate.DepthCellCount != currentBest.DepthCellCount)
                {
                    return candidate.DepthCellCount > currentBest.DepthCellCount;
                }

                if (candidate.LateralCellCount != currentBest.LateralCellCount)
                {
                    return candidate.LateralCellCount > currentBest.LateralCellCount;
                }
            }

            double currentDistance = GetAutoZoneCandidateCenterDistance(grid, candidate);
            double bestCurrentDistance = GetAutoZoneCandidateCenterDistance(grid, currentBest);
            if (Math.Abs(currentDistance - bestCurrentDistance) > 0.001)
            {
                return currentDistance < bestCurrentDistance;
            }

            if (candidate.DepthStart != currentBest.DepthStart)
            {
                return candidate.DepthStart < currentBest.DepthStart;
            }

            return candidate.LateralStart < currentBest.LateralStart;
        }

        /// <summary>
        /// Returns 0 when the candidate's lateral span covers 0. Otherwise it returns the distance
        /// from its nearer lateral edge to 0, so edges 20..80 give 20.
        /// </summary>
        private static double GetAutoZoneCandidateCenterDistance(
            AutoZoneVisibilityGrid grid,
            AutoZoneGridCandidate candidate)
        {
            double lateralStart = grid.GetLateral(candidate.LateralStart);
            double lateralEnd = grid.GetLateral(candidate.LateralEnd);
            if (lateralStart <= 0.0 && lateralEnd >= 0.0)
            {
                return 0.0;
            }

            return Math.Min(Math.Abs(lateralStart), Math.Abs(lateralEnd));
        }

        /// <summary>
        /// Marks the rectangle's cells as not Usable. Later histogram searches then skip them, and
        /// repeated calls can yield separate zones. The bounds are not checked beyond IsValid.
        /// </summary>
        private static void RemoveAutoZoneGridCandidate(
            AutoZoneVisibilityGrid grid,
            AutoZoneGridCandidate candidate)
        {
            if (grid == null || !candidate.IsValid)
            {
                return;
            }

            for (int lateralIndex = candidate.LateralStart; lateralIndex < candidate.LateralEnd; lateralIndex++)
            {
                for (int depthIndex = candidate.DepthStart; depthIndex < candidate.DepthEnd; depthIndex++)
                {
                    grid.Usable[lateralIndex, depthIndex] = false;
                }
            }
        }

        /// <summary>
        /// Rejects candidates that touch any blocked cell, then rounds the edges inward to
        /// multiples of AutoZoneRoundUnit, so the rectangle only shrinks. It fails if
        /// rounding leaves no width or depth.
        /// </summary>
        private bool TryCreateAutoZoneSafeRect(
            AutoZoneVisibilityGrid grid,
            AutoZoneGridCandidate candidate,
            out AutoZoneRect zone)
        {
            zone = new AutoZoneRect(0, 0, 0, 0);
            if (grid == null || !candidate.IsValid)
            {
                return false;
            }

            if (!IsAutoZoneGridCandidateBackgroundClear(grid, candidate))
            {
                return false;
            }

            // The half-open cell range maps to edge coordinates, so DepthEnd and LateralEnd give
            // the far edges of the last cells.
            double startDepth = grid.GetDepth(candidate.DepthStart);
            double endDepth = grid.GetDepth(candidate.DepthEnd);
            double startLateral = grid.GetLateral(candidate.LateralStart);
            double endLateral = grid.GetLateral(candidate.LateralEnd);

            double roundedStartDepth = RoundAutoZoneInwardMin(startDepth);
            double roundedEndDepth = RoundAutoZoneInwardMax(endDepth);
            double roundedStartLateral = RoundAutoZoneInwardMin(startLateral);
            double roundedEndLateral = RoundAutoZoneInwardMax(endLateral);
            if (roundedEndDepth <= roundedStartDepth
                || roundedEndLateral <= roundedStartLateral)
            {
                return false;
            }

            zone = CreateAutoZoneRect(
                roundedStartDepth,
                roundedStartLateral,
                roundedEndDepth,
                roundedEndLateral);
            // zone keeps the rectangle that was built even when it is reported invalid.
            if (!zone.IsValid)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rounds up to the next unit, with a 0.0001 tolerance so floating error just above a
        /// multiple does not push the edge a whole unit inward. With unit 10, 30.00005 gives 30 and
        /// 31 gives 40.
        /// </summary>
        private static double RoundAutoZoneInwardMin(double value)
        {
            return Math.Ceiling((value - 0.0001)
                / AutoZoneRoundUnit) * AutoZoneRoundUnit;
        }

        /// <summary>
        /// The mirror of the min case, rounding down. With unit 10, 69.99995 gives 70 and 69 gives
        /// 60.
        /// </summary>
        private static double RoundAutoZoneInwardMax(double value)
        {
            return Math.Floor((value + 0.0001)
                / AutoZoneRoundUnit) * AutoZoneRoundUnit;
        }

        /// <summary>
        /// Builds the text shown when no zone could be made. It lists the target, valid and total
        /// beam counts, projected points, grid size, usable cells, minimum spans and clearance. A
        /// null frame or grid prints zeros, and invariant culture keeps the number format the same
        /// on every locale.
        /// </summary>
        private static string CreateAutoZoneVisibilityNoCandidateMessage(
            AutoZoneBackgroundFrame frame,
            AutoZoneVisibilityGrid grid,
            int usableCellCount,
            string target)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "자동 영역을 만들 수 있는 배경 앞 가시공간이 부족합니다.\n"
                + "영역 기준: 저장 배경\n"
                + "대상: {0}\n"
                + "유효 배경 빔: {1}/{2}개\n"
                + "전방 투영 포인트: {3}개\n"
                + "격자: {4} x {5}, 사용 가능: {6}칸\n"
                + "최소 영역: X {7:0.#}, Y {8:0.#}\n"
                + "배경 여유: {9:0.#}",
                target,
                frame == null ? 0 : frame.ValidDistanceCount,
                frame == null ? 0 : frame.BeamCount,
                frame == null ? 0 : frame.ProjectedPointCount,
                grid == null ? 0 : grid.DepthCount,
                grid == null ? 0 : grid.LateralCount,
                usableCellCount,
                AutoZoneMinimumDepthSpan,
                AutoZoneMinimumLateralSpan,
                AutoZoneBackgroundClearance);
        }

        /// <summary>
        /// Builds the report for zones that were made. frame and grid are read without null checks,
        /// so callers must pass both. candidates and zones are paired by index up to the shorter
        /// list, so they must be in the same order.
        /// </summary>
        private static string CreateAutoZoneVisibilitySummary(
            double degree,
            AutoZoneBackgroundFrame frame,
            AutoZoneVisibilityGrid grid,
            int usableCellCount,
            bool isCentralInstall,
            int cornerSideSign,
            List<AutoZoneGridCandidate> candidates,
            List<AutoZoneRect> zones)
        {
            List<string> lines = new List<string>();
            lines.Add(string.Format(
                CultureInfo.InvariantCulture,
                "영역 기준: 저장 배경\n"
                + "자동 방식: 배경 앞 계단형 가시영역\n"
                + "설치 방식: {0}\n"
                + "각도: {1:0.###}도\n"
                + "배경 빔: {2}/{3}개, 전방 {4}개\n"
                + "격자: {5} x {6}, 칸 {7:0.#}, 사용 가능 {8}칸\n"
                + "배경 여유: {9:0.#}\n"
                + "생성 영역: {10}개",
                isCentralInstall ? "중앙 4방향" : "모서리 4방향",
                degree,
                frame.ValidDistanceCount,
                frame.BeamCount,
                frame.ProjectedPointCount,
                grid.DepthCount,
                grid.LateralCount,
                grid.CellSize,
                usableCellCount,
                AutoZoneBackgroundClearance,
                zones == null ? 0 : zones.Count));

            if (!isCentralInstall)
            {
                // Any sign that is not positive prints -Y.
                string sideText = cornerSideSign > 0 ? "+Y" : "-Y";
                lines.Add("모서리 실내측: " + sideText);
            }

            int zoneCount = candidates == null ? 0 : candidates.Count;
            int safeZoneCount = zones == null ? 0 : zones.Count;
            int displayCount = Math.Min(zoneCount, safeZoneCount);
            for (int index = 0; index < displayCount; index++)
            {
                AutoZoneGridCandidate candidate = candidates[index];
                AutoZoneRect zone = zones[index];
                // Each line shows the candidate's unrounded cell-edge range and the final rounded
                // rectangle, so the effect of rounding inward can be seen.
                lines.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}번: X {1:0.#}~{2:0.#}, Y {3:0.#}~{4:0.#} / X1={5}, Y1={6}, X2={7}, Y2={8}",
                    index + 1,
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
    }
}
