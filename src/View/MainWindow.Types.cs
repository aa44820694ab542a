/*
 * Holds the private data types behind MainWindow's automatic zone layout, plus the records for
 * onboarding steps and two small enums. Boxes, gaps, bands and fill candidates hold double
 * coordinates on a depth axis and a lateral axis. The two grid classes map integer cell indexes to
 * those coordinates through an origin and a cell size. Grid and free-space candidates hold index
 * ranges over such grids. Coverage groups, partition states and partition options summarize how
 * many blocked cells each grouping leaves, and coverage candidates and search states carry covered
 * cells as arrays of ulong bits.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace GUI.View
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A depth and lateral rectangle whose constructor sorts each pair of bounds, so callers
        /// may pass corners in any order. For example, (5, 2, 1, 4) becomes DepthMin 1, DepthMax 5,
        /// LateralMin 2 and LateralMax 4.
        /// </summary>
        private struct AutoZoneGreenBox
        {
            public AutoZoneGreenBox(double depthMin, double lateralMin, double depthMax, double lateralMax)
            {
                // Math.Min and Math.Max on each pair keep every Min no greater than its Max, which
                // IsValid then only needs to check for strict inequality.
                DepthMin = Math.Min(depthMin, depthMax);
                LateralMin = Math.Min(lateralMin, lateralMax);
                DepthMax = Math.Max(depthMin, depthMax);
                LateralMax = Math.Max(lateralMin, lateralMax);
            }

            public double DepthMin { get; }
            public double LateralMin { get; }
            public double DepthMax { get; }
            public double LateralMax { get; }
            /// <summary>
            /// A box with zero extent on either axis counts as invalid. A box holding NaN is also
            /// invalid, because comparisons with NaN are false.
            /// </summary>
            public bool IsValid => DepthMax > DepthMin && LateralMax > LateralMin;
        }

        /// <summary>
        /// Unlike the green box, the bounds are stored as given, so a reversed pair gives a
        /// negative Width.
        /// </summary>
        private struct AutoZoneDepthGap
        {
            public AutoZoneDepthGap(double startDepth, double endDepth)
            {
                StartDepth = startDepth;
                EndDepth = endDepth;
            }

            public double StartDepth { get; }
            public double EndDepth { get; }
            public double Width => EndDepth - StartDepth;
            /// <summary>
            /// Any start at or below 0.001, including a negative one, counts as beginning at the
            /// depth origin. The tolerance absorbs rounding, so a start of 0.0005 is still leading.
            /// </summary>
            public bool IsLeading => StartDepth <= 0.001;
        }

        /// <summary>
        /// Bounds are stored unsorted, so Width and Height can be negative.
        /// </summary>
        private struct AutoZoneFillCandidate
        {
            public AutoZoneFillCandidate(double depthMin, double lateralMin, double depthMax, double lateralMax)
            {
                DepthMin = depthMin;
                LateralMin = lateralMin;
                DepthMax = depthMax;
                LateralMax = lateralMax;
            }

            public double DepthMin { get; }
            public double LateralMin { get; }
            public double DepthMax { get; }
            public double LateralMax { get; }
            public double Width => DepthMax - DepthMin;
            public double Height => LateralMax - LateralMin;
            /// <summary>
            /// Each side is clamped to zero before multiplying, so an inverted candidate has area
            /// 0. Without the clamp, Width -2 and Height -3 would multiply to a positive 6.
            /// </summary>
            public double Area => Math.Max(0, Width) * Math.Max(0, Height);
        }

        /// <summary>
        /// A lateral interval whose Width is not clamped and can be negative if the bounds are
        /// reversed.
        /// </summary>
        private struct AutoZoneLateralBand
        {
            public AutoZoneLateralBand(double lateralMin, double lateralMax)
            {
                LateralMin = lateralMin;
                LateralMax = lateralMax;
            }

            public double LateralMin { get; }
            public double LateralMax { get; }
            public double Width => LateralMax - LateralMin;
        }

        /// <summary>
        /// Per-beam background data, with one slot per beam in Distances and HasBackground, sized
        /// at construction. The two counters start at 0 and are set by the caller.
        /// </summary>
        private sealed class AutoZoneBackgroundFrame
        {
            public AutoZoneBackgroundFrame(int beamCount, double beamStartDegree, double angleStep)
            {
                BeamCount = beamCount;
                BeamStartDegree = beamStartDegree;
                AngleStep = angleStep;
                Distances = new int[beamCount];
                HasBackground = new bool[beamCount];
            }

            public int BeamCount { get; }
            public double BeamStartDegree { get; }
            public double AngleStep { get; }
            public int[] Distances { get; }
            public bool[] HasBackground { get; }
            public int ValidDistanceCount { get; set; }
            public int ProjectedPointCount { get; set; }
        }

        /// <summary>
        /// A regular grid whose bool layers are indexed [lateral, depth], which is the reverse of
        /// the constructor's count order. Index-to-coordinate conversion is origin plus index times
        /// cell size.
        /// </summary>
        private sealed class AutoZoneVisibilityGrid
        {
            public AutoZoneVisibilityGrid(double depthOrigin, double lateralOrigin, double cellSize, int depthCount, int lateralCount)
            {
                DepthOrigin = depthOrigin;
                LateralOrigin = lateralOrigin;
                CellSize = cellSize;
                DepthCount = depthCount;
                LateralCount = lateralCount;
                Usable = new bool[lateralCount, depthCount];
                BackgroundBlocked = new bool[lateralCount, depthCount];
            }

            public double DepthOrigin { get; }
            public double LateralOrigin { get; }
            public double CellSize { get; }
            public int DepthCount { get; }
            public int LateralCount { get; }
            public bool[,] Usable { get; }
            public bool[,] BackgroundBlocked { get; }

            /// <summary>
            /// No range check is done, so indexes beyond DepthCount still yield a coordinate. For
            /// example, with origin -1.0 and cell size 0.25, index 4 gives 0.0.
            /// </summary>
            public double GetDepth(int index) => DepthOrigin + (index * CellSize);
            public double GetLateral(int index) => LateralOrigin + (index * CellSize);
        }

        /// <summary>
        /// The same geometry as the visibility grid, with three layers (Target, Available, Blocked)
        /// of identical shape, all indexed [lateral, depth].
        /// </summary>
        private sealed class AutoZoneFreeSpaceGrid
        {
            public AutoZoneFreeSpaceGrid(double depthOrigin, double lateralOrigin, double cellSize, int depthCount, int lateralCount)
            {
                DepthOrigin = depthOrigin;
                LateralOrigin = lateralOrigin;
                CellSize = cellSize;
                DepthCount = depthCount;
                LateralCount = lateralCount;
                Target = new bool[lateralCount, depthCount];
                Available = new bool[lateralCount, depthCount];
                Blocked = new bool[lateralCount, depthCount];
            }

            public double DepthOrigin { get; }
            public double LateralOrigin { get; }
            public double CellSize { get; }
            public int DepthCount { get; }
            public int LateralCount { get; }
            public bool[,] Target { get; }
            public bool[,] Available { get; }
            public bool[,] Blocked { get; }

            public double GetDepth(int index) => DepthOrigin + (index * CellSize);
            public double GetLateral(int index) => LateralOrigin + (index * CellSize);
        }

        /// <summary>
        /// A rectangle in cell indexes where End minus Start is the cell count, so End lies one
        /// past the last cell. For example, DepthStart 2 and DepthEnd 5 cover 3 cells.
        /// </summary>
        private struct AutoZoneGridCandidate
        {
            public AutoZoneGridCandidate(int depthStart, int depthEnd, int lateralStart, int lateralEnd)
            {
                DepthStart = depthStart;
                DepthEnd = depthEnd;
                LateralStart = lateralStart;
                LateralEnd = lateralEnd;
            }

            public int DepthStart { get; }
            public int DepthEnd { get; }
            public int LateralStart { get; }
            public int LateralEnd { get; }
            public int DepthCellCount => DepthEnd - DepthStart;
            public int LateralCellCount => LateralEnd - LateralStart;
            /// <summary>
            /// Negative spans are clamped to zero so a reversed range gives no area. IsValid
            /// requires at least one cell on each axis.
            /// </summary>
            public int AreaCellCount => Math.Max(0, DepthCellCount) * Math.Max(0, LateralCellCount);
            public bool IsValid => DepthCellCount > 0 && LateralCellCount > 0;
        }

        /// <summary>
        /// Shares the end-exclusive index convention and the clamped area of the grid candidate,
        /// but is a separate type used by the free-space grouping types.
        /// </summary>
        private struct AutoZoneFreeSpaceCandidate
        {
            public AutoZoneFreeSpaceCandidate(int depthStart, int depthEnd, int lateralStart, int lateralEnd)
            {
                DepthStart = depthStart;
                DepthEnd = depthEnd;
                LateralStart = lateralStart;
                LateralEnd = lateralEnd;
            }

            public int DepthStart { get; }
            public int DepthEnd { get; }
            public int LateralStart { get; }
            public int LateralEnd { get; }
            public int DepthCellCount => DepthEnd - DepthStart;
            public int LateralCellCount => LateralEnd - LateralStart;
            public int AreaCellCount => Math.Max(0, DepthCellCount) * Math.Max(0, LateralCellCount);
            public bool IsValid => DepthCellCount > 0 && LateralCellCount > 0;
        }

        private struct AutoZoneFreeSpaceCell
        {
            public AutoZoneFreeSpaceCell(int depthIndex, int lateralIndex)
            {
                DepthIndex = depthIndex;
                LateralIndex = lateralIndex;
            }

            public int DepthIndex { get; }
            public int LateralIndex { get; }
        }

        /// <summary>
        /// SplitByDepth selects the axis, and SplitIndex is the cell index on that axis where the
        /// split falls.
        /// </summary>
        private struct AutoZoneFreeSpaceSplit
        {
            public AutoZoneFreeSpaceSplit(bool splitByDepth, int splitIndex)
            {
                SplitByDepth = splitByDepth;
                SplitIndex = splitIndex;
            }

            public bool SplitByDepth { get; }
            public int SplitIndex { get; }
        }

        /// <summary>
        /// A set of free-space cells with its bounding index range and the number of blocked cells
        /// it holds. A group with BlockedCellCount above zero counts as unresolved in the summaries
        /// below.
        /// </summary>
        private sealed class AutoZoneFreeSpaceCoverageGroup
        {
            public AutoZoneFreeSpaceCoverageGroup(List<AutoZoneFreeSpaceCell> cells, AutoZoneFreeSpaceCandidate bounds, int blockedCellCount)
            {
                Cells = cells;
                Bounds = bounds;
                BlockedCellCount = blockedCellCount;
            }

            public List<AutoZoneFreeSpaceCell> Cells { get; }
            public AutoZoneFreeSpaceCandidate Bounds { get; }
            public int BlockedCellCount { get; }
        }

        /// <summary>
        /// Summarizes a list of groups once, at construction. The totals do not follow later
        /// changes to the list. An empty list gives all zeros.
        /// </summary>
        private sealed class AutoZoneFreeSpacePartitionState
        {
            public AutoZoneFreeSpacePartitionState(List<AutoZoneFreeSpaceCoverageGroup> groups)
            {
                Groups = groups;
                var unresolvedGroupCount = 0;
                var totalBlockedCellCount = 0;
                var largestBlockedCellCount = 0;
                var totalAreaCellCount = 0;
                // For example, groups with blocked counts 0, 3 and 5 give UnresolvedGroupCount 2,
                // TotalBlockedCellCount 8 and LargestBlockedCellCount 5, while TotalAreaCellCount
                // sums each group's bounding area.
                foreach (var group in groups)
                {
                    if (group.BlockedCellCount > 0)
                    {
                        unresolvedGroupCount += 1;
                    }

                    totalBlockedCellCount += group.BlockedCellCount;
                    largestBlockedCellCount = Math.Max(largestBlockedCellCount, group.BlockedCellCount);
                    totalAreaCellCount += group.Bounds.AreaCellCount;
                }

                UnresolvedGroupCount = unresolvedGroupCount;
                TotalBlockedCellCount = totalBlockedCellCount;
                LargestBlockedCellCount = largestBlockedCellCount;
                TotalAreaCellCount = totalAreaCellCount;
            }

            public List<AutoZoneFreeSpaceCoverageGroup> Groups { get; }
            public int UnresolvedGroupCount { get; }
            public int TotalBlockedCellCount { get; }
            public int LargestBlockedCellCount { get; }
            public int TotalAreaCellCount { get; }
        }

        /// <summary>
        /// A two-way split of a group into two groups, with metrics that are recomputed on every
        /// read rather than cached.
        /// </summary>
        private sealed class AutoZoneFreeSpacePartitionOption
        {
            public AutoZoneFreeSpacePartitionOption(
                AutoZoneFreeSpaceCoverageGroup firstGroup,
                AutoZoneFreeSpaceCoverageGroup secondGroup)
            {
                FirstGroup = firstGroup;
                SecondGroup = secondGroup;
            }

            public AutoZoneFreeSpaceCoverageGroup FirstGroup { get; }
            public AutoZoneFreeSpaceCoverageGroup SecondGroup { get; }
            public int UnresolvedGroupCount
            {
                get
                {
                    var unresolvedGroupCount = 0;
                    if (FirstGroup.BlockedCellCount > 0)
                    {
                        unresolvedGroupCount += 1;
                    }

                    if (SecondGroup.BlockedCellCount > 0)
                    {
                        unresolvedGroupCount += 1;
                    }

                    return unresolvedGroupCount;
                }
            }

            public int TotalBlockedCellCount => FirstGroup.BlockedCellCount + SecondGroup.BlockedCellCount;
            public int LargestBlockedCellCount => Math.Max(FirstGroup.BlockedCellCount, SecondGroup.BlockedCellCount);
            /// <summary>
            /// The absolute difference in cell counts, so groups of 10 and 7 cells give a Balance
            /// of 3 regardless of which one is first.
            /// </summary>
            public int Balance => Math.Abs(FirstGroup.Cells.Count - SecondGroup.Cells.Count);
        }

        /// <summary>
        /// A bounding range paired with the number of target cells it contains.
        /// </summary>
        private struct AutoZoneFreeSpaceCoverageSeed
        {
            public AutoZoneFreeSpaceCoverageSeed(AutoZoneFreeSpaceCandidate bounds, int targetCellCount)
            {
                Bounds = bounds;
                TargetCellCount = targetCellCount;
            }

            public AutoZoneFreeSpaceCandidate Bounds { get; }
            public int TargetCellCount { get; }
        }

        /// <summary>
        /// A bounding range with its target cells stored as a bit set in ulong words, plus the
        /// count of those cells.
        /// </summary>
        private sealed class AutoZoneFreeSpaceCoverageCandidate
        {
            public AutoZoneFreeSpaceCoverageCandidate(AutoZoneFreeSpaceCandidate bounds, ulong[] targetBits, int targetCellCount)
            {
                Bounds = bounds;
                TargetBits = targetBits;
                TargetCellCount = targetCellCount;
            }

            public AutoZoneFreeSpaceCandidate Bounds { get; }
            public ulong[] TargetBits { get; }
            public int TargetCellCount { get; }
        }

        /// <summary>
        /// A snapshot of a coverage search: the bits covered so far, their count, and the list of
        /// candidate indexes involved.
        /// </summary>
        private sealed class AutoZoneFreeSpaceCoverageSearchState
        {
            public AutoZoneFreeSpaceCoverageSearchState(ulong[] coveredBits, int coveredCellCount, List<int> candidateIndexes)
            {
                CoveredBits = coveredBits;
                CoveredCellCount = coveredCellCount;
                CandidateIndexes = candidateIndexes;
            }

            public ulong[] CoveredBits { get; }
            public int CoveredCellCount { get; }
            public List<int> CandidateIndexes { get; }
        }

        /// <summary>
        /// One onboarding step, with a primary target element, its texts and an optional second
        /// element that defaults to null.
        /// </summary>
        private sealed class OnboardingStep
        {
            public OnboardingStep(FrameworkElement target, string title, string description, string hint, FrameworkElement secondaryTarget = null)
            {
                Target = target;
                Title = title;
                Description = description;
                Hint = hint;
                SecondaryTarget = secondaryTarget;
            }

            public FrameworkElement Target { get; }
            public FrameworkElement SecondaryTarget { get; }
            public string Title { get; }
            public string Description { get; }
            public string Hint { get; }
        }

        private enum BackgroundOffsetClusterAxis
        {
            Unknown,
            Horizontal,
            Vertical
        }

        /// <summary>
        /// None is the first member and so the enum's default value.
        /// </summary>
        private enum ZoneDragMode
        {
            None,
            Draw,
            ResizeTopLeft,
            ResizeBottomRight
        }
    }
}
