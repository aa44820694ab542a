/*
 * Splits the grid's target cells into a small number of rectangular zones that avoid blocked
 * cells, and supports a bitset search that picks coverage candidates. The main path builds one
 * group bounding every target cell, then runs a beam search in which each step splits one group
 * that still contains blocked cells. The splits are cut lines placed just before and just after
 * each blocked cell, and each zone is the half-open bounding box of its cells. A recursive
 * splitter offers a second route with an exact zone budget. When coverage fails, a text report
 * lists the chosen rectangles and the largest uncovered clusters of target cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace GUI.View
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Number of partition states kept after each beam-search level; the rest are dropped after
        /// ranking.
        /// </summary>
        private const int AutoZoneFreeSpacePartitionBeamWidth = 12;
        /// <summary>
        /// Upper bound on how many candidate indexes one coverage-search node returns as branches.
        /// </summary>
        private const int AutoZoneFreeSpaceCoverageSearchBranchLimit = 24;

        /// <summary>
        /// Adds seeds to selectedSeeds so that every target cell lying inside some seed's bounds is
        /// inside at least one selected seed. Bounds are half-open: a cell matches when Start &lt;=
        /// index &lt; End on both axes.
        /// </summary>
        private static void EnsureAutoZoneFreeSpaceCoverageSeedReachability(
            IList<AutoZoneFreeSpaceCell> targetCells,
            IList<AutoZoneFreeSpaceCoverageSeed> allSeeds,
            List<AutoZoneFreeSpaceCoverageSeed> selectedSeeds)
        {
            // Any null list makes the method do nothing and leaves selectedSeeds as it was.
            if (targetCells == null ||
                allSeeds == null ||
                selectedSeeds == null)
            {
                return;
            }

            foreach (AutoZoneFreeSpaceCell cell in targetCells)
            {
                bool alreadyCovered = false;
                // selectedSeeds grows inside this loop, so a seed added for an earlier cell also
                // counts as cover for the cells after it.
                foreach (AutoZoneFreeSpaceCoverageSeed selectedSeed in selectedSeeds)
                {
                    AutoZoneFreeSpaceCandidate selectedBounds = selectedSeed.Bounds;
                    if (cell.DepthIndex >= selectedBounds.DepthStart &&
                        cell.DepthIndex < selectedBounds.DepthEnd &&
                        cell.LateralIndex >= selectedBounds.LateralStart &&
                        cell.LateralIndex < selectedBounds.LateralEnd)
                    {
                        alreadyCovered = true;
                        break;
                    }
                }

                if (alreadyCovered)
                {
                    continue;
                }

                // Takes the first seed in allSeeds order that contains the cell. If no seed
                // contains it, the cell stays uncovered and nothing is added. The added seed
                // cannot already be selected, because a selected seed containing the cell would
                // have skipped it above.
                foreach (AutoZoneFreeSpaceCoverageSeed candidateSeed in allSeeds)
                {
                    AutoZoneFreeSpaceCandidate candidateBounds = candidateSeed.Bounds;
                    if (cell.DepthIndex >= candidateBounds.DepthStart &&
                        cell.DepthIndex < candidateBounds.DepthEnd &&
                        cell.LateralIndex >= candidateBounds.LateralStart &&
                        cell.LateralIndex < candidateBounds.LateralEnd)
                    {
                        selectedSeeds.Add(candidateSeed);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the uncovered target with the fewest candidates still unchosen, which keeps the
        /// search branching low. It returns -1 both when every target is covered and when some
        /// uncovered target has no unchosen candidate left, so callers cannot tell these two cases
        /// apart from the result.
        /// </summary>
        private static int FindAutoZoneFreeSpaceCoveragePivot(
            AutoZoneFreeSpaceCoverageSearchState state,
            List<int>[] candidateIndexesByTarget,
            int targetCellCount)
        {
            if (state == null || candidateIndexesByTarget == null)
            {
                return -1;
            }

            // The strict less-than comparison below keeps the lowest target index when counts tie.
            int pivotTargetIndex = -1;
            int pivotCandidateCount = int.MaxValue;
            for (int targetIndex = 0; targetIndex < targetCellCount; targetIndex++)
            {
                if (IsAutoZoneFreeSpaceTargetCovered(state.CoveredBits, targetIndex))
                {
                    continue;
                }

                // Example: target 3 lists candidates {2, 5, 7} and the state has already chosen 5,
                // so selectableCount is 2.
                int selectableCount = 0;
                foreach (int candidateIndex in candidateIndexesByTarget[targetIndex])
                {
                    if (!state.CandidateIndexes.Contains(candidateIndex))
                    {
                        selectableCount++;
                    }
                }

                // An uncovered target with no candidate left cannot be covered on this branch, so
                // the scan stops at once.
                if (selectableCount == 0)
                {
                    return -1;
                }

                if (selectableCount < pivotCandidateCount)
                {
                    pivotCandidateCount = selectableCount;
                    pivotTargetIndex = targetIndex;
                }
            }

            return pivotTargetIndex;
        }

        /// <summary>
        /// Returns up to AutoZoneFreeSpaceCoverageSearchBranchLimit candidate indexes to try next
        /// from this state. Each one adds at least one newly covered target.
        /// </summary>
        private static List<int> GetAutoZoneFreeSpaceCoverageChoices(
            AutoZoneFreeSpaceCoverageSearchState state,
            List<AutoZoneFreeSpaceCoverageCandidate> coverageCandidates,
            List<int>[] candidateIndexesByTarget,
            int targetCellCount)
        {
            var choices = new List<KeyValuePair<int, int>>();
            if (state == null || coverageCandidates == null)
            {
                return new List<int>();
            }

            // If a pivot target exists, only the candidates covering it are considered, because
            // one of them must be chosen eventually. With -1, every candidate is scanned.
            int pivotTargetIndex = FindAutoZoneFreeSpaceCoveragePivot(
                state,
                candidateIndexesByTarget,
                targetCellCount);
            IEnumerable<int> exposureCandidateIndexes = pivotTargetIndex >= 0
                ? candidateIndexesByTarget[pivotTargetIndex]
                : Enumerable.Range(0, coverageCandidates.Count);
            foreach (int candidateIndex in exposureCandidateIndexes)
            {
                if (state.CandidateIndexes.Contains(candidateIndex))
                {
                    continue;
                }

                ulong[] candidateTargetBits = coverageCandidates[candidateIndex].TargetBits;
                // gain is the number of targets this candidate covers that the state does not
                // cover yet. Candidates with zero gain are left out.
                int gain = CountAutoZoneFreeSpaceNewCoverage(state.CoveredBits, candidateTargetBits);
                if (gain > 0)
                {
                    choices.Add(new KeyValuePair<int, int>(candidateIndex, gain));
                }
            }

            // Sorts by gain, highest first, then by the candidate's total target count. OrderBy is
            // stable, so full ties keep their scan order before the list is cut to the branch
            // limit.
            return choices
                .OrderByDescending(choice => choice.Value)
                .ThenByDescending(choice => coverageCandidates[choice.Key].TargetCellCount)
                .Take(AutoZoneFreeSpaceCoverageSearchBranchLimit)
                .Select(choice => choice.Key)
                .ToList();
        }

        /// <summary>
        /// Targets are packed 64 per ulong word. Example: target 70 is bit 6 of word 1. An index
        /// outside the array, or a null array, reads as not covered.
        /// </summary>
        private static bool IsAutoZoneFreeSpaceTargetCovered(
            ulong[] coveredBits,
            int targetIndex)
        {
            if (coveredBits == null || targetIndex < 0 ||
                targetIndex / 64 >= coveredBits.Length)
            {
                return false;
            }

            return (coveredBits[targetIndex / 64] & (1UL << (targetIndex % 64))) != 0UL;
        }

        /// <summary>
        /// Counts targets set in targetBits but not in coveredBits. Only the words both arrays
        /// share are compared, so extra words in the longer array are ignored.
        /// </summary>
        private static int CountAutoZoneFreeSpaceNewCoverage(
            ulong[] coveredBits,
            ulong[] targetBits)
        {
            if (coveredBits == null || targetBits == null)
            {
                return 0;
            }

            int count = 0;
            int wordCount = Math.Min(coveredBits.Length, targetBits.Length);
            for (int wordIndex = 0; wordIndex < wordCount; wordIndex++)
            {
                // Example: target word 0b1011 and covered word 0b0010 give newCoverage 0b1001, so
                // 2 is added.
                ulong newCoverage = targetBits[wordIndex] & ~coveredBits[wordIndex];
                while (newCoverage != 0UL)
                {
                    // Clearing the lowest set bit on each pass makes the loop run once per set
                    // bit.
                    newCoverage &= newCoverage - 1UL;
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Builds a multi-line report for a partition that did not cover everything. It lists each
        /// chosen rectangle in grid units, then up to six of the largest connected clusters of
        /// target cells that no rectangle covers. A null grid gives an empty string.
        /// </summary>
        private static string CreateAutoZoneFreeSpaceCoverageFailureDetail(
            AutoZoneFreeSpaceGrid grid,
            IList<AutoZoneFreeSpaceCandidate> candidates)
        {
            if (grid == null)
            {
                return string.Empty;
            }

            // Grid arrays are indexed [lateral, depth], while AutoZoneFreeSpaceCell takes (depth,
            // lateral). The loops below keep this order.
            var coveredCells = new bool[grid.LateralCount, grid.DepthCount];
            var details = new List<string>();

            // Only target cells inside a candidate are marked, so non-target cells never count as
            // covered.
            if (candidates != null)
            {
                foreach (AutoZoneFreeSpaceCandidate candidate in candidates)
                {
                    for (int lateralIndex = candidate.LateralStart;
                        lateralIndex < candidate.LateralEnd;
                        lateralIndex++)
                    {
                        for (int depthIndex = candidate.DepthStart;
                            depthIndex < candidate.DepthEnd;
                            depthIndex++)
                        {
                            if (grid.Target[lateralIndex, depthIndex])
                            {
                                coveredCells[lateralIndex, depthIndex] = true;
                            }
                        }
                    }
                }
            }

            details.Add("최대 조합 후보:");
            if (candidates != null)
            {
                int candidateIndex = 0;
                foreach (AutoZoneFreeSpaceCandidate candidate in candidates)
                {
                    candidateIndex++;
                    // Candidates are numbered from 1 in list order. Each range converts its start
                    // and end indexes through grid.GetDepth and grid.GetLateral, and the format
                    // rounds them to whole numbers.
                    details.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}: 전방 {1:0}~{2:0}, 측면 {3:0}~{4:0}",
                        candidateIndex,
                        grid.GetDepth(candidate.DepthStart),
                        grid.GetDepth(candidate.DepthEnd),
                        grid.GetLateral(candidate.LateralStart),
                        grid.GetLateral(candidate.LateralEnd)));
                }
            }

            // visited ensures each uncovered target cell joins exactly one cluster.
            var visited = new bool[grid.LateralCount, grid.DepthCount];
            var uncoveredSeeds = new List<AutoZoneFreeSpaceCoverageSeed>();

            for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
            {
                for (int depthIndex = 0; depthIndex < grid.DepthCount; depthIndex++)
                {
                    // A cell starts a new cluster only when it is a target, is not covered, and
                    // has not been reached from an earlier start cell.
                    if (!grid.Target[lateralIndex, depthIndex] ||
                        coveredCells[lateralIndex, depthIndex] ||
                        visited[lateralIndex, depthIndex])
                    {
                        continue;
                    }

                    // Breadth-first flood fill over 4-connected neighbours. It collects the cell
                    // count and the min/max indexes of the cluster.
                    var queue = new Queue<AutoZoneFreeSpaceCell>();
                    queue.Enqueue(new AutoZoneFreeSpaceCell(depthIndex, lateralIndex));
                    visited[lateralIndex, depthIndex] = true;
                    int cellCount = 0;
                    int minDepthIndex = depthIndex;
                    int maxDepthIndex = depthIndex;
                    int minLateralIndex = lateralIndex;
                    int maxLateralIndex = lateralIndex;
                    while (queue.Count > 0)
                    {
                        AutoZoneFreeSpaceCell cell = queue.Dequeue();
                        cellCount++;
                        minDepthIndex = Math.Min(minDepthIndex, cell.DepthIndex);
                        maxDepthIndex = Math.Max(maxDepthIndex, cell.DepthIndex);
                        minLateralIndex = Math.Min(minLateralIndex, cell.LateralIndex);
                        maxLateralIndex = Math.Max(maxLateralIndex, cell.LateralIndex);
                        // The two arrays are read pairwise: up, down, left, right along depth and
                        // lateral. Diagonal cells are not neighbours.
                        int[] neighborDepths =
                        {
                            cell.DepthIndex - 1,
                            cell.DepthIndex + 1,
                            cell.DepthIndex,
                            cell.DepthIndex
                        };
                        int[] neighborLaterals =
                        {
                            cell.LateralIndex,
                            cell.LateralIndex,
                            cell.LateralIndex - 1,
                            cell.LateralIndex + 1
                        };
                        for (int offset = 0; offset < neighborDepths.Length; offset++)
                        {
                            int neighborDepthIndex = neighborDepths[offset];
                            int neighborLateralIndex = neighborLaterals[offset];
                            // A neighbour joins only if it is inside the grid, not yet visited, a
                            // target, and uncovered. Marking it visited when it is enqueued stops
                            // it from being queued twice.
                            if (neighborDepthIndex < 0 ||
                                neighborDepthIndex >= grid.DepthCount ||
                                neighborLateralIndex < 0 ||
                                neighborLateralIndex >= grid.LateralCount ||
                                visited[neighborLateralIndex, neighborDepthIndex] ||
                                !grid.Target[neighborLateralIndex, neighborDepthIndex] ||
                                coveredCells[neighborLateralIndex, neighborDepthIndex])
                            {
                                continue;
                            }

                            visited[neighborLateralIndex, neighborDepthIndex] = true;
                            queue.Enqueue(new AutoZoneFreeSpaceCell(
                                neighborDepthIndex,
                                neighborLateralIndex));
                        }
                    }

                    // The cluster's bounds are stored half-open by adding 1 to each max. Example:
                    // depth indexes 4 to 6 become DepthStart 4 and DepthEnd 7.
                    uncoveredSeeds.Add(new AutoZoneFreeSpaceCoverageSeed(
                        new AutoZoneFreeSpaceCandidate(
                            minDepthIndex,
                            maxDepthIndex + 1,
                            minLateralIndex,
                            maxLateralIndex + 1),
                        cellCount));
                }
            }

            details.Add("남은 감지 가능 묶음:");
            // Only the six clusters with the most cells are reported; ties keep the scan order.
            foreach (AutoZoneFreeSpaceCoverageSeed seed in uncoveredSeeds
                         .OrderByDescending(item => item.TargetCellCount)
                         .Take(6))
            {
                AutoZoneFreeSpaceCandidate bounds = seed.Bounds;
                details.Add(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}칸: 전방 {1:0}~{2:0}, 측면 {3:0}~{4:0}",
                    seed.TargetCellCount,
                    grid.GetDepth(bounds.DepthStart),
                    grid.GetDepth(bounds.DepthEnd),
                    grid.GetLateral(bounds.LateralStart),
                    grid.GetLateral(bounds.LateralEnd)));
            }

            return string.Join("\n", details);
        }

        /// <summary>
        /// Beam search for at most maximumZoneCount rectangles that together bound all target
        /// cells. It returns true as soon as some state has no unresolved groups. Otherwise it
        /// reports the best state it found, and sets usesGreenBoxCrossing when that state's
        /// rectangles still contain blocked cells.
        /// </summary>
        private static bool TrySelectAutoZoneFreeSpaceCoveragePartition(
            AutoZoneFreeSpaceGrid grid,
            List<AutoZoneFreeSpaceCell> targetCells,
            int maximumZoneCount,
            out List<AutoZoneFreeSpaceCandidate> candidates,
            out bool usesGreenBoxCrossing)
        {
            candidates = new List<AutoZoneFreeSpaceCandidate>();
            usesGreenBoxCrossing = false;
            // A zone budget of zero or less, or no usable target cells, fails before any search.
            if (maximumZoneCount <= 0 ||
                !TryCreateAutoZoneFreeSpaceCoverageGroup(
                    grid,
                    targetCells,
                    out AutoZoneFreeSpaceCoverageGroup rootGroup))
            {
                return false;
            }

            // Each expansion replaces one group with two, so every state on level k holds exactly
            // k groups. Example: on level 3, each state has three rectangles.
            var states = new List<AutoZoneFreeSpacePartitionState>
            {
                new AutoZoneFreeSpacePartitionState(
                    new List<AutoZoneFreeSpaceCoverageGroup> { rootGroup })
            };

            for (int ratingZoneCount = 1;
                ratingZoneCount <= maximumZoneCount;
                ratingZoneCount++)
            {
                // States are kept sorted with UnresolvedGroupCount first, so the first match here
                // is the best resolved state of the level.
                AutoZoneFreeSpacePartitionState bestResolvedState = states.FirstOrDefault(
                    state => state.UnresolvedGroupCount == 0);
                if (bestResolvedState != null)
                {
                    candidates = bestResolvedState.Groups
                        .Select(group => group.Bounds)
                        .OrderByDescending(candidate => candidate.DepthCellCount)
                        .ThenByDescending(candidate => candidate.AreaCellCount)
                        .ToList();
                    return true;
                }

                // Checked after the resolved test, so a level with exactly maximumZoneCount groups
                // is still accepted when resolved, but is never split further.
                if (ratingZoneCount >= maximumZoneCount)
                {
                    break;
                }

                var nextStates = new List<AutoZoneFreeSpacePartitionState>();
                foreach (AutoZoneFreeSpacePartitionState state in states)
                {
                    for (int groupIndex = 0; groupIndex < state.Groups.Count; groupIndex++)
                    {
                        AutoZoneFreeSpaceCoverageGroup group = state.Groups[groupIndex];
                        // Groups without blocked cells are not split, so a state branches only on
                        // its groups that contain blocked cells.
                        if (group.BlockedCellCount == 0)
                        {
                            continue;
                        }

                        foreach (AutoZoneFreeSpacePartitionOption option in
                            BuildAutoZoneFreeSpacePartitionOptions(grid, group))
                        {
                            // Builds the child state with the split group's two halves in its old
                            // position and every other group in order.
                            var nextGroups = new List<AutoZoneFreeSpaceCoverageGroup>(
                                state.Groups.Count + 1);
                            for (int currentIndex = 0; currentIndex < state.Groups.Count; currentIndex++)
                            {
                                if (currentIndex != groupIndex)
                                {
                                    nextGroups.Add(state.Groups[currentIndex]);
                                    continue;
                                }

                                nextGroups.Add(option.FirstGroup);
                                nextGroups.Add(option.SecondGroup);
                            }

                            nextStates.Add(new AutoZoneFreeSpacePartitionState(nextGroups));
                        }
                    }
                }

                // No group in any state could be split, so no deeper level exists. The remaining
                // states are judged below.
                if (nextStates.Count == 0)
                {
                    break;
                }

                // Ranking for the beam: fewest unresolved groups, then the smallest largest
                // blocked count, then the fewest blocked cells in total, then the least total
                // area.
                states = nextStates
                    .OrderBy(state => state.UnresolvedGroupCount)
                    .ThenBy(state => state.LargestBlockedCellCount)
                    .ThenBy(state => state.TotalBlockedCellCount)
                    .ThenBy(state => state.TotalAreaCellCount)
                    .Take(AutoZoneFreeSpacePartitionBeamWidth)
                    .ToList();
            }

            // The final choice ranks total blocked cells before the largest blocked count, the
            // reverse of the beam order.
            AutoZoneFreeSpacePartitionState bestState = states
                .OrderBy(state => state.UnresolvedGroupCount)
                .ThenBy(state => state.TotalBlockedCellCount)
                .ThenBy(state => state.LargestBlockedCellCount)
                .ThenBy(state => state.TotalAreaCellCount)
                .FirstOrDefault();
            // The search never grows a state past the budget, so this mainly guards against an
            // empty state list.
            if (bestState == null || bestState.Groups.Count > maximumZoneCount)
            {
                return false;
            }

            // Zones are returned deepest first, with larger area breaking ties.
            candidates = bestState.Groups
                .Select(group => group.Bounds)
                .OrderByDescending(candidate => candidate.DepthCellCount)
                .ThenByDescending(candidate => candidate.AreaCellCount)
                .ToList();
            // Reaching this point means no fully resolved state was found, so any remaining
            // blocked cells show that some returned rectangle crosses blocked space.
            usesGreenBoxCrossing = bestState.TotalBlockedCellCount > 0;
            return candidates.Count > 0;
        }

        /// <summary>
        /// Wraps cells in a group with their half-open bounding box and that box's blocked area as
        /// computed by GetAutoZoneFreeSpaceBlockedArea. It fails, with group set to null, on a null
        /// grid or on null or empty cells.
        /// </summary>
        private static bool TryCreateAutoZoneFreeSpaceCoverageGroup(
            AutoZoneFreeSpaceGrid grid,
            List<AutoZoneFreeSpaceCell> cells,
            out AutoZoneFreeSpaceCoverageGroup group)
        {
            group = null;
            if (grid == null ||
                cells == null ||
                cells.Count == 0 ||
                !TryGetAutoZoneFreeSpaceBounds(cells, out AutoZoneFreeSpaceCandidate bounds))
            {
                return false;
            }

            group = new AutoZoneFreeSpaceCoverageGroup(
                cells,
                bounds,
                GetAutoZoneFreeSpaceBlockedArea(grid, bounds));
            return true;
        }

        /// <summary>
        /// Lists the ways to cut one group into two non-empty groups along a cut line next to a
        /// blocked cell. Each half is re-bounded around its own cells, so a half's box can shrink
        /// away from the blocked cells.
        /// </summary>
        private static List<AutoZoneFreeSpacePartitionOption> BuildAutoZoneFreeSpacePartitionOptions(
            AutoZoneFreeSpaceGrid grid,
            AutoZoneFreeSpaceCoverageGroup group)
        {
            var options = new List<AutoZoneFreeSpacePartitionOption>();
            if (grid == null || group == null || group.BlockedCellCount == 0)
            {
                return options;
            }

            foreach (AutoZoneFreeSpaceSplit split in BuildAutoZoneFreeSpaceSplits(
                grid,
                group.Bounds,
                group.Cells))
            {
                var firstCells = new List<AutoZoneFreeSpaceCell>();
                var secondCells = new List<AutoZoneFreeSpaceCell>();
                // Cells with index below SplitIndex on the cut axis go to the first half; all
                // other cells go to the second.
                foreach (AutoZoneFreeSpaceCell cell in group.Cells)
                {
                    bool belongsToFirstPart = split.SplitByDepth
                        ? cell.DepthIndex < split.SplitIndex
                        : cell.LateralIndex < split.SplitIndex;
                    if (belongsToFirstPart)
                    {
                        firstCells.Add(cell);
                    }
                    else
                    {
                        secondCells.Add(cell);
                    }
                }

                // A cut that leaves one side empty does not divide the group, so it is skipped.
                if (firstCells.Count == 0 || secondCells.Count == 0)
                {
                    continue;
                }

                if (!TryCreateAutoZoneFreeSpaceCoverageGroup(
                        grid,
                        firstCells,
                        out AutoZoneFreeSpaceCoverageGroup firstGroup) ||
                    !TryCreateAutoZoneFreeSpaceCoverageGroup(
                        grid,
                        secondCells,
                        out AutoZoneFreeSpaceCoverageGroup secondGroup))
                {
                    continue;
                }

                options.Add(new AutoZoneFreeSpacePartitionOption(firstGroup, secondGroup));
            }

            // Options that resolve more groups and leave smaller blocked remainders come first.
            // Balance is the last tie-breaker, and only AutoZoneFreeSpacePartitionSplitLimit
            // options are kept.
            return options
                .OrderBy(option => option.UnresolvedGroupCount)
                .ThenBy(option => option.LargestBlockedCellCount)
                .ThenBy(option => option.TotalBlockedCellCount)
                .ThenBy(option => option.Balance)
                .Take(AutoZoneFreeSpacePartitionSplitLimit)
                .ToList();
        }

        /// <summary>
        /// Recursively splits targetCells into at most remainingZoneCount half-open rectangles with
        /// no blocked cell. It returns the first split that works, not the one with the fewest
        /// zones.
        /// </summary>
        private static bool TryPartitionAutoZoneFreeSpaceCells(
            AutoZoneFreeSpaceGrid grid,
            List<AutoZoneFreeSpaceCell> targetCells,
            int remainingZoneCount,
            out List<AutoZoneFreeSpaceCandidate> candidates)
        {
            candidates = new List<AutoZoneFreeSpaceCandidate>();
            if (grid == null ||
                targetCells == null ||
                targetCells.Count == 0 ||
                remainingZoneCount <= 0 ||
                !TryGetAutoZoneFreeSpaceBounds(targetCells, out AutoZoneFreeSpaceCandidate bounds))
            {
                return false;
            }

            // If the bounding box holds no blocked cell, one zone covers everything and no split
            // is needed.
            if (!DoesAutoZoneFreeSpaceCandidateContainBlockedCell(grid, bounds))
            {
                candidates.Add(bounds);
                return true;
            }

            // A blocked box with a budget of one zone cannot be split further.
            if (remainingZoneCount <= 1)
            {
                return false;
            }

            var splits = BuildAutoZoneFreeSpaceSplits(grid, bounds, targetCells);
            foreach (AutoZoneFreeSpaceSplit split in splits)
            {
                var firstCells = new List<AutoZoneFreeSpaceCell>();
                var secondCells = new List<AutoZoneFreeSpaceCell>();
                // Uses the same below-SplitIndex rule as BuildAutoZoneFreeSpacePartitionOptions.
                foreach (AutoZoneFreeSpaceCell cell in targetCells)
                {
                    bool belongsToFirstPart = split.SplitByDepth
                        ? cell.DepthIndex < split.SplitIndex
                        : cell.LateralIndex < split.SplitIndex;
                    if (belongsToFirstPart)
                    {
                        firstCells.Add(cell);
                    }
                    else
                    {
                        secondCells.Add(cell);
                    }
                }

                if (firstCells.Count == 0 || secondCells.Count == 0)
                {
                    continue;
                }

                // Tries each budget for the first half. The second half receives whatever the
                // first half left unused. Example: with 3 zones and firstZoneCount 1, a successful
                // first half uses 1 zone and the second half may use 2.
                for (int firstZoneCount = 1; firstZoneCount < remainingZoneCount; firstZoneCount++)
                {
                    if (!TryPartitionAutoZoneFreeSpaceCells(
                            grid,
                            firstCells,
                            firstZoneCount,
                            out List<AutoZoneFreeSpaceCandidate> firstCandidates) ||
                        !TryPartitionAutoZoneFreeSpaceCells(
                            grid,
                            secondCells,
                            remainingZoneCount - firstCandidates.Count,
                            out List<AutoZoneFreeSpaceCandidate> secondCandidates))
                    {
                        continue;
                    }

                    candidates.AddRange(firstCandidates);
                    candidates.AddRange(secondCandidates);
                    // Returns on the first budget that works, without trying the others or the
                    // remaining splits.
                    return candidates.Count <= remainingZoneCount;
                }
            }

            return false;
        }

        /// <summary>
        /// Computes the half-open bounding box of the cells. Example: cells (depth 2, lateral 5)
        /// and (depth 4, lateral 3) give depth 2 to 5 and lateral 3 to 6.
        /// </summary>
        private static bool TryGetAutoZoneFreeSpaceBounds(
            IList<AutoZoneFreeSpaceCell> targetCells,
            out AutoZoneFreeSpaceCandidate bounds)
        {
            bounds = default(AutoZoneFreeSpaceCandidate);
            if (targetCells == null || targetCells.Count == 0)
            {
                return false;
            }

            // Starting from the int extremes means the first cell sets every bound.
            int minDepthIndex = int.MaxValue;
            int maxDepthIndex = int.MinValue;
            int minLateralIndex = int.MaxValue;
            int maxLateralIndex = int.MinValue;
            foreach (AutoZoneFreeSpaceCell cell in targetCells)
            {
                minDepthIndex = Math.Min(minDepthIndex, cell.DepthIndex);
                maxDepthIndex = Math.Max(maxDepthIndex, cell.DepthIndex);
                minLateralIndex = Math.Min(minLateralIndex, cell.LateralIndex);
                maxLateralIndex = Math.Max(maxLateralIndex, cell.LateralIndex);
            }

            bounds = new AutoZoneFreeSpaceCandidate(
                minDepthIndex,
                maxDepthIndex + 1,
                minLateralIndex,
                maxLateralIndex + 1);
            // An empty list has already returned false above, so the result depends only on the
            // candidate's IsValid check.
            return bounds.IsValid;
        }

        /// <summary>
        /// Scans every cell inside the half-open rectangle for a blocked flag.
        /// </summary>
        private static bool DoesAutoZoneFreeSpaceCandidateContainBlockedCell(
            AutoZoneFreeSpaceGrid grid,
            AutoZoneFreeSpaceCandidate candidate)
        {
            // A null grid or an invalid rectangle counts as blocked, so callers never accept it as
            // a free zone.
            if (grid == null || !candidate.IsValid)
            {
                return true;
            }

            for (int lateralIndex = candidate.LateralStart;
                lateralIndex < candidate.LateralEnd;
                lateralIndex++)
            {
                for (int depthIndex = candidate.DepthStart;
                    depthIndex < candidate.DepthEnd;
                    depthIndex++)
                {
                    if (grid.Blocked[lateralIndex, depthIndex])
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Collects cut lines on both axes around each blocked cell inside the bounds. Each cut
        /// falls just before or just after the blocked row or column, so the blocked cell can be
        /// separated from its neighbours.
        /// </summary>
        private static List<AutoZoneFreeSpaceSplit> BuildAutoZoneFreeSpaceSplits(
            AutoZoneFreeSpaceGrid grid,
            AutoZoneFreeSpaceCandidate bounds,
            IList<AutoZoneFreeSpaceCell> targetCells)
        {
            var splits = new List<AutoZoneFreeSpaceSplit>();
            if (grid == null || !bounds.IsValid ||
                targetCells == null || targetCells.Count == 0)
            {
                return splits;
            }

            // The HashSets drop duplicate cut indexes shared by blocked cells in the same row or
            // column.
            var depthSplitCandidates = new HashSet<int>();
            var lateralSplitCandidates = new HashSet<int>();
            for (int lateralIndex = bounds.LateralStart;
                lateralIndex < bounds.LateralEnd;
                lateralIndex++)
            {
                for (int depthIndex = bounds.DepthStart;
                    depthIndex < bounds.DepthEnd;
                    depthIndex++)
                {
                    if (!grid.Blocked[lateralIndex, depthIndex])
                    {
                        continue;
                    }

                    // A cut at DepthStart or DepthEnd would leave one side of the bounds empty, so
                    // only interior indexes are kept. Example: for depth bounds 0 to 5, a blocked
                    // cell at depth 2 gives cuts 2 and 3, while one at depth 4 gives only 4.
                    if (depthIndex > bounds.DepthStart)
                    {
                        depthSplitCandidates.Add(depthIndex);
                    }

                    if (depthIndex + 1 < bounds.DepthEnd)
                    {
                        depthSplitCandidates.Add(depthIndex + 1);
                    }

                    if (lateralIndex > bounds.LateralStart)
                    {
                        lateralSplitCandidates.Add(lateralIndex);
                    }

                    if (lateralIndex + 1 < bounds.LateralEnd)
                    {
                        lateralSplitCandidates.Add(lateralIndex + 1);
                    }
                }
            }

            // Depth cuts are listed before lateral cuts.
            foreach (int splitIndex in depthSplitCandidates)
            {
                splits.Add(new AutoZoneFreeSpaceSplit(true, splitIndex));
            }

            foreach (int splitIndex in lateralSplitCandidates)
            {
                splits.Add(new AutoZoneFreeSpaceSplit(false, splitIndex));
            }

            return splits;
        }

        /// <summary>
        /// Comparison for ordering splits, where a negative result puts left first. The scores come
        /// from GetAutoZoneFreeSpaceSplitScore, and each lower score is preferred.
        /// </summary>
        private static int CompareAutoZoneFreeSpaceSplits(
            AutoZoneFreeSpaceGrid grid,
            AutoZoneFreeSpaceCandidate bounds,
            IList<AutoZoneFreeSpaceCell> targetCells,
            AutoZoneFreeSpaceSplit left,
            AutoZoneFreeSpaceSplit right)
        {
            GetAutoZoneFreeSpaceSplitScore(
                grid,
                bounds,
                targetCells,
                left,
                out int leftUnresolvedGroupCount,
                out int leftLargestGroupArea,
                out int leftTotalArea);
            GetAutoZoneFreeSpaceSplitScore(
                grid,
                bounds,
                targetCells,
                right,
                out int rightUnresolvedGroupCount,
                out int rightLargestGroupArea,
                out int rightTotalArea);

            // Priority is fewer unresolved groups, then a smaller largest group area, then a
            // smaller total area.
            if (leftUnresolvedGroupCount != rightUnresolvedGroupCount)
            {
                return leftUnresolvedGroupCount.CompareTo(rightUnresolvedGroupCount);
            }

            if (leftLargestGroupArea != rightLargestGroupArea)
            {
                return leftLargestGroupArea.CompareTo(rightLargestGroupArea);
            }

            if (leftTotalArea != rightTotalArea)
            {
                return leftTotalArea.CompareTo(rightTotalArea);
            }

            // With equal scores, depth cuts come before lateral cuts, and then lower cut indexes
            // come first.
            if (left.SplitByDepth != right.SplitByDepth)
            {
                return left.SplitByDepth ? -1 : 1;
            }

            return left.SplitIndex.CompareTo(right.SplitIndex);
        }
    }
}
