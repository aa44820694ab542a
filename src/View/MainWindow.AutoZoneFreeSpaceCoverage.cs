/*
 * Picks a small set of axis-aligned rectangles on a lateral-by-depth cell grid so that together
 * they cover the grid's target cells, using at most AutoZoneMaximumCount rectangles. The bridge
 * route starts from the caller's valid rectangles. It first adds the best remaining rectangles
 * that contain no blocked cells. If cells are still uncovered, it grows existing rectangles toward
 * them, preferring growth that takes in the fewest blocked cells. The coverage-set route lists
 * blocked-free seed rectangles, prunes and sorts them, and gives each one a bitset over target
 * indexes; a bounded beam search then adds one rectangle per level. Both routes share a
 * remainingTargets array or bitset that coverage steps clear. Summed-area tables answer rectangle
 * counts in constant time.
 */
using System.Windows;
using System;
using System.Linq;
using System.Collections.Generic;

namespace GUI.View
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when the rectangles in candidates cover every target cell.
        /// bestCoveredCellCount always holds the number of distinct target cells covered, and
        /// usesGreenBoxCrossing is set only after the growth phase runs. Rectangles use half-open
        /// ranges [Start, End) on both axes. The outputs are assigned before any early return, so
        /// callers can read them on failure too.
        /// </summary>
        private static bool TryBuildAutoZoneFreeSpaceBridgeCoveragePartition(
            AutoZoneFreeSpaceGrid grid,
            IList<AutoZoneFreeSpaceCandidate> strictCandidates,
            out List<AutoZoneFreeSpaceCandidate> candidates,
            out int bestCoveredCellCount,
            out bool usesGreenBoxCrossing)
        {
            // The valid candidates are copied into a new list, so later Add and in-place
            // replacement never touch the caller's list; a null input gives an empty list, which
            // then fails the check below.
            candidates = strictCandidates == null
                ? new List<AutoZoneFreeSpaceCandidate>()
                : strictCandidates.Where(candidate => candidate.IsValid).ToList();
            bestCoveredCellCount = 0;
            usesGreenBoxCrossing = false;

            // An empty grid or no valid starting rectangle ends the search at once, with zero
            // coverage reported.
            if (grid == null
                || grid.DepthCount <= 0
                || grid.LateralCount <= 0
                || candidates.Count == 0)
            {
                return false;
            }

            // remainingTargets is indexed [lateral, depth] and starts as a copy of grid.Target;
            // MarkAutoZoneFreeSpaceCoverage clears cells in it as rectangles claim them.
            bool[,] remainingTargets = new bool[grid.LateralCount, grid.DepthCount];
            int targetCellCount = 0;
            for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
            {
                for (int depthIndex = 0; depthIndex < grid.DepthCount; depthIndex++)
                {
                    if (!grid.Target[lateralIndex, depthIndex])
                        continue;

                    remainingTargets[lateralIndex, depthIndex] = true;
                    targetCellCount++;
                }
            }
            // A grid with no target cells counts as failure rather than trivial success.
            if (targetCellCount == 0)
                return false;

            // Each cell is counted once even where rectangles overlap, because marking clears a
            // cell the first time. For example, if two rectangles share 3 target cells, the second
            // adds only its other cells.
            foreach (AutoZoneFreeSpaceCandidate candidate in candidates)
                bestCoveredCellCount += MarkAutoZoneFreeSpaceCoverage(grid, remainingTargets, candidate);

            // Gap-filling phase: it adds blocked-free rectangles chosen by target count until all
            // cells are covered, the rectangle cap is reached, or no useful rectangle is left.
            while (candidates.Count < AutoZoneMaximumCount &&
                bestCoveredCellCount < targetCellCount)
            {
                AutoZoneFreeSpaceCandidate supplementalCandidate;
                if (!TryFindAutoZoneFreeSpaceLargestRemainingRectangle(
                        grid,
                        remainingTargets,
                        out supplementalCandidate))
                {
                    break;
                }

                int supplementalCoverage = MarkAutoZoneFreeSpaceCoverage(grid, remainingTargets, supplementalCandidate);
                // A rectangle that claims nothing would repeat forever, so the loop stops here.
                if (supplementalCoverage <= 0)
                    break;

                candidates.Add(supplementalCandidate);
                bestCoveredCellCount += supplementalCoverage;
            }

            // Full coverage without growing any rectangle leaves usesGreenBoxCrossing false.
            if (bestCoveredCellCount == targetCellCount)
                return true;

            // Blocked cells never change, so their prefix table is built once. The
            // remaining-target table is rebuilt every step because marking changes it.
            int[,] blockedPrefix = BuildAutoZoneFreeSpaceCellCountPrefix(grid.Blocked, grid.LateralCount, grid.DepthCount);
            // When there is more than one rectangle, the first is held fixed at first. It is
            // allowed to grow only after no other rectangle can grow.
            int firstMutableCandidateIndex = candidates.Count > 1 ? 1 : 0;
            int expansionStepCount = 0;

            // Each accepted step covers at least one new cell, so the loop ends after
            // targetCellCount steps at most. The explicit step counter also bounds it.
            while (bestCoveredCellCount < targetCellCount && expansionStepCount < targetCellCount)
            {
                int[,] remainingPrefix = BuildAutoZoneFreeSpaceCellCountPrefix(remainingTargets, grid.LateralCount, grid.DepthCount);
                int bestCandidateIndex = -1;
                AutoZoneFreeSpaceCandidate bestExpandedCandidate = default(AutoZoneFreeSpaceCandidate);
                int bestAddedTargetCellCount = 0;
                int bestExpandedBlockedCellCount = 0;
                int bestAddedBlockedCellCount = 0;
                int bestAddedAreaCellCount = 0;

                for (int candidateIndex = firstMutableCandidateIndex; candidateIndex < candidates.Count; candidateIndex++)
                {
                    AutoZoneFreeSpaceCandidate candidate = candidates[candidateIndex];
                    // The blocked cells already inside the rectangle serve as the baseline, so the
                    // blocked cells added by growth can be counted.
                    int originalBlockedCellCount = GetAutoZoneFreeSpaceCellCount(blockedPrefix, candidate);

                    for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
                    {
                        for (int depthIndex = 0; depthIndex < grid.DepthCount; depthIndex++)
                        {
                            if (!remainingTargets[lateralIndex, depthIndex])
                                continue;

                            // Grows the rectangle to the bounding box of itself and this one
                            // uncovered cell. For example, depth [2,5) and lateral [1,3) with the
                            // cell at lateral 6, depth 0 become depth [0,5) and lateral [1,7).
                            AutoZoneFreeSpaceCandidate expandedCandidate = ExpandAutoZoneFreeSpaceCandidate(candidate, depthIndex, lateralIndex);
                            // Every remaining target inside the grown box is newly covered by it,
                            // so this count is exactly the gain. A box with no gain is skipped.
                            int addedTargetCellCount = GetAutoZoneFreeSpaceCellCount(remainingPrefix, expandedCandidate);
                            if (addedTargetCellCount <= 0)
                                continue;

                            int expandedBlockedCellCount = GetAutoZoneFreeSpaceCellCount(blockedPrefix, expandedCandidate);
                            // The grown box contains the original, so the difference cannot be
                            // negative; the clamp keeps it at zero or above in any case.
                            int addedBlockedCellCount = Math.Max(0, expandedBlockedCellCount - originalBlockedCellCount);
                            int addedAreaCellCount = expandedCandidate.AreaCellCount - candidate.AreaCellCount;

                            // A grown box replaces the best one only if the ordering in
                            // IsAutoZoneFreeSpaceBetterBridgeExpansion ranks it higher. Every
                            // uncovered cell is tried for every rectangle that may grow.
                            if (!IsAutoZoneFreeSpaceBetterBridgeExpansion(
                                    candidateIndex,
                                    expandedCandidate,
                                    addedTargetCellCount,
                                    expandedBlockedCellCount,
                                    addedBlockedCellCount,
                                    addedAreaCellCount,
                                    bestCandidateIndex,
                                    bestExpandedCandidate,
                                    bestAddedTargetCellCount,
                                    bestExpandedBlockedCellCount,
                                    bestAddedBlockedCellCount,
                                    bestAddedAreaCellCount))
                            {
                                continue;
                            }

                            bestCandidateIndex = candidateIndex;
                            bestExpandedCandidate = expandedCandidate;
                            bestAddedTargetCellCount = addedTargetCellCount;
                            bestExpandedBlockedCellCount = expandedBlockedCellCount;
                            bestAddedBlockedCellCount = addedBlockedCellCount;
                            bestAddedAreaCellCount = addedAreaCellCount;
                        }
                    }
                }

                // When no rectangle can grow, the first rectangle is released and the pass runs
                // again. If it was already allowed to grow, the partition fails.
                if (bestCandidateIndex < 0)
                {
                    if (firstMutableCandidateIndex > 0)
                    {
                        firstMutableCandidateIndex = 0;
                        continue;
                    }
                    return false;
                }

                // The chosen box is marked against the current remaining cells. These are the
                // cells counted through remainingPrefix, so the result should match
                // bestAddedTargetCellCount.
                int newCoveredCellCount = MarkAutoZoneFreeSpaceCoverage(grid, remainingTargets, bestExpandedCandidate);
                if (newCoveredCellCount <= 0)
                    return false;

                // Growth replaces the rectangle in place, so this phase never adds to the number
                // of rectangles.
                candidates[bestCandidateIndex] = bestExpandedCandidate;
                bestCoveredCellCount += newCoveredCellCount;
                expansionStepCount++;
            }

            // The flag reports whether any final rectangle contains a blocked cell, according to
            // DoesAutoZoneFreeSpaceCandidateContainBlockedCell.
            usesGreenBoxCrossing = candidates.Any(candidate => DoesAutoZoneFreeSpaceCandidateContainBlockedCell(grid, candidate));
            // This is false if the step limit ended the loop before full coverage.
            return bestCoveredCellCount == targetCellCount;
        }

        /// <summary>
        /// Builds a summed-area table with an extra zero row and column: prefix[l, d] counts the
        /// true cells with lateral &lt; l and depth &lt; d. A null array gives an all-zero table.
        /// For example, a 2x2 grid that is all true gives prefix[2,2] = 4 and prefix[1,2] = 2.
        /// </summary>
        private static int[,] BuildAutoZoneFreeSpaceCellCountPrefix(bool[,] cells, int lateralCount, int depthCount)
        {
            int[,] prefix = new int[lateralCount + 1, depthCount + 1];
            if (cells == null)
                return prefix;

            for (int lateralIndex = 1; lateralIndex <= lateralCount; lateralIndex++)
            {
                for (int depthIndex = 1; depthIndex <= depthCount; depthIndex++)
                {
                    // Inclusion-exclusion: the current cell plus the two smaller rectangles, minus
                    // their overlap, which was counted twice.
                    prefix[lateralIndex, depthIndex] =
                        (cells[lateralIndex - 1, depthIndex - 1] ? 1 : 0)
                        + prefix[lateralIndex - 1, depthIndex]
                        + prefix[lateralIndex, depthIndex - 1]
                        - prefix[lateralIndex - 1, depthIndex - 1];
                }
            }

            return prefix;
        }

        /// <summary>
        /// Counts the true cells in a half-open rectangle with four lookups. For lateral [1,3) and
        /// depth [0,2), it is P[3,2] - P[1,2] - P[3,0] + P[1,0]. The rectangle's ends must not
        /// exceed the grid counts the table was built with.
        /// </summary>
        private static int GetAutoZoneFreeSpaceCellCount(int[,] prefix, AutoZoneFreeSpaceCandidate candidate)
        {
            if (prefix == null || !candidate.IsValid)
                return 0;

            return prefix[candidate.LateralEnd, candidate.DepthEnd]
                - prefix[candidate.LateralStart, candidate.DepthEnd]
                - prefix[candidate.LateralEnd, candidate.DepthStart]
                + prefix[candidate.LateralStart, candidate.DepthStart];
        }

        /// <summary>
        /// Returns the smallest rectangle that holds the candidate and the single cell
        /// (lateralIndex, depthIndex). Note that the parameter order is depth before lateral,
        /// matching the constructor's depth-then-lateral arguments.
        /// </summary>
        private static AutoZoneFreeSpaceCandidate ExpandAutoZoneFreeSpaceCandidate(
            AutoZoneFreeSpaceCandidate candidate,
            int depthIndex,
            int lateralIndex)
        {
            return new AutoZoneFreeSpaceCandidate(
                Math.Min(candidate.DepthStart, depthIndex),
                Math.Max(candidate.DepthEnd, depthIndex + 1),
                Math.Min(candidate.LateralStart, lateralIndex),
                Math.Max(candidate.LateralEnd, lateralIndex + 1));
        }

        /// <summary>
        /// Ranks one growth against the best one so far. It prefers fewer blocked cells in the
        /// whole grown box, then fewer newly added blocked cells. Next comes a higher ratio of new
        /// target cells to added area. Then more target cells, less added area, a smaller
        /// DepthStart, and last a lower rectangle index.
        /// </summary>
        private static bool IsAutoZoneFreeSpaceBetterBridgeExpansion(
            int currentCandidateIndex,
            AutoZoneFreeSpaceCandidate currentCandidate,
            int currentAddedTargetCellCount,
            int currentTotalBlockedCellCount,
            int currentAddedBlockedCellCount,
            int currentAddedAreaCellCount,
            int bestCandidateIndex,
            AutoZoneFreeSpaceCandidate bestCandidate,
            int bestAddedTargetCellCount,
            int bestTotalBlockedCellCount,
            int bestAddedBlockedCellCount,
            int bestAddedAreaCellCount)
        {
            // With no best yet, any growth wins.
            if (bestCandidateIndex < 0)
                return true;

            if (currentTotalBlockedCellCount != bestTotalBlockedCellCount)
                return currentTotalBlockedCellCount < bestTotalBlockedCellCount;

            if (currentAddedBlockedCellCount != bestAddedBlockedCellCount)
                return currentAddedBlockedCellCount < bestAddedBlockedCellCount;

            // The ratios are compared by cross-multiplying in long, which avoids division and int
            // overflow; Max(1, ...) keeps a zero area from zeroing the score. For example, 6 cells
            // for 12 area gives 6*6 = 36, against 4 cells for 6 area giving 4*12 = 48, so the
            // current growth loses (0.5 against 0.67).
            long currentScore = (long)currentAddedTargetCellCount * Math.Max(1, bestAddedAreaCellCount);
            long bestScore = (long)bestAddedTargetCellCount * Math.Max(1, currentAddedAreaCellCount);
            if (currentScore != bestScore)
                return currentScore > bestScore;

            if (currentAddedTargetCellCount != bestAddedTargetCellCount)
                return currentAddedTargetCellCount > bestAddedTargetCellCount;

            if (currentAddedAreaCellCount != bestAddedAreaCellCount)
                return currentAddedAreaCellCount < bestAddedAreaCellCount;

            if (currentCandidate.DepthStart != bestCandidate.DepthStart)
                return currentCandidate.DepthStart < bestCandidate.DepthStart;

            return currentCandidateIndex < bestCandidateIndex;
        }

        /// <summary>
        /// Finds a rectangle that starts at depth 0 and holds the sensor's lateral column. Depth
        /// grows one row at a time, and at each depth the lane spreads sideways across columns that
        /// have had no blocked cell so far. It ranks first by depth, then by remaining targets in
        /// the lane, then by width. It returns false when no lane with remaining targets exists.
        /// </summary>
        private static bool TryFindAutoZoneFreeSpacePrimaryRectangle(
            AutoZoneFreeSpaceGrid grid,
            bool[,] remainingTargets,
            out AutoZoneFreeSpaceCandidate candidate)
        {
            candidate = default(AutoZoneFreeSpaceCandidate);
            if (grid == null || remainingTargets == null)
                return false;

            // A return of -1 comes only from a null grid, no columns, or a cell size that is not
            // positive.
            int sensorLateralIndex = FindAutoZoneFreeSpaceSensorLateralIndex(grid);
            if (sensorLateralIndex < 0)
                return false;

            // The column flags accumulate: once a column meets a blocked cell at any depth up to
            // now, it stays blocked, so every lane is blocked-free from depth 0 to the current
            // row.
            bool[] columnBlocked = new bool[grid.LateralCount];
            int[] columnRemainingTargetCellCounts = new int[grid.LateralCount];
            int bestDepthCellCount = -1;
            int bestRemainingTargetCellCount = 0;
            int bestLateralCellCount = 0;

            for (int depthIndex = 0; depthIndex < grid.DepthCount; depthIndex++)
            {
                for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
                {
                    if (grid.Blocked[lateralIndex, depthIndex])
                        columnBlocked[lateralIndex] = true;
                    if (remainingTargets[lateralIndex, depthIndex])
                        columnRemainingTargetCellCounts[lateralIndex]++;
                }

                // Once the sensor's own column is blocked, every deeper rectangle would hold that
                // blocked cell, so the search ends.
                if (columnBlocked[sensorLateralIndex])
                    break;

                // The lane grows left from the sensor column and right from the next column,
                // stopping at the first blocked column on each side.
                int laneStart = sensorLateralIndex;
                while (laneStart > 0 && !columnBlocked[laneStart - 1])
                {
                    laneStart--;
                }

                int laneEnd = sensorLateralIndex + 1;
                while (laneEnd < grid.LateralCount && !columnBlocked[laneEnd])
                {
                    laneEnd++;
                }

                int laneRemainingTargetCellCount = 0;
                for (int lateralIndex = laneStart; lateralIndex < laneEnd; lateralIndex++)
                {
                    laneRemainingTargetCellCount += columnRemainingTargetCellCounts[lateralIndex];
                }
                // A lane with no remaining target cells is not a candidate at this depth.
                if (laneRemainingTargetCellCount <= 0)
                    continue;

                AutoZoneFreeSpaceCandidate candidateForDepth = new AutoZoneFreeSpaceCandidate(
                    0,
                    depthIndex + 1,
                    laneStart,
                    laneEnd);
                if (!candidateForDepth.IsValid)
                    continue;

                // Depth is compared first, then remaining targets, then lateral width; on a full
                // tie the earlier rectangle is kept.
                if (candidateForDepth.DepthCellCount > bestDepthCellCount ||
                    (candidateForDepth.DepthCellCount == bestDepthCellCount && laneRemainingTargetCellCount > bestRemainingTargetCellCount) ||
                    (candidateForDepth.DepthCellCount == bestDepthCellCount &&
                        laneRemainingTargetCellCount == bestRemainingTargetCellCount &&
                        candidateForDepth.LateralCellCount > bestLateralCellCount))
                {
                    candidate = candidateForDepth;
                    bestDepthCellCount = candidateForDepth.DepthCellCount;
                    bestRemainingTargetCellCount = laneRemainingTargetCellCount;
                    bestLateralCellCount = candidateForDepth.LateralCellCount;
                }
            }

            return candidate.IsValid;
        }

        /// <summary>
        /// Same search with no minimum depth, so any rectangle with target cells in it qualifies.
        /// </summary>
        private static bool TryFindAutoZoneFreeSpaceLargestRemainingRectangle(
            AutoZoneFreeSpaceGrid grid,
            bool[,] remainingTargets,
            out AutoZoneFreeSpaceCandidate candidate)
        {
            return TryFindAutoZoneFreeSpaceLargestRemainingRectangle(grid, remainingTargets, 0.0, out candidate);
        }

        /// <summary>
        /// Tries every blocked-free rectangle made of a depth span and a maximal run of unblocked
        /// columns, about DepthCount² × LateralCount column updates. It returns the best by
        /// IsAutoZoneFreeSpaceBetterRemainingRectangle among those at least minimumDepth deep in
        /// grid units.
        /// </summary>
        private static bool TryFindAutoZoneFreeSpaceLargestRemainingRectangle(
            AutoZoneFreeSpaceGrid grid,
            bool[,] remainingTargets,
            double minimumDepth,
            out AutoZoneFreeSpaceCandidate candidate)
        {
            candidate = default(AutoZoneFreeSpaceCandidate);
            if (grid == null || remainingTargets == null)
                return false;

            int bestTargetCellCount = 0;

            for (int depthStart = 0; depthStart < grid.DepthCount; depthStart++)
            {
                // Column state restarts for each starting depth, since blocked flags and counts
                // are taken over [depthStart, depthIndex].
                bool[] columnBlocked = new bool[grid.LateralCount];
                int[] columnTargetCellCounts = new int[grid.LateralCount];

                for (int depthIndex = depthStart; depthIndex < grid.DepthCount; depthIndex++)
                {
                    for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
                    {
                        if (grid.Blocked[lateralIndex, depthIndex])
                            columnBlocked[lateralIndex] = true;
                        if (remainingTargets[lateralIndex, depthIndex])
                            columnTargetCellCounts[lateralIndex]++;
                    }

                    int laneStart = 0;
                    int laneTargetCellCount = 0;
                    // laneEnd == LateralCount acts as a closing boundary, so a run that reaches
                    // the right edge is still checked.
                    for (int laneEnd = 0; laneEnd <= grid.LateralCount; laneEnd++)
                    {
                        if (laneEnd < grid.LateralCount && !columnBlocked[laneEnd])
                        {
                            laneTargetCellCount += columnTargetCellCounts[laneEnd];
                            continue;
                        }

                        if (laneTargetCellCount > 0)
                        {
                            AutoZoneFreeSpaceCandidate laneCandidate = new AutoZoneFreeSpaceCandidate(
                                depthStart,
                                depthIndex + 1,
                                laneStart,
                                laneEnd);

                            // minimumDepth is measured in grid units: depth cells times CellSize.
                            // For example, 5 cells at a CellSize of 100 gives 500.
                            if (laneCandidate.IsValid &&
                                laneCandidate.DepthCellCount * grid.CellSize >= minimumDepth &&
                                IsAutoZoneFreeSpaceBetterRemainingRectangle(
                                    laneCandidate,
                                    laneTargetCellCount,
                                    candidate,
                                    bestTargetCellCount))
                            {
                                candidate = laneCandidate;
                                bestTargetCellCount = laneTargetCellCount;
                            }
                        }

                        // The next run starts after the blocked column that closed this one.
                        laneStart = laneEnd + 1;
                        laneTargetCellCount = 0;
                    }
                }
            }

            return candidate.IsValid;
        }

        /// <summary>
        /// Ranks by more remaining target cells, then more depth cells, then larger area, then the
        /// smaller DepthStart, then the smaller LateralStart. An invalid best always loses.
        /// </summary>
        private static bool IsAutoZoneFreeSpaceBetterRemainingRectangle(
            AutoZoneFreeSpaceCandidate current,
            int currentTargetCellCount,
            AutoZoneFreeSpaceCandidate best,
            int bestTargetCellCount)
        {
            if (!best.IsValid)
                return true;
            if (currentTargetCellCount != bestTargetCellCount)
                return currentTargetCellCount > bestTargetCellCount;
            if (current.DepthCellCount != best.DepthCellCount)
                return current.DepthCellCount > best.DepthCellCount;
            if (current.AreaCellCount != best.AreaCellCount)
                return current.AreaCellCount > best.AreaCellCount;
            if (current.DepthStart != best.DepthStart)
                return current.DepthStart < best.DepthStart;
            return current.LateralStart < best.LateralStart;
        }

        /// <summary>
        /// Clears the still-set target cells inside the rectangle in the caller's array and returns
        /// how many it cleared. A second call with the same rectangle returns 0, and an invalid
        /// rectangle or null input also returns 0.
        /// </summary>
        private static int MarkAutoZoneFreeSpaceCoverage(
            AutoZoneFreeSpaceGrid grid,
            bool[,] remainingTargets,
            AutoZoneFreeSpaceCandidate candidate)
        {
            if (grid == null || remainingTargets == null || !candidate.IsValid)
                return 0;

            int markedCellCount = 0;
            for (int lateralIndex = candidate.LateralStart; lateralIndex < candidate.LateralEnd; lateralIndex++)
            {
                for (int depthIndex = candidate.DepthStart; depthIndex < candidate.DepthEnd; depthIndex++)
                {
                    if (!remainingTargets[lateralIndex, depthIndex])
                        continue;

                    remainingTargets[lateralIndex, depthIndex] = false;
                    markedCellCount++;
                }
            }
            return markedCellCount;
        }

        /// <summary>
        /// Returns the column holding lateral coordinate 0, clamped into the grid. With
        /// LateralOrigin -1000 and CellSize 100, floor(10) = 10. With an origin of +50, floor(-0.5)
        /// = -1 is clamped to 0.
        /// </summary>
        private static int FindAutoZoneFreeSpaceSensorLateralIndex(AutoZoneFreeSpaceGrid grid)
        {
            if (grid == null || grid.LateralCount <= 0 || grid.CellSize <= 0.0)
                return -1;

            int index = (int)Math.Floor((0.0 - grid.LateralOrigin) / grid.CellSize);
            return Math.Max(0, Math.Min(grid.LateralCount - 1, index));
        }

        /// <summary>
        /// Beam search over precomputed coverage rectangles. The root may start from the primary
        /// sensor-anchored rectangle; each level then adds one rectangle that covers new targets,
        /// keeping the best AutoZoneFreeSpaceCoverageSearchStateLimit states. It returns true only
        /// on full coverage within AutoZoneMaximumCount rectangles. Otherwise it returns false,
        /// with the best partial set in the outputs, if any state exists.
        /// </summary>
        private static bool TryFindAutoZoneFreeSpaceCoverageSet(
            AutoZoneFreeSpaceGrid grid,
            List<AutoZoneFreeSpaceCell> targetCells,
            out List<AutoZoneFreeSpaceCandidate> candidates,
            out int bestCoveredCellCount)
        {
            candidates = new List<AutoZoneFreeSpaceCandidate>();
            bestCoveredCellCount = 0;

            List<AutoZoneFreeSpaceCoverageCandidate> coverageCandidates;
            List<int>[] candidateIndexesByTarget;
            if (!TryBuildAutoZoneFreeSpaceCoverageCandidates(
                    grid,
                    targetCells,
                    out coverageCandidates,
                    out candidateIndexesByTarget))
            {
                return false;
            }

            int targetCellCount = targetCells.Count;
            // One ulong holds 64 target flags, so the count is rounded up. For example, 130
            // targets need 3 words.
            int bitsetLength = (targetCellCount + 63) / 64;
            int primaryCandidateIndex = FindAutoZoneFreeSpacePrimaryCandidate(grid, coverageCandidates);
            ulong[] rootCoveredBits = new ulong[bitsetLength];
            List<int> rootCandidateIndexes = new List<int>();
            int rootCoveredCellCount = 0;

            if (primaryCandidateIndex >= 0)
            {
                // The primary rectangle's bits are copied, so later ORs into the root never change
                // the stored candidate.
                Array.Copy(coverageCandidates[primaryCandidateIndex].TargetBits, rootCoveredBits, bitsetLength);
                rootCandidateIndexes.Add(primaryCandidateIndex);
                rootCoveredCellCount = coverageCandidates[primaryCandidateIndex].TargetCellCount;
            }

            List<AutoZoneFreeSpaceCoverageSearchState> states = new List<AutoZoneFreeSpaceCoverageSearchState>
            {
                new AutoZoneFreeSpaceCoverageSearchState(rootCoveredBits, rootCoveredCellCount, rootCandidateIndexes)
            };

            // depth equals the rectangle count in every state at this level, since each expansion
            // adds exactly one. The full-coverage check comes before the cap check, so a state
            // that reaches full coverage with the maximum count is still accepted.
            for (int depth = rootCandidateIndexes.Count; depth <= AutoZoneMaximumCount; depth++)
            {
                AutoZoneFreeSpaceCoverageSearchState completedState =
                    states.FirstOrDefault(state => state.CoveredCellCount == targetCellCount);
                if (completedState != null)
                {
                    bestCoveredCellCount = targetCellCount;
                    candidates = completedState.CandidateIndexes
                        .Select(index => coverageCandidates[index].Bounds)
                        .ToList();
                    return true;
                }

                if (depth >= AutoZoneMaximumCount)
                    break;

                List<AutoZoneFreeSpaceCoverageSearchState> nextStates =
                    new List<AutoZoneFreeSpaceCoverageSearchState>();

                foreach (AutoZoneFreeSpaceCoverageSearchState state in states)
                {
                    // Only rectangles that add at least one uncovered target produce a child
                    // state, whatever GetAutoZoneFreeSpaceCoverageChoices returns.
                    IEnumerable<int> candidateChoices = GetAutoZoneFreeSpaceCoverageChoices(
                        state,
                        coverageCandidates,
                        candidateIndexesByTarget,
                        targetCellCount);

                    foreach (int candidateIndex in candidateChoices)
                    {
                        AutoZoneFreeSpaceCoverageCandidate coverageCandidate = coverageCandidates[candidateIndex];
                        int newCoverageCount = CountAutoZoneFreeSpaceNewCoverage(state.CoveredBits, coverageCandidate.TargetBits);
                        if (newCoverageCount <= 0)
                            continue;

                        // Each child gets its own bitset and index list, so sibling states never
                        // share mutable data.
                        ulong[] nextCoveredBits = new ulong[bitsetLength];
                        for (int bitsetIndex = 0; bitsetIndex < bitsetLength; bitsetIndex++)
                        {
                            nextCoveredBits[bitsetIndex] = state.CoveredBits[bitsetIndex] | coverageCandidate.TargetBits[bitsetIndex];
                        }

                        List<int> nextCandidateIndexes = new List<int>(state.CandidateIndexes) { candidateIndex };
                        nextStates.Add(new AutoZoneFreeSpaceCoverageSearchState(
                            nextCoveredBits,
                            state.CoveredCellCount + newCoverageCount,
                            nextCandidateIndexes));
                    }
                }

                // If no state can grow, deeper levels cannot help.
                if (nextStates.Count == 0)
                    break;

                // Pruning keeps the states with the most covered cells, breaking ties by fewer
                // rectangles; this bounds the work per level.
                states = nextStates
                    .OrderByDescending(state => state.CoveredCellCount)
                    .ThenBy(state => state.CandidateIndexes.Count)
                    .Take(AutoZoneFreeSpaceCoverageSearchStateLimit)
                    .ToList();
            }

            // After a failed search, the outputs report the highest partial coverage seen at the
            // last kept level.
            AutoZoneFreeSpaceCoverageSearchState bestState =
                states.OrderByDescending(state => state.CoveredCellCount).FirstOrDefault();
            if (bestState != null)
            {
                bestCoveredCellCount = bestState.CoveredCellCount;
                candidates = bestState.CandidateIndexes
                    .Select(index => coverageCandidates[index].Bounds)
                    .ToList();
            }

            // Reaching here means no state covered every target, even if partial results were
            // written.
            return false;
        }

        /// <summary>
        /// Builds the rectangle pool for the beam search. It maps each target cell to its index,
        /// lists blocked-free seed rectangles, and sorts and prunes them. Each kept seed that holds
        /// a target becomes a bitset plus a reverse index from target to rectangles. It succeeds
        /// only if every target index is reachable by at least one rectangle.
        /// </summary>
        private static bool TryBuildAutoZoneFreeSpaceCoverageCandidates(
            AutoZoneFreeSpaceGrid grid,
            List<AutoZoneFreeSpaceCell> targetCells,
            out List<AutoZoneFreeSpaceCoverageCandidate> coverageCandidates,
            out List<int>[] candidateIndexesByTarget)
        {
            coverageCandidates = new List<AutoZoneFreeSpaceCoverageCandidate>();
            candidateIndexesByTarget = null;
            if (grid == null || targetCells == null || targetCells.Count == 0)
                return false;

            // -1 marks a cell that is not a target. If targetCells lists the same cell twice, the
            // later index overwrites the earlier one, so the earlier index gets no rectangles and
            // the final check fails.
            int[,] targetIndexByCell = new int[grid.LateralCount, grid.DepthCount];
            for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
            {
                for (int depthIndex = 0; depthIndex < grid.DepthCount; depthIndex++)
                {
                    targetIndexByCell[lateralIndex, depthIndex] = -1;
                }
            }

            for (int targetIndex = 0; targetIndex < targetCells.Count; targetIndex++)
            {
                AutoZoneFreeSpaceCell targetCell = targetCells[targetIndex];
                // Target cell indexes must lie inside the grid, or the array access throws.
                targetIndexByCell[targetCell.LateralIndex, targetCell.DepthIndex] = targetIndex;
            }

            List<AutoZoneFreeSpaceCoverageSeed> seeds = BuildAutoZoneFreeSpaceCoverageSeeds(grid);
            if (seeds.Count == 0)
                return false;

            // Sorting comes first because selection keeps the first
            // AutoZoneFreeSpaceCoverageGlobalCandidateLimit seeds in this order.
            seeds.Sort(CompareAutoZoneFreeSpaceCoverageSeeds);
            List<AutoZoneFreeSpaceCoverageSeed> seededCandidates = SelectAutoZoneFreeSpaceCoverageSeeds(grid, seeds);
            EnsureAutoZoneFreeSpaceCoverageSeedReachability(targetCells, seeds, seededCandidates);
            if (seededCandidates.Count == 0)
                return false;

            candidateIndexesByTarget = new List<int>[targetCells.Count];
            for (int targetIndex = 0; targetIndex < candidateIndexesByTarget.Length; targetIndex++)
            {
                candidateIndexesByTarget[targetIndex] = new List<int>();
            }

            int bitsetLength = (targetCells.Count + 63) / 64;
            foreach (AutoZoneFreeSpaceCoverageSeed seed in seededCandidates)
            {
                ulong[] targetBits = new ulong[bitsetLength];
                List<int> candidateTargetIndexes = new List<int>();
                AutoZoneFreeSpaceCandidate bounds = seed.Bounds;

                for (int lateralIndex = bounds.LateralStart; lateralIndex < bounds.LateralEnd; lateralIndex++)
                {
                    for (int depthIndex = bounds.DepthStart; depthIndex < bounds.DepthEnd; depthIndex++)
                    {
                        int targetIndex = targetIndexByCell[lateralIndex, depthIndex];
                        if (targetIndex < 0)
                            continue;

                        // Sets the target's bit. For example, target 70 goes to word 1, bit 6.
                        targetBits[targetIndex / 64] |= 1UL << (targetIndex % 64);
                        candidateTargetIndexes.Add(targetIndex);
                    }
                }

                if (candidateTargetIndexes.Count == 0)
                    continue;

                // The new rectangle's index is the list count before Add, which is what the
                // reverse index records.
                int coverageCandidateIndex = coverageCandidates.Count;
                coverageCandidates.Add(new AutoZoneFreeSpaceCoverageCandidate(
                    bounds,
                    targetBits,
                    candidateTargetIndexes.Count));

                foreach (int targetIndex in candidateTargetIndexes)
                {
                    candidateIndexesByTarget[targetIndex].Add(coverageCandidateIndex);
                }
            }

            // Every target needs at least one rectangle, or full coverage is impossible from the
            // start.
            return coverageCandidates.Count > 0
                && candidateIndexesByTarget.All(indexes => indexes.Count > 0);
        }

        /// <summary>
        /// Among rectangles that cover targets, start at depth 0 and span lateral 0, this picks the
        /// deepest, then the widest, then the one covering most targets. It returns -1 if there is
        /// none. OrderBy is stable, so a full tie keeps the lowest index.
        /// </summary>
        private static int FindAutoZoneFreeSpacePrimaryCandidate(
            AutoZoneFreeSpaceGrid grid,
            IList<AutoZoneFreeSpaceCoverageCandidate> coverageCandidates)
        {
            if (grid == null || coverageCandidates == null)
                return -1;

            return Enumerable.Range(0, coverageCandidates.Count)
                .Where(index =>
                {
                    AutoZoneFreeSpaceCoverageCandidate candidate = coverageCandidates[index];
                    return candidate.TargetCellCount > 0
                        && IsAutoZoneFreeSpaceSensorAnchorCandidate(grid, candidate.Bounds);
                })
                .OrderByDescending(index => coverageCandidates[index].Bounds.DepthCellCount)
                .ThenByDescending(index => coverageCandidates[index].Bounds.LateralCellCount)
                .ThenByDescending(index => coverageCandidates[index].TargetCellCount)
                .DefaultIfEmpty(-1)
                .First();
        }

        /// <summary>
        /// Lists seed rectangles much like the largest-remaining search, but counts all grid.Target
        /// cells rather than remaining ones. Each maximal run of unblocked columns is trimmed at
        /// both ends to the columns that hold targets in the depth span. Depth is not trimmed.
        /// </summary>
        private static List<AutoZoneFreeSpaceCoverageSeed> BuildAutoZoneFreeSpaceCoverageSeeds(AutoZoneFreeSpaceGrid grid)
        {
            List<AutoZoneFreeSpaceCoverageSeed> seeds = new List<AutoZoneFreeSpaceCoverageSeed>();
            if (grid == null)
                return seeds;

            for (int depthStart = 0; depthStart < grid.DepthCount; depthStart++)
            {
                int[] columnTargetCellCounts = new int[grid.LateralCount];
                bool[] columnBlocked = new bool[grid.LateralCount];

                for (int depthEnd = depthStart; depthEnd < grid.DepthCount; depthEnd++)
                {
                    for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
                    {
                        if (grid.Blocked[lateralIndex, depthEnd])
                            columnBlocked[lateralIndex] = true;
                        if (grid.Target[lateralIndex, depthEnd])
                            columnTargetCellCounts[lateralIndex]++;
                    }

                    int lateralStart = 0;
                    int regionTargetCellCount = 0;

                    for (int lateralEnd = 0; lateralEnd <= grid.LateralCount; lateralEnd++)
                    {
                        bool isPassableColumn = lateralEnd < grid.LateralCount && !columnBlocked[lateralEnd];
                        if (isPassableColumn)
                        {
                            regionTargetCellCount += columnTargetCellCounts[lateralEnd];
                            continue;
                        }

                        if (regionTargetCellCount > 0)
                        {
                            int candidateLateralStart = lateralStart;
                            int candidateLateralEnd = lateralEnd;
                            // Trimming example: a run [2,7) whose columns 2 and 6 hold no targets
                            // becomes [3,6). The trimmed columns held zero targets, so
                            // regionTargetCellCount stays accurate.
                            while (candidateLateralStart < candidateLateralEnd &&
                                columnTargetCellCounts[candidateLateralStart] == 0)
                            {
                                candidateLateralStart++;
                            }
                            while (candidateLateralEnd > candidateLateralStart &&
                                columnTargetCellCounts[candidateLateralEnd - 1] == 0)
                            {
                                candidateLateralEnd--;
                            }

                            AutoZoneFreeSpaceCandidate candidate = new AutoZoneFreeSpaceCandidate(
                                depthStart,
                                depthEnd + 1,
                                candidateLateralStart,
                                candidateLateralEnd);
                            if (candidate.IsValid)
                                seeds.Add(new AutoZoneFreeSpaceCoverageSeed(candidate, regionTargetCellCount));
                        }

                        lateralStart = lateralEnd + 1;
                        regionTargetCellCount = 0;
                    }
                }
            }

            return seeds;
        }

        /// <summary>
        /// Sort order: more target cells first, then smaller area, then more depth cells, more
        /// lateral cells, smaller DepthStart and smaller LateralStart, so equal seeds still get a
        /// fixed order.
        /// </summary>
        private static int CompareAutoZoneFreeSpaceCoverageSeeds(
            AutoZoneFreeSpaceCoverageSeed left,
            AutoZoneFreeSpaceCoverageSeed right)
        {
            int comparison = right.TargetCellCount.CompareTo(left.TargetCellCount);
            if (comparison != 0)
                return comparison;

            comparison = left.Bounds.AreaCellCount.CompareTo(right.Bounds.AreaCellCount);
            if (comparison != 0)
                return comparison;

            comparison = right.Bounds.DepthCellCount.CompareTo(left.Bounds.DepthCellCount);
            if (comparison != 0)
                return comparison;

            comparison = right.Bounds.LateralCellCount.CompareTo(left.Bounds.LateralCellCount);
            if (comparison != 0)
                return comparison;

            comparison = left.Bounds.DepthStart.CompareTo(right.Bounds.DepthStart);
            if (comparison != 0)
                return comparison;

            return left.Bounds.LateralStart.CompareTo(right.Bounds.LateralStart);
        }

        /// <summary>
        /// Keeps a sorted seed if it is among the first global-limit seeds, if any of its four
        /// edges is shared by fewer than AutoZoneFreeSpaceCoverageBoundaryCandidateLimit seeds kept
        /// so far, or if it is sensor-anchored. The edge counters count only kept seeds, so each
        /// edge position keeps a few seeds even far down the sorted list.
        /// </summary>
        private static List<AutoZoneFreeSpaceCoverageSeed> SelectAutoZoneFreeSpaceCoverageSeeds(
            AutoZoneFreeSpaceGrid grid,
            List<AutoZoneFreeSpaceCoverageSeed> seeds)
        {
            List<AutoZoneFreeSpaceCoverageSeed> selected = new List<AutoZoneFreeSpaceCoverageSeed>();
            if (grid == null || seeds == null || seeds.Count == 0)
                return selected;

            int[] depthStartCounts = new int[grid.DepthCount];
            int[] depthEndCounts = new int[grid.DepthCount];
            int[] lateralStartCounts = new int[grid.LateralCount];
            int[] lateralEndCounts = new int[grid.LateralCount];

            for (int seedIndex = 0; seedIndex < seeds.Count; seedIndex++)
            {
                AutoZoneFreeSpaceCoverageSeed seed = seeds[seedIndex];
                AutoZoneFreeSpaceCandidate bounds = seed.Bounds;
                // End is exclusive, so the last covered row and column are End - 1; this keeps the
                // indexes inside the count arrays.
                int finalDepthIndex = bounds.DepthEnd - 1;
                int finalLateralIndex = bounds.LateralEnd - 1;
                bool shouldKeepGlobal = seedIndex < AutoZoneFreeSpaceCoverageGlobalCandidateLimit;
                bool shouldKeepExtremity =
                    depthStartCounts[bounds.DepthStart] < AutoZoneFreeSpaceCoverageBoundaryCandidateLimit
                    || depthEndCounts[finalDepthIndex] < AutoZoneFreeSpaceCoverageBoundaryCandidateLimit
                    || lateralStartCounts[bounds.LateralStart] < AutoZoneFreeSpaceCoverageBoundaryCandidateLimit
                    || lateralEndCounts[finalLateralIndex] < AutoZoneFreeSpaceCoverageBoundaryCandidateLimit;
                bool shouldKeepSensorAnchor = IsAutoZoneFreeSpaceSensorAnchorCandidate(grid, bounds);
                if (!shouldKeepGlobal && !shouldKeepExtremity && !shouldKeepSensorAnchor)
                    continue;

                selected.Add(seed);
                depthStartCounts[bounds.DepthStart]++;
                depthEndCounts[finalDepthIndex]++;
                lateralStartCounts[bounds.LateralStart]++;
                lateralEndCounts[finalLateralIndex]++;
            }

            return selected;
        }

        /// <summary>
        /// A rectangle is sensor-anchored when it starts at depth 0 and the lateral coordinates
        /// GetLateral gives for its start and end edges enclose 0, with either edge allowed to
        /// equal 0.
        /// </summary>
        private static bool IsAutoZoneFreeSpaceSensorAnchorCandidate(
            AutoZoneFreeSpaceGrid grid,
            AutoZoneFreeSpaceCandidate candidate)
        {
            if (grid == null || !candidate.IsValid || candidate.DepthStart != 0)
                return false;

            double minLateral = grid.GetLateral(candidate.LateralStart);
            double maxLateral = grid.GetLateral(candidate.LateralEnd);
            return minLateral <= 0.0 && maxLateral >= 0.0;
        }
    }
}
