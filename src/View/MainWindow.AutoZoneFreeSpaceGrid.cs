/*
 * Works out automatic detection zones from a stored background scan. Each background beam is
 * turned into a point, and clusters of those points become "green boxes" in depth/lateral
 * coordinates. A grid over the visible space in front of the background marks cells that touch a
 * green box or lie near a raw background hit as Blocked, and marks other fully visible cells as
 * Target. A greedy search then covers the Target cells with up to AutoZoneMaximumCount rectangles,
 * which are converted to AutoZoneRect values and checked against the green boxes and the
 * background hits. The green boxes must exist before the grid is built, and the grid arrays are
 * indexed [lateral, depth] throughout.
 */
using GUI.Model;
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
        /// Runs the pipeline in a fixed order: frame, green boxes, grid, partition, rectangle
        /// conversion, then the two validations. Any failing stage sets errorMessage and returns
        /// false at once. summary is assigned only on full success. zones may already hold
        /// converted rectangles when a later step fails, so callers must check the return value
        /// before using it.
        /// </summary>
        private bool TryCalculateAutoGreenBoxZones(
            double degree,
            out List<AutoZoneRect> zones,
            out string summary,
            out string errorMessage)
        {
            // Every out value is assigned up front, so each early return leaves zones as an empty
            // list and summary as null.
            zones = new List<AutoZoneRect>();
            summary = null;
            errorMessage = null;

            // degree is used only here and in the summary; every later stage works from the frame
            // this call produces.
            if (!TryCreateAutoZoneBackgroundFrame(degree, out AutoZoneBackgroundFrame frame, out List<AutoZonePoint> sourcePoints, out string frameError))
            {
                errorMessage = frameError;
                return false;
            }

            if (!TryBuildAutoZoneGreenBoxes(frame, out List<AutoZoneGreenBox> greenBoxes, out string greenBoxError))
            {
                errorMessage = greenBoxError;
                return false;
            }

            // Green boxes are passed in because any grid cell that touches one is marked Blocked
            // instead of Target.
            if (!TryBuildAutoZoneFreeSpaceGrid(frame, greenBoxes, out AutoZoneFreeSpaceGrid freeSpaceGrid, out int freeSpaceCellCount, out string gridError))
            {
                errorMessage = gridError;
                return false;
            }

            // A false result means no rectangle could be chosen at all. The message then reports
            // the green-box count and the number of detectable cells found by the grid stage.
            if (!TryBuildAutoZoneFreeSpaceCoveragePartition(
                freeSpaceGrid,
                out List<AutoZoneFreeSpaceCandidate> candidates,
                out int coveredFreeSpaceCellCount,
                out bool usesGreenBoxCrossing))
            {
                errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "자동 영역에 사용할 전방 빈 통로를 찾지 못했습니다.\n초록 박스: {0}개\n감지 가능 공간: {1}칸\n기존 영역은 바꾸지 않았습니다.",
                    greenBoxes.Count,
                    freeSpaceCellCount);
                return false;
            }

            for (int i = 0; i < candidates.Count; i++)
            {
                AutoZoneFreeSpaceCandidate candidate = candidates[i];
                // The partition sorts candidates by DepthStart and then LateralStart before
                // returning. Index 0 is therefore the rectangle that starts nearest in depth,
                // which is not necessarily the one the primary search picked.
                bool isPrimaryFrontZone = i == 0;
                // A conversion failure stops the loop with zones holding only the rectangles
                // converted before it.
                if (!TryCreateAutoZoneFreeSpaceRect(freeSpaceGrid, candidate, isPrimaryFrontZone, out AutoZoneRect zone))
                {
                    errorMessage = "자동 영역 좌표 변환에 실패했습니다.";
                    return false;
                }

                zones.Add(zone);
            }

            // The green-box overlap check runs only when the partition did not report green-box
            // crossing. The background-hit check below runs in every case.
            if (!usesGreenBoxCrossing
                && !TryValidateAutoZoneFreeSpaceResult(zones, greenBoxes, out string validationError))
            {
                errorMessage = validationError;
                return false;
            }

            // Rejects the result if any stored background hit point falls inside any zone.
            if (!TryValidateAutoZoneFreeSpaceBackgroundResult(zones, frame, out string backgroundValidationError))
            {
                errorMessage = backgroundValidationError;
                return false;
            }

            summary = CreateAutoZoneFreeSpaceSummary(
                degree,
                frame,
                greenBoxes,
                freeSpaceGrid,
                freeSpaceCellCount,
                candidates,
                zones,
                usesGreenBoxCrossing);
            return true;
        }

        /// <summary>
        /// Converts each background beam into an x/y point pushed outward by
        /// BackgroundOffsetDistance, and clusters those points into rectangles. Each rectangle is
        /// then projected into a depth/lateral green box. At least one green box must come out of
        /// this for the build to succeed.
        /// </summary>
        private bool TryBuildAutoZoneGreenBoxes(AutoZoneBackgroundFrame frame, out List<AutoZoneGreenBox> greenBoxes, out string errorMessage)
        {
            greenBoxes = new List<AutoZoneGreenBox>();
            errorMessage = null;

            // At least two beams are required, the same precondition the grid builder checks.
            if (frame == null || frame.BeamCount < 2)
            {
                errorMessage = "자동 영역 데이터 판정 불가\n영역 기준: 저장 배경의 초록 박스\n배경 프레임이 없습니다.";
                return false;
            }

            List<BackgroundOffsetPoint> points = new List<BackgroundOffsetPoint>();
            for (int i = 0; i < frame.BeamCount; i++)
            {
                if (!frame.HasBackground[i])
                {
                    continue;
                }

                // Each background point is pushed 200 mm beyond its measured distance before
                // clustering, the same margin the failure message below reports.
                double distanceWithOffset = frame.Distances[i] + BackgroundOffsetDistance;

                // Beam i points at BeamStartDegree minus i times AngleStep, so the beams sweep
                // toward decreasing angle. With a start of 135 and a step of 0.5, beam 10 is at
                // 130 degrees; the point is cos and sin of that angle times the offset distance.
                double angleRad = (frame.BeamStartDegree - (frame.AngleStep * i)) * Math.PI / 180.0;
                double x = Math.Cos(angleRad) * distanceWithOffset;
                double y = Math.Sin(angleRad) * distanceWithOffset;
                var pt = new Point(x, y);

                points.Add(new BackgroundOffsetPoint(i, pt, pt));
            }

            List<Rect> clusterBoxes = BuildBackgroundOffsetClusterBoxes(points);
            foreach (Rect clusterBox in clusterBoxes)
            {
                // A cluster box that cannot be projected, is empty, or projects to an invalid box
                // aborts the whole build; no partial list is returned as success.
                if (!TryCreateAutoZoneGreenBox(clusterBox, out AutoZoneGreenBox greenBox))
                {
                    errorMessage = "자동 영역 데이터 판정 불가\n설치위치: " + Install_Postion + "\n초록 박스 좌표를 영역 좌표로 변환하지 못했습니다.";
                    return false;
                }

                if (greenBox.IsValid)
                {
                    greenBoxes.Add(greenBox);
                }
            }

            // No green boxes at all is treated as an error, and the message reports the offset
            // distance and minimum cluster size used.
            if (greenBoxes.Count == 0)
            {
                errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "자동 영역을 그릴 초록 기준 박스가 없습니다.\n영역 기준: 저장 배경 + {0:0} mm\n연속 포인트 {1}개 이상인 배경 군집이 필요합니다.",
                    BackgroundOffsetDistance,
                    BackgroundOffsetClusterMinimumPointCount);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Projects the four corners of the rectangle and keeps the minimum and maximum depth and
        /// lateral values. The result contains every projected corner even when the projection
        /// swaps or flips axes. Returns false on an empty rectangle, a failed projection or an
        /// invalid result.
        /// </summary>
        private bool TryCreateAutoZoneGreenBox(Rect screenBox, out AutoZoneGreenBox greenBox)
        {
            greenBox = default(AutoZoneGreenBox);
            // Rect.Empty is tested first because its width and height are negative infinity;
            // zero-width or zero-height rectangles are rejected as well.
            if (screenBox.IsEmpty || screenBox.Width <= 0.0 || screenBox.Height <= 0.0)
            {
                return false;
            }

            // The extreme seed values let the first projected corner overwrite all four bounds.
            double depthMin = double.MaxValue;
            double depthMax = double.MinValue;
            double lateralMin = double.MaxValue;
            double lateralMax = double.MinValue;
            double[] xs = { screenBox.Left, screenBox.Right };
            double[] ys = { screenBox.Top, screenBox.Bottom };

            foreach (double x in xs)
            {
                foreach (double y in ys)
                {
                    if (!TryProjectAutoZonePoint(x, y, out double depth, out double lateral))
                    {
                        return false;
                    }

                    depthMin = Math.Min(depthMin, depth);
                    depthMax = Math.Max(depthMax, depth);
                    lateralMin = Math.Min(lateralMin, lateral);
                    lateralMax = Math.Max(lateralMax, lateral);
                }
            }

            greenBox = new AutoZoneGreenBox(depthMin, lateralMin, depthMax, lateralMax);
            return greenBox.IsValid;
        }

        /// <summary>
        /// Sizes the grid from the background beams, shortened by a clearance, then classifies each
        /// cell in three steps. Cells touching a green box become Blocked. Other cells that are
        /// fully visible become Target and Available. Finally, cells around raw background hits are
        /// removed again. availableCellCount is the number of cells left as Target when the method
        /// finishes.
        /// </summary>
        private bool TryBuildAutoZoneFreeSpaceGrid(
            AutoZoneBackgroundFrame frame,
            IList<AutoZoneGreenBox> greenBoxes,
            out AutoZoneFreeSpaceGrid grid,
            out int availableCellCount,
            out string errorMessage)
        {
            grid = null;
            availableCellCount = 0;
            errorMessage = null;

            if (frame == null || frame.BeamCount < 2)
            {
                errorMessage = "자동 영역 데이터 판정 불가\n배경 프레임이 없습니다.";
                return false;
            }

            double depthExtent = 0.0;
            double minLateral = double.MaxValue;
            double maxLateral = double.MinValue;
            int validBeamCount = 0;
            for (int i = 0; i < frame.BeamCount; i++)
            {
                if (!frame.HasBackground[i])
                {
                    continue;
                }

                // Pulling each beam in by AutoZoneFreeSpaceBackgroundClearance keeps the grid
                // extent in front of the background. A beam whose distance is at or below the
                // clearance adds nothing.
                double distanceMm = frame.Distances[i] - AutoZoneFreeSpaceBackgroundClearance;
                if (distanceMm <= 0.0)
                {
                    continue;
                }

                if (!TryGetAutoZoneBeamDirection(frame, i, out double depthDirection, out double lateralDirection))
                {
                    continue;
                }

                // Beams that point sideways or backwards in the projected frame are skipped. This
                // also keeps the division at the lateral computation below away from a near-zero
                // divisor.
                if (depthDirection <= 0.001)
                {
                    continue;
                }

                double depth = depthDirection * distanceMm;
                if (depth <= 0.0)
                {
                    continue;
                }

                double depthEndLateral = lateralDirection * distanceMm;
                // Gives the lateral position where the beam ray crosses the
                // AutoZoneFreeSpaceMinimumDepth line. With depth 0.8, lateral 0.6 and a minimum
                // depth of 500, it is 0.6 / 0.8 * 500 = 375. Including it widens the grid enough
                // to cover the fan at its near edge.
                double firstBeamFrontLateral = lateralDirection / depthDirection * AutoZoneFreeSpaceMinimumDepth;
                depthExtent = Math.Max(depthExtent, depth);
                minLateral = Math.Min(minLateral, Math.Min(depthEndLateral, firstBeamFrontLateral));
                maxLateral = Math.Max(maxLateral, Math.Max(depthEndLateral, firstBeamFrontLateral));
                validBeamCount++;
            }

            // Requires two usable beams and a positive-width lateral span. If every usable beam
            // lands at the same lateral value, the grid cannot be built.
            if (validBeamCount < 2 || minLateral == double.MaxValue || maxLateral <= minLateral || depthExtent <= 0.0)
            {
                errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "자동 영역을 찾을 전방 감지 범위가 부족합니다.\n유효 배경 빔: {0}/{1}",
                    validBeamCount,
                    frame.BeamCount);
                return false;
            }

            double depthRange = depthExtent - AutoZoneFreeSpaceMinimumDepth;
            double lateralRange = maxLateral - minLateral;
            // The cell size is the larger of the minimum cell size and the longer axis span
            // divided by the maximum cell count per axis. For example, a depth span of 4500 and a
            // lateral span of 4000 with at most 100 cells per axis give 45, which a minimum of 50
            // raises to 50.
            double cellSize = Math.Max(
                AutoZoneFreeSpaceMinimumCellSize,
                Math.Max(depthRange, lateralRange) / AutoZoneFreeSpaceMaximumAxisCells);
            // Rounds the cell size up to a whole multiple of AutoZoneRoundUnit, so the size can
            // only grow.
            cellSize = Math.Ceiling(cellSize / AutoZoneRoundUnit) * AutoZoneRoundUnit;

            // The grid bounds are snapped outward to whole cells. With a minimum depth of 500, an
            // extent of 4000 and cells of 300, depth runs from 300 to 4200. That gives (4200 -
            // 300) / 300 = 13 depth cells; the division is rounded to absorb floating-point noise.
            double depthGridMin = Math.Floor(AutoZoneFreeSpaceMinimumDepth / cellSize) * cellSize;
            double depthGridMax = Math.Ceiling(depthExtent / cellSize) * cellSize;
            double lateralGridMin = Math.Floor(minLateral / cellSize) * cellSize;
            double lateralGridMax = Math.Ceiling(maxLateral / cellSize) * cellSize;
            int depthCount = (int)Math.Round((depthGridMax - depthGridMin) / cellSize);
            int lateralCount = (int)Math.Round((lateralGridMax - lateralGridMin) / cellSize);
            if (depthCount <= 0 || lateralCount <= 0)
            {
                errorMessage = "자동 영역 검색 범위를 만들 수 없습니다.";
                return false;
            }

            grid = new AutoZoneFreeSpaceGrid(depthGridMin, lateralGridMin, cellSize, depthCount, lateralCount);
            // The lateral index is the outer loop and the first array index. Blocked takes
            // precedence over visibility, so a cell that touches a green box is never Target, and
            // a cell that is neither blocked nor visible stays false in all three arrays.
            for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
            {
                double lateralMin = grid.GetLateral(lateralIndex);
                double lateralMax = lateralMin + grid.CellSize;
                for (int depthIndex = 0; depthIndex < grid.DepthCount; depthIndex++)
                {
                    double depthMin = grid.GetDepth(depthIndex);
                    double depthMax = depthMin + grid.CellSize;
                    if (IntersectsAutoZoneGreenBox(greenBoxes, depthMin, depthMax, lateralMin, lateralMax))
                    {
                        grid.Blocked[lateralIndex, depthIndex] = true;
                        continue;
                    }

                    if (IsAutoZoneFreeSpaceCellVisible(frame, depthMin, depthMax, lateralMin, lateralMax))
                    {
                        grid.Target[lateralIndex, depthIndex] = true;
                        grid.Available[lateralIndex, depthIndex] = true;
                        availableCellCount++;
                    }
                }
            }

            // Runs after the main pass because it clears Target cells that were already counted,
            // and decrements availableCellCount for each one it clears.
            MarkAutoZoneFreeSpaceRawBackgroundCells(grid, frame, ref availableCellCount);

            // A grid with no remaining Target cells is an error, because the partition would have
            // nothing to cover.
            if (availableCellCount == 0)
            {
                errorMessage = string.Format(
                    CultureInfo.InvariantCulture,
                    "초록 박스를 피한 감지 가능 공간이 없습니다.\n초록 박스: {0}개\n배경 여유: {1:0} mm",
                    greenBoxes?.Count ?? 0,
                    0.0);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Uses each background beam's full, unshortened distance to find the cell that holds its
        /// hit point. That cell and its eight neighbours lose Target and Available and become
        /// Blocked. Neighbourhoods are clamped at the grid edges, so a hit in cell 0 touches
        /// indices 0 and 1 only.
        /// </summary>
        private void MarkAutoZoneFreeSpaceRawBackgroundCells(AutoZoneFreeSpaceGrid grid, AutoZoneBackgroundFrame frame, ref int availableCellCount)
        {
            if (grid == null || frame == null)
            {
                return;
            }

            for (int i = 0; i < frame.BeamCount; i++)
            {
                if (!frame.HasBackground[i] || !TryGetAutoZoneBeamDirection(frame, i, out double depthDirection, out double lateralDirection) || depthDirection <= 0.001)
                {
                    continue;
                }

                double x = depthDirection * frame.Distances[i];
                double y = lateralDirection * frame.Distances[i];
                // Math.Floor, not truncation, sends points just before the origin to index -1,
                // which the range check then skips. For y = -120, an origin of -600 and cells of
                // 300, the index is floor(1.6) = 1.
                int depthIndex = (int)Math.Floor((x - grid.DepthOrigin) / grid.CellSize);
                int lateralIndex = (int)Math.Floor((y - grid.LateralOrigin) / grid.CellSize);
                if (depthIndex < 0 || depthIndex >= grid.DepthCount || lateralIndex < 0 || lateralIndex >= grid.LateralCount)
                {
                    continue;
                }

                int depthStart = Math.Max(0, depthIndex - 1);
                int depthEnd = Math.Min(grid.DepthCount - 1, depthIndex + 1);
                int lateralStart = Math.Max(0, lateralIndex - 1);
                int lateralEnd = Math.Min(grid.LateralCount - 1, lateralIndex + 1);
                for (int neighborLateral = lateralStart; neighborLateral <= lateralEnd; neighborLateral++)
                {
                    for (int neighborDepth = depthStart; neighborDepth <= depthEnd; neighborDepth++)
                    {
                        // The count drops only for cells that are still Target, so a cell in two
                        // overlapping neighbourhoods is subtracted once.
                        if (grid.Target[neighborLateral, neighborDepth])
                        {
                            grid.Target[neighborLateral, neighborDepth] = false;
                            grid.Available[neighborLateral, neighborDepth] = false;
                            availableCellCount--;
                        }

                        // Blocked is set even on cells that were never Target, which keeps later
                        // rectangle searches off them as well.
                        grid.Blocked[neighborLateral, neighborDepth] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the beam's unit direction, using the same angle formula as the green-box
        /// builder, passed through the point projection. Callers multiply these factors by a
        /// distance to place a beam hit in depth/lateral coordinates. Returns false for a null
        /// frame or an out-of-range index.
        /// </summary>
        private bool TryGetAutoZoneBeamDirection(AutoZoneBackgroundFrame frame, int beamIndex, out double depthDirection, out double lateralDirection)
        {
            depthDirection = 0.0;
            lateralDirection = 0.0;
            if (frame == null || beamIndex < 0 || beamIndex >= frame.BeamCount)
            {
                return false;
            }

            double angleRad = (frame.BeamStartDegree - (frame.AngleStep * beamIndex)) * Math.PI / 180.0;
            return TryProjectAutoZonePoint(Math.Cos(angleRad), Math.Sin(angleRad), out depthDirection, out lateralDirection);
        }

        /// <summary>
        /// Samples a 3 by 3 set of points over the cell: corners, edge midpoints and centre. A cell
        /// from depth 600 to 900 is sampled at 600, 750 and 900 on each lateral line. The cell is
        /// visible only if no sample reaches or passes its beam's background, and at least one
        /// sample maps to a beam.
        /// </summary>
        private bool IsAutoZoneFreeSpaceCellVisible(AutoZoneBackgroundFrame frame, double depthMin, double depthMax, double lateralMin, double lateralMax)
        {
            bool hasVisibleSample = false;
            for (int lateralStep = 0; lateralStep <= 2; lateralStep++)
            {
                double lateral = lateralMin + ((lateralMax - lateralMin) * lateralStep / 2.0);
                for (int depthStep = 0; depthStep <= 2; depthStep++)
                {
                    double depth = depthMin + ((depthMax - depthMin) * depthStep / 2.0);
                    // Samples behind the sensor plane are ignored rather than rejecting the cell.
                    if (depth < 0.0)
                    {
                        continue;
                    }

                    if (!TryUnprojectAutoZonePoint(depth, lateral, out double x, out double y))
                    {
                        continue;
                    }

                    double pointDistance = Math.Sqrt(x * x + y * y);
                    // Samples at the origin, or with no matching beam index, are skipped. They
                    // neither reject the cell nor count toward making it visible.
                    if (pointDistance <= 0.0 || !TryGetAutoZoneBackgroundBeamIndex(frame, x, y, out int beamIndex))
                    {
                        continue;
                    }
                    // A single sample on a beam without background, or at or beyond the stored
                    // distance, rejects the whole cell.
                    if (!frame.HasBackground[beamIndex] || pointDistance >= frame.Distances[beamIndex])
                    {
                        return false;
                    }

                    hasVisibleSample = true;
                }
            }

            return hasVisibleSample;
        }

        /// <summary>
        /// Uses inclusive bounds, so a cell whose edge only touches a green box edge still counts
        /// as intersecting and is blocked. A null list intersects nothing.
        /// </summary>
        private static bool IntersectsAutoZoneGreenBox(IList<AutoZoneGreenBox> greenBoxes, double depthMin, double depthMax, double lateralMin, double lateralMax)
        {
            if (greenBoxes == null)
            {
                return false;
            }

            foreach (AutoZoneGreenBox greenBox in greenBoxes)
            {
                if (DoAutoZoneBoundsIntersect(depthMin, depthMax, lateralMin, lateralMax, greenBox.DepthMin, greenBox.DepthMax, greenBox.LateralMin, greenBox.LateralMax))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fails on the first valid zone whose bounds touch any green box, reporting both indices
        /// counted from 1. Null inputs pass, and invalid zones are ignored.
        /// </summary>
        private bool TryValidateAutoZoneFreeSpaceResult(
            IList<AutoZoneRect> zones,
            IList<AutoZoneGreenBox> greenBoxes,
            out string errorMessage)
        {
            errorMessage = null;
            if (zones == null || greenBoxes == null)
            {
                return true;
            }

            for (int zoneIndex = 0; zoneIndex < zones.Count; zoneIndex++)
            {
                AutoZoneRect zone = zones[zoneIndex];
                if (!zone.IsValid)
                {
                    continue;
                }

                // The mapping from rectangle sides to depth and lateral depends on the install
                // position, as handled in GetAutoZoneRectBounds.
                GetAutoZoneRectBounds(zone, out double depthMin, out double depthMax, out double lateralMin, out double lateralMax);
                for (int greenIndex = 0; greenIndex < greenBoxes.Count; greenIndex++)
                {
                    AutoZoneGreenBox greenBox = greenBoxes[greenIndex];
                    if (!DoAutoZoneBoundsIntersect(depthMin, depthMax, lateralMin, lateralMax, greenBox.DepthMin, greenBox.DepthMax, greenBox.LateralMin, greenBox.LateralMax))
                    {
                        continue;
                    }

                    errorMessage = string.Format(
                        CultureInfo.InvariantCulture,
                        "자동 영역 검증 실패\n{0}번 영역이 초록 박스 {1}번과 겹칩니다.\n미리그림과 센서 저장을 중단했습니다.",
                        zoneIndex + 1,
                        greenIndex + 1);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Places each background beam's hit point in depth/lateral coordinates and fails if it
        /// lies inside any valid zone, with edges included. The zone and beam are reported with
        /// 1-based numbers. Null inputs pass.
        /// </summary>
        private bool TryValidateAutoZoneFreeSpaceBackgroundResult(IList<AutoZoneRect> zones, AutoZoneBackgroundFrame frame, out string errorMessage)
        {
            errorMessage = null;
            if (zones == null || frame == null)
            {
                return true;
            }

            for (int beamIndex = 0; beamIndex < frame.BeamCount; beamIndex++)
            {
                if (!frame.HasBackground[beamIndex] || !TryGetAutoZoneBeamDirection(frame, beamIndex, out double depthDirection, out double lateralDirection))
                {
                    continue;
                }

                // The full stored distance is used here, while the grid used the distance minus
                // the clearance. A zone may therefore reach toward a hit point but must not
                // contain it.
                double depth = depthDirection * frame.Distances[beamIndex];
                double lateral = lateralDirection * frame.Distances[beamIndex];
                for (int zoneIndex = 0; zoneIndex < zones.Count; zoneIndex++)
                {
                    AutoZoneRect zone = zones[zoneIndex];
                    if (!zone.IsValid)
                    {
                        continue;
                    }

                    GetAutoZoneRectBounds(zone, out double depthMin, out double depthMax, out double lateralMin, out double lateralMax);
                    if (depth < depthMin || depth > depthMax || lateral < lateralMin || lateral > lateralMax)
                    {
                        continue;
                    }

                    errorMessage = string.Format(
                        CultureInfo.InvariantCulture,
                        "자동 영역 검증 실패\n{0}번 영역 안에 저장 배경 빔 {1}번이 들어갑니다.\n미리그림과 센서 저장을 중단했습니다.",
                        zoneIndex + 1,
                        beamIndex + 1);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// For a bottom-center install, depth runs along the rectangle's vertical sides and lateral
        /// along its horizontal sides; every other install swaps them. The bounds are only
        /// meaningful when zones were built with the same Install_Postion mapping.
        /// </summary>
        private void GetAutoZoneRectBounds(AutoZoneRect zone, out double depthMin, out double depthMax, out double lateralMin, out double lateralMax)
        {
            if (InstallPositionHelper.IsBottomCenter(Install_Postion))
            {
                depthMin = zone.Top;
                depthMax = zone.Bottom;
                lateralMin = zone.Left;
                lateralMax = zone.Right;
            }
            else
            {
                depthMin = zone.Left;
                depthMax = zone.Right;
                lateralMin = zone.Top;
                lateralMax = zone.Bottom;
            }
        }

        /// <summary>
        /// Checks that the centre of every Target cell lies inside at least one valid zone, and
        /// counts the cells that do not. Unlike the other validators, null inputs fail here.
        /// </summary>
        private bool TryValidateAutoZoneFreeSpaceCoverage(
            AutoZoneFreeSpaceGrid grid,
            IList<AutoZoneRect> zones,
            out string errorMessage)
        {
            errorMessage = null;
            if (grid == null || zones == null)
            {
                errorMessage = "자동 영역 덮음 검증에 필요한 데이터가 없습니다.";
                return false;
            }

            int uncoveredCount = 0;
            for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
            {
                // Testing cell centres keeps shared rectangle edges from deciding coverage. With
                // origin -600 and cells of 300, lateral index 2 has its centre at 150.
                double centerLateral = grid.GetLateral(lateralIndex) + (grid.CellSize / 2.0);
                for (int depthIndex = 0; depthIndex < grid.DepthCount; depthIndex++)
                {
                    if (!grid.Target[lateralIndex, depthIndex])
                    {
                        continue;
                    }

                    double centerDepth = grid.GetDepth(depthIndex) + (grid.CellSize / 2.0);
                    bool isCovered = false;
                    foreach (AutoZoneRect zone in zones)
                    {
                        if (!zone.IsValid)
                        {
                            continue;
                        }

                        GetAutoZoneRectBounds(zone, out double depthMin, out double depthMax, out double lateralMin, out double lateralMax);
                        if (centerDepth >= depthMin
                            && centerDepth <= depthMax
                            && centerLateral >= lateralMin
                            && centerLateral <= lateralMax)
                        {
                            isCovered = true;
                            break;
                        }
                    }

                    if (!isCovered)
                    {
                        uncoveredCount++;
                    }
                }
            }

            if (uncoveredCount == 0)
            {
                return true;
            }

            errorMessage = string.Format(
                CultureInfo.InvariantCulture,
                "자동 영역 검증 실패\n현재 감지 가능 영역 중 초록 박스를 제외한 {0}칸이 최종 영역 값에 덮이지 않았습니다.\n미리그림과 센서 저장을 중단했습니다.",
                uncoveredCount);
            return false;
        }

        /// <summary>
        /// Overlap of two closed intervals on both axes, so boxes that share only an edge or a
        /// corner intersect.
        /// </summary>
        private static bool DoAutoZoneBoundsIntersect(
            double firstDepthMin,
            double firstDepthMax,
            double firstLateralMin,
            double firstLateralMax,
            double secondDepthMin,
            double secondDepthMax,
            double secondLateralMin,
            double secondLateralMax)
        {
            return firstDepthMin <= secondDepthMax
                   && firstDepthMax >= secondDepthMin
                   && firstLateralMin <= secondLateralMax
                   && firstLateralMax >= secondLateralMin;
        }

        /// <summary>
        /// Greedy cover of the Target cells. remainingTargets tracks cells not yet covered, and all
        /// searching runs on a clone of the grid. The clone receives each chosen rectangle as
        /// Blocked cells, which leaves the caller's Blocked array unchanged. Returns true whenever
        /// at least one rectangle was chosen, even if some targets stay uncovered.
        /// usesGreenBoxCrossing is left false.
        /// </summary>
        private static bool TryBuildAutoZoneFreeSpaceCoveragePartition(
            AutoZoneFreeSpaceGrid grid,
            out List<AutoZoneFreeSpaceCandidate> candidates,
            out int bestCoveredCellCount,
            out bool usesGreenBoxCrossing)
        {
            candidates = new List<AutoZoneFreeSpaceCandidate>();
            bestCoveredCellCount = 0;
            usesGreenBoxCrossing = false;
            if (grid == null || grid.DepthCount <= 0 || grid.LateralCount <= 0)
            {
                return false;
            }

            // The [lateral, depth] layout matches the grid arrays, so the same indices work in
            // both.
            bool[,] remainingTargets = new bool[grid.LateralCount, grid.DepthCount];
            int totalTargetCellCount = 0;

            for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
            {
                for (int depthIndex = 0; depthIndex < grid.DepthCount; depthIndex++)
                {
                    if (!grid.Target[lateralIndex, depthIndex])
                    {
                        continue;
                    }

                    remainingTargets[lateralIndex, depthIndex] = true;
                    totalTargetCellCount++;
                }
            }

            if (totalTargetCellCount == 0)
            {
                return false;
            }

            // 텅 빈 곳 전체를 겹치지 않는 큰 직사각형 영역으로 덮는다.
            // 전방 영역이라고 부르는 첫 번째 영역만은 정면에 일정 길이가 확보되어야 한다.
            AutoZoneFreeSpaceGrid maxCoverageGrid = CloneAutoZoneFreeSpaceGrid(grid);
            // If no primary rectangle is found, or it is shallower than
            // AutoZoneFreeSpaceMinimumZoneDepth, the loop below still runs and every zone comes
            // from the largest-rectangle search.
            if (TryFindAutoZoneFreeSpacePrimaryRectangle(maxCoverageGrid, remainingTargets, out AutoZoneFreeSpaceCandidate maximumFrontCandidate)
                && IsAutoZoneFreeSpaceCandidateDeepEnough(maxCoverageGrid, maximumFrontCandidate))
            {
                // The primary is kept only if marking it covered at least one remaining target.
                int maximumFrontCoveredCount = MarkAutoZoneFreeSpaceCoverage(maxCoverageGrid, remainingTargets, maximumFrontCandidate);
                if (maximumFrontCoveredCount > 0)
                {
                    candidates.Add(maximumFrontCandidate);
                    bestCoveredCellCount += maximumFrontCoveredCount;
                    totalTargetCellCount -= maximumFrontCoveredCount;
                    // Marks the chosen rectangle's cells as Blocked in the clone that the next
                    // search receives.
                    BlockAutoZoneFreeSpaceCandidate(maxCoverageGrid, maximumFrontCandidate);
                }
            }

            // The largest-rectangle search is passed AutoZoneFreeSpaceMinimumZoneDepth here. The strict partition below calls
            // an overload without it. The loop ends at four zones, when every target is covered,
            // or when no rectangle adds new coverage, which prevents an endless loop on a zero
            // gain.
            while (candidates.Count < AutoZoneMaximumCount && totalTargetCellCount > 0
                   && TryFindAutoZoneFreeSpaceLargestRemainingRectangle(
                       maxCoverageGrid,
                       remainingTargets,
                       AutoZoneFreeSpaceMinimumZoneDepth,
                       out AutoZoneFreeSpaceCandidate expanded))
            {
                int coveredCount = MarkAutoZoneFreeSpaceCoverage(maxCoverageGrid, remainingTargets, expanded);
                if (coveredCount <= 0)
                {
                    break;
                }

                candidates.Add(expanded);
                bestCoveredCellCount += coveredCount;
                totalTargetCellCount -= coveredCount;
                BlockAutoZoneFreeSpaceCandidate(maxCoverageGrid, expanded);
            }

            // This reordering changes which rectangle sits at index 0, and index 0 is the one the
            // caller treats as the primary front zone.
            candidates = candidates
                .OrderBy(candidate => candidate.DepthStart)
                .ThenBy(candidate => candidate.LateralStart)
                .ToList();

            return candidates.Count > 0;
        }

        /// <summary>
        /// Depth is measured in cells times CellSize. With 4 cells of 300 and a minimum zone depth
        /// of 1000, 1200 passes.
        /// </summary>
        private static bool IsAutoZoneFreeSpaceCandidateDeepEnough(AutoZoneFreeSpaceGrid grid, AutoZoneFreeSpaceCandidate candidate)
        {
            return grid != null && candidate.IsValid && candidate.DepthCellCount * grid.CellSize >= AutoZoneFreeSpaceMinimumZoneDepth;
        }

        /// <summary>
        /// Copies the geometry through the constructor and copies the three flag arrays element by
        /// element, so changing the clone's arrays does not touch the source's arrays.
        /// </summary>
        private static AutoZoneFreeSpaceGrid CloneAutoZoneFreeSpaceGrid(AutoZoneFreeSpaceGrid source)
        {
            if (source == null)
            {
                return null;
            }

            AutoZoneFreeSpaceGrid clone = new AutoZoneFreeSpaceGrid(source.DepthOrigin, source.LateralOrigin, source.CellSize, source.DepthCount, source.LateralCount);
            for (int lateralIndex = 0; lateralIndex < source.LateralCount; lateralIndex++)
            {
                for (int depthIndex = 0; depthIndex < source.DepthCount; depthIndex++)
                {
                    clone.Target[lateralIndex, depthIndex] = source.Target[lateralIndex, depthIndex];
                    clone.Available[lateralIndex, depthIndex] = source.Available[lateralIndex, depthIndex];
                    clone.Blocked[lateralIndex, depthIndex] = source.Blocked[lateralIndex, depthIndex];
                }
            }

            return clone;
        }

        /// <summary>
        /// Candidate ranges are half-open, so DepthEnd and LateralEnd themselves are not blocked.
        /// Invalid candidates and a null grid are ignored.
        /// </summary>
        private static void BlockAutoZoneFreeSpaceCandidate(AutoZoneFreeSpaceGrid grid, AutoZoneFreeSpaceCandidate candidate)
        {
            if (grid == null || !candidate.IsValid)
            {
                return;
            }

            for (int lateralIndex = candidate.LateralStart; lateralIndex < candidate.LateralEnd; lateralIndex++)
            {
                for (int depthIndex = candidate.DepthStart; depthIndex < candidate.DepthEnd; depthIndex++)
                {
                    grid.Blocked[lateralIndex, depthIndex] = true;
                }
            }
        }

        /// <summary>
        /// Scans one depth column along the lateral axis and finds runs of consecutive Target
        /// cells. With a preferred range, the run that overlaps it most wins. Without one, a run
        /// that spans lateral zero beats one that does not. Remaining ties go to the longer run,
        /// then to the run whose centre index is closer to the preferred centre.
        /// </summary>
        private static bool TryGetAutoZoneFreeSpaceFrontSegment(
            AutoZoneFreeSpaceGrid grid,
            int depthIndex,
            int preferredLateralStart,
            int preferredLateralEnd,
            out int lateralStart,
            out int lateralEnd)
        {
            lateralStart = -1;
            lateralEnd = -1;
            if (grid == null || depthIndex < 0 || depthIndex >= grid.DepthCount)
            {
                return false;
            }

            int bestOverlapCellCount = -1;
            int bestCellCount = -1;
            double bestCenterDistance = double.MaxValue;
            // A preference counts only when its start is non-negative and its end is greater than
            // its start; otherwise the preferred centre is 0.
            bool hasPreferredLateral = preferredLateralStart >= 0 && preferredLateralEnd > preferredLateralStart;
            double preferredCenter = hasPreferredLateral ? (preferredLateralStart + preferredLateralEnd) / 2.0 : 0.0;
            int runStart = -1;
            // Going one past LateralCount acts as a non-target sentinel, so a run reaching the
            // last cell is still closed and scored.
            for (int lateralIndex = 0; lateralIndex <= grid.LateralCount; lateralIndex++)
            {
                bool isTarget = lateralIndex < grid.LateralCount && grid.Target[lateralIndex, depthIndex];
                if (isTarget)
                {
                    if (runStart < 0)
                    {
                        runStart = lateralIndex;
                    }

                    continue;
                }

                if (runStart < 0)
                {
                    continue;
                }

                int runEnd = lateralIndex;
                // Overlap of the half-open ranges. A run from 2 to 6 against a preference from 4
                // to 9 gives min(6, 9) - max(2, 4) = 2 cells.
                int overlapCellCount = hasPreferredLateral ? Math.Max(0, Math.Min(runEnd, preferredLateralEnd) - Math.Max(runStart, preferredLateralStart)) : 0;
                int cellCount = runEnd - runStart;
                double centerDistance = Math.Abs((runStart + runEnd) / 2.0 - preferredCenter);
                // runEnd is exclusive, so GetLateral(runEnd) is the run's far edge. With origin
                // -600 and cells of 300, a run from 1 to 3 spans -300 to 300 and contains zero.
                bool containsOrigin = grid.GetLateral(runStart) <= 0.0 && grid.GetLateral(runEnd) >= 0.0;
                bool selectedContainsOrigin = lateralStart >= 0 && grid.GetLateral(lateralStart) <= 0.0 && grid.GetLateral(lateralEnd) >= 0.0;
                bool isBetter;
                if (lateralStart < 0)
                {
                    isBetter = true;
                }
                else if (hasPreferredLateral && overlapCellCount != bestOverlapCellCount)
                {
                    isBetter = overlapCellCount > bestOverlapCellCount;
                }
                else if (!hasPreferredLateral && containsOrigin != selectedContainsOrigin)
                {
                    isBetter = containsOrigin;
                }
                else if (cellCount != bestCellCount)
                {
                    isBetter = cellCount > bestCellCount;
                }
                else
                {
                    isBetter = centerDistance < bestCenterDistance;
                }

                if (isBetter)
                {
                    lateralStart = runStart;
                    lateralEnd = runEnd;
                    bestOverlapCellCount = overlapCellCount;
                    bestCellCount = cellCount;
                    bestCenterDistance = centerDistance;
                }

                runStart = -1;
            }

            // False when the column has no Target cell at the given depth.
            return lateralStart >= 0 && lateralEnd > lateralStart;
        }

        /// <summary>
        /// Proposes a rectangle and narrows it to the best lateral run that has no blocked column.
        /// If one is found, it appends the result and adds its Target count to coveredCellCount. It
        /// does nothing when the list is already full or nothing clear remains.
        /// </summary>
        private static void TryAppendAutoZoneFreeSpaceFrontBand(
            AutoZoneFreeSpaceGrid grid,
            List<AutoZoneFreeSpaceCandidate> candidates,
            int depthStart,
            int depthEnd,
            int lateralStart,
            int lateralEnd,
            int preferredLateralStart,
            int preferredLateralEnd,
            ref int coveredCellCount)
        {
            if (grid == null || candidates == null || candidates.Count >= AutoZoneMaximumCount)
            {
                return;
            }

            AutoZoneFreeSpaceCandidate proposed = new AutoZoneFreeSpaceCandidate(depthStart, depthEnd, lateralStart, lateralEnd);
            if (!proposed.IsValid
                || !TryGetAutoZoneFreeSpaceClearCandidate(grid, proposed, preferredLateralStart, preferredLateralEnd, out AutoZoneFreeSpaceCandidate candidate))
            {
                return;
            }

            candidates.Add(candidate);
            coveredCellCount += CountAutoZoneFreeSpaceCandidateTargets(grid, candidate);
        }

        /// <summary>
        /// Within the proposed lateral range, finds runs of columns that contain no Blocked cell
        /// over the proposed depth span. The best run is chosen by overlap with the preferred
        /// range, then by Target count, then by width. The result keeps the proposed depth span and
        /// must contain at least one Target cell.
        /// </summary>
        private static bool TryGetAutoZoneFreeSpaceClearCandidate(
            AutoZoneFreeSpaceGrid grid,
            AutoZoneFreeSpaceCandidate proposed,
            int preferredLateralStart,
            int preferredLateralEnd,
            out AutoZoneFreeSpaceCandidate candidate)
        {
            candidate = default(AutoZoneFreeSpaceCandidate);
            if (grid == null || !proposed.IsValid)
            {
                return false;
            }

            int bestStart = -1;
            int bestEnd = -1;
            int bestOverlapCellCount = -1;
            int bestTargetCellCount = -1;
            int runStart = -1;
            for (int lateralIndex = proposed.LateralStart; lateralIndex <= proposed.LateralEnd; lateralIndex++)
            {
                // Reaching LateralEnd is treated as blocked so that a clear run touching the end
                // of the range is still closed and scored.
                bool blocked = lateralIndex >= proposed.LateralEnd || DoesAutoZoneFreeSpaceColumnContainBlockedCell(grid, proposed, lateralIndex);
                if (!blocked)
                {
                    if (runStart < 0)
                    {
                        runStart = lateralIndex;
                    }

                    continue;
                }

                if (runStart < 0)
                {
                    continue;
                }

                int runEnd = lateralIndex;
                int overlapCellCount = preferredLateralStart >= 0 && preferredLateralEnd > preferredLateralStart
                    ? Math.Max(0, Math.Min(runEnd, preferredLateralEnd) - Math.Max(runStart, preferredLateralStart))
                    : 0;
                AutoZoneFreeSpaceCandidate runCandidate = new AutoZoneFreeSpaceCandidate(proposed.DepthStart, proposed.DepthEnd, runStart, runEnd);
                int targetCellCount = CountAutoZoneFreeSpaceCandidateTargets(grid, runCandidate);
                int lateralCellCount = runEnd - runStart;
                int bestLateralCellCount = bestEnd - bestStart;
                // On the first run, bestEnd - bestStart is 0, but bestStart < 0 already accepts
                // it.
                if (bestStart < 0
                    || overlapCellCount > bestOverlapCellCount
                    || (overlapCellCount == bestOverlapCellCount && targetCellCount > bestTargetCellCount)
                    || (overlapCellCount == bestOverlapCellCount && targetCellCount == bestTargetCellCount && lateralCellCount > bestLateralCellCount))
                {
                    bestStart = runStart;
                    bestEnd = runEnd;
                    bestOverlapCellCount = overlapCellCount;
                    bestTargetCellCount = targetCellCount;
                }

                runStart = -1;
            }

            if (bestStart < 0 || bestEnd <= bestStart)
            {
                return false;
            }

            candidate = new AutoZoneFreeSpaceCandidate(proposed.DepthStart, proposed.DepthEnd, bestStart, bestEnd);
            return candidate.IsValid && CountAutoZoneFreeSpaceCandidateTargets(grid, candidate) > 0;
        }

        /// <summary>
        /// A column counts as blocked if any cell in the half-open depth span from DepthStart to
        /// DepthEnd is Blocked. The grid must not be null.
        /// </summary>
        private static bool DoesAutoZoneFreeSpaceColumnContainBlockedCell(AutoZoneFreeSpaceGrid grid, AutoZoneFreeSpaceCandidate candidate, int lateralIndex)
        {
            for (int depthIndex = candidate.DepthStart; depthIndex < candidate.DepthEnd; depthIndex++)
            {
                if (grid.Blocked[lateralIndex, depthIndex])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts Target cells inside the half-open candidate ranges; returns 0 for a null grid or
        /// an invalid candidate.
        /// </summary>
        private static int CountAutoZoneFreeSpaceCandidateTargets(AutoZoneFreeSpaceGrid grid, AutoZoneFreeSpaceCandidate candidate)
        {
            if (grid == null || !candidate.IsValid)
            {
                return 0;
            }

            int coveredCellCount = 0;
            for (int lateralIndex = candidate.LateralStart; lateralIndex < candidate.LateralEnd; lateralIndex++)
            {
                for (int depthIndex = candidate.DepthStart; depthIndex < candidate.DepthEnd; depthIndex++)
                {
                    if (grid.Target[lateralIndex, depthIndex])
                    {
                        coveredCellCount++;
                    }
                }
            }

            return coveredCellCount;
        }

        /// <summary>
        /// Stricter variant of the cover. It works on the given grid directly, without a clone and
        /// without blocking chosen rectangles. It requires a primary rectangle, and it calls the
        /// largest-rectangle search without the minimum zone depth.
        /// </summary>
        private static bool TryBuildAutoZoneFreeSpaceStrictCoveragePartition(
            AutoZoneFreeSpaceGrid grid,
            out List<AutoZoneFreeSpaceCandidate> candidates,
            out int bestCoveredCellCount)
        {
            candidates = new List<AutoZoneFreeSpaceCandidate>();
            bestCoveredCellCount = 0;
            if (grid == null || grid.DepthCount <= 0 || grid.LateralCount <= 0)
            {
                return false;
            }

            bool[,] remainingTargets = new bool[grid.LateralCount, grid.DepthCount];
            int totalTargetCellCount = 0;

            for (int lateralIndex = 0; lateralIndex < grid.LateralCount; lateralIndex++)
            {
                for (int depthIndex = 0; depthIndex < grid.DepthCount; depthIndex++)
                {
                    if (!grid.Target[lateralIndex, depthIndex])
                    {
                        continue;
                    }

                    remainingTargets[lateralIndex, depthIndex] = true;
                    totalTargetCellCount++;
                }
            }

            if (totalTargetCellCount == 0)
            {
                return false;
            }

            // Unlike the main partition, a missing primary rectangle fails the whole partition
            // here.
            if (!TryFindAutoZoneFreeSpacePrimaryRectangle(grid, remainingTargets, out AutoZoneFreeSpaceCandidate primary))
            {
                return false;
            }

            candidates.Add(primary);
            bestCoveredCellCount += MarkAutoZoneFreeSpaceCoverage(grid, remainingTargets, primary);
            // Stops at the zone limit, at full coverage, when no rectangle is found, or when a
            // rectangle adds no new coverage.
            while (candidates.Count < AutoZoneMaximumCount && bestCoveredCellCount < totalTargetCellCount)
            {
                if (!TryFindAutoZoneFreeSpaceLargestRemainingRectangle(grid, remainingTargets, out AutoZoneFreeSpaceCandidate candidate))
                {
                    break;
                }

                int coveredCount = MarkAutoZoneFreeSpaceCoverage(grid, remainingTargets, candidate);
                if (coveredCount <= 0)
                {
                    break;
                }

                candidates.Add(candidate);
                bestCoveredCellCount += coveredCount;
            }

            // Succeeds only if every Target cell was covered. The candidates and the count are
            // still returned when it fails.
            return bestCoveredCellCount == totalTargetCellCount;
        }
    }
}
