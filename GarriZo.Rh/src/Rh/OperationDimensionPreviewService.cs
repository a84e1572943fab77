/*
 * Builds dimension annotations for massing operations and publishes them to the massing designer's
 * preview conduit; only vertical split operations produce segments. Segment lists are stored per
 * preview key in a shared dictionary guarded by a lock. Every show or clear call replaces or
 * removes one entry and then republishes the merged contents of all entries, so previews for
 * several massings can be shown together, and an empty store clears the conduit. Split segments
 * measure run lengths along the split direction on both sides of the mass at base level.
 * Floor-height segments measure each floor band vertically at four corners of the mass. Geometry
 * is duplicated and passed through the massing's mirror display transform before measuring, so the
 * dimensions match the displayed side.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using GarriZo.DetailedMassing;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.DetailedMassing.Operations;
using GarriZo.Visualization;
using Rhino;
using Rhino.Geometry;

namespace GarriZo.Rh
{
    /// <summary>
    /// Dedicated preview service for operation dimensions, independent of tracker payload contracts.
    /// </summary>
    internal static class OperationDimensionPreviewService
    {
        /// <summary>
        /// Guards every read and write of the segment store; conduit calls are made outside the
        /// lock.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// Each value is the complete segment set for one preview key; it is replaced as a whole,
        /// never appended to.
        /// </summary>
        private static readonly Dictionary<int, List<ConduitDimensionSegment>> _segmentsByPreviewKey = new Dictionary<int, List<ConduitDimensionSegment>>();

        private static int GetMassingKey(Massing context)
        {
            // RuntimeHelpers.GetHashCode is identity-based and ignores any overridden GetHashCode,
            // so two value-equal massings get separate entries; a null context maps to 0.
            return context != null ? RuntimeHelpers.GetHashCode(context) : 0;
        }

        private static int ResolvePreviewKey(Massing context, int previewKey)
        {
            // A nonzero explicit key wins: previewKey 7 stores under 7 whatever the context is.
            // Key 0 falls back to the massing's identity hash.
            return previewKey != 0 ? previewKey : GetMassingKey(context);
        }

        private static void PublishAggregatedSegments(BrepPreviewConduit conduit)
        {
            // With no conduit nothing is published, but callers have already updated the store, so
            // the next publish picks those changes up.
            if (conduit == null) return;

            List<ConduitDimensionSegment> merged;
            lock (_sync)
            {
                // The merged list is built inside the lock, so the conduit receives a snapshot
                // that later store changes cannot alter.
                merged = new List<ConduitDimensionSegment>();
                foreach (var kvp in _segmentsByPreviewKey)
                {
                    if (kvp.Value == null || kvp.Value.Count == 0) continue;
                    merged.AddRange(kvp.Value);
                }
            }

            // An empty merge clears the conduit explicitly rather than setting an empty list.
            if (merged.Count == 0)
            {
                conduit.ClearDimensionSegments();
                return;
            }

            conduit.SetDimensionSegments(merged);
        }

        public static bool SupportsOperation(MassingOperation operation)
        {
            // Matches the single case handled in TryBuildMassingSegments; keep both in step when
            // adding operation types.
            return operation is VerticalSplitOperation;
        }

        public static void ShowForMassingOperation(MassingOperation operation, Massing context, int previewKey = 0)
        {
            var conduit = GarriZoPlugin.Instance?.MassingDesigner?.Conduit;
            // Without a conduit the store is left untouched as well.
            if (conduit == null) return;

            // A failed build removes this key's earlier segments, so stale dimensions do not stay
            // on screen.
            if (!TryBuildMassingSegments(operation, context, Color.DodgerBlue, out var segments))
            {
                ClearMassing(context, previewKey);
                return;
            }

            var key = ResolvePreviewKey(context, previewKey);
            lock (_sync)
            {
                _segmentsByPreviewKey[key] = segments ?? new List<ConduitDimensionSegment>();
            }
            PublishAggregatedSegments(conduit);
        }

        /// <summary>
        /// Builds segments for each operation in its own colour, concatenates them with optional
        /// floor-height dimensions, and stores the result under a single preview key that replaces
        /// any earlier set.
        /// </summary>
        public static void ShowForMassingOperations(
            IEnumerable<(MassingOperation Operation, Color Color)> operations,
            Massing context,
            int previewKey = 0,
            Color? floorSplitHeightsColor = null)
        {
            var conduit = GarriZoPlugin.Instance?.MassingDesigner?.Conduit;
            if (conduit == null) return;
            if (operations == null)
            {
                ClearMassing(context, previewKey);
                return;
            }

            var merged = new List<ConduitDimensionSegment>();
            // The first vertical split in enumeration order supplies the brep index and direction
            // for floor-height dimensions; later splits do not affect them.
            VerticalSplitOperation firstVerticalSplit = null;
            foreach (var (op, color) in operations)
            {
                if (firstVerticalSplit == null && op is VerticalSplitOperation vOp)
                    firstVerticalSplit = vOp;
                // Operations that fail or yield nothing are skipped; the key is cleared only if
                // every operation and the floor dimensions produce nothing.
                if (TryBuildMassingSegments(op, context, color, out var segments) && segments != null && segments.Count > 0)
                    merged.AddRange(segments);
            }

            // Floor heights are drawn only when a colour is given. With no vertical split in the
            // list, the split argument is null, and the floor builder uses the tallest brep and
            // the base plane X axis.
            if (floorSplitHeightsColor.HasValue &&
                TryBuildVerticalFloorHeightSegments(
                    context,
                    floorSplitHeightsColor.Value,
                    firstVerticalSplit,
                    out var floorSegments) &&
                floorSegments != null && floorSegments.Count > 0)
            {
                merged.AddRange(floorSegments);
            }

            if (merged.Count == 0)
            {
                ClearMassing(context, previewKey);
                return;
            }

            var key = ResolvePreviewKey(context, previewKey);
            lock (_sync)
            {
                _segmentsByPreviewKey[key] = merged;
            }
            PublishAggregatedSegments(conduit);
        }

        /// <summary>
        /// Removes one key's segments even when the conduit is missing; the publish then returns
        /// early.
        /// </summary>
        public static void ClearMassing(Massing context, int previewKey = 0)
        {
            var key = ResolvePreviewKey(context, previewKey);
            var conduit = GarriZoPlugin.Instance?.MassingDesigner?.Conduit;

            lock (_sync)
            {
                _segmentsByPreviewKey.Remove(key);
            }
            PublishAggregatedSegments(conduit);
        }

        /// <summary>
        /// Drops every key and clears the conduit directly instead of publishing an empty merge.
        /// </summary>
        public static void ClearMassing()
        {
            lock (_sync)
            {
                _segmentsByPreviewKey.Clear();
            }

            var conduit = GarriZoPlugin.Instance?.MassingDesigner?.Conduit;
            conduit?.ClearDimensionSegments();
        }

        private static bool TryBuildMassingSegments(
            MassingOperation operation,
            Massing context,
            Color color,
            out List<ConduitDimensionSegment> segments)
        {
            segments = null;
            // Returns false for any operation type without a builder, which callers treat as
            // "nothing to show".
            switch (operation)
            {
                case VerticalSplitOperation verticalSplit:
                    return TryBuildVerticalSplitSegments(verticalSplit, context, color, out segments);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Shows every <see cref="FloorBand"/> Z-height with single-edge L dimensions (split-edge and opposite sides).
        /// </summary>
        private static bool TryBuildVerticalFloorHeightSegments(
            Massing context,
            Color color,
            VerticalSplitOperation preferredSplit,
            out List<ConduitDimensionSegment> segments)
        {
            // Produces four vertical dimensions per floor band, at the near and far ends along the
            // split direction and at both side extremes.
            segments = null;
            if (context?.CurrentBreps == null || context.CurrentBreps.Count == 0) return false;

            // Picks the split's own mass index when valid, otherwise the tallest brep.
            var dimIdx = ResolveVerticalDimBrepIndex(context, preferredSplit);
            if (dimIdx < 0) return false;

            var mesh = context.CurrentBreps[dimIdx];
            if (mesh == null) return false;

            var basePlane = context.BasePlane;
            if (!basePlane.IsValid) return false;

            // Works on a duplicate so the mirror transform never alters the massing's stored brep.
            var displayMesh = mesh.DuplicateBrep();
            if (displayMesh == null) return false;

            if (context.TryGetMirrorDisplayTransform(out var mirrorXf))
            {
                if (!displayMesh.Transform(mirrorXf))
                    return false;

                basePlane.Transform(mirrorXf);
            }

            // The split's input brep at the same index is used only for its bounding-box centre,
            // which decides which way each label points outward.
            var displayInput = preferredSplit?.InputBreps != null
                               && dimIdx >= 0
                               && dimIdx < preferredSplit.InputBreps.Count
                               && preferredSplit.InputBreps[dimIdx] != null
                ? preferredSplit.InputBreps[dimIdx].DuplicateBrep()
                : null;
            if (displayInput != null && context.TryGetMirrorDisplayTransform(out var mirrorDisplay))
                displayInput.Transform(mirrorDisplay);
            // Without an input brep, the mirrored current brep supplies the centre instead.
            displayInput ??= displayMesh;

            // A null split gives the base plane X axis, not reversed.
            var splitDir = preferredSplit != null && preferredSplit.UseYAxisDirection ? basePlane.YAxis : basePlane.XAxis;
            if (preferredSplit != null && preferredSplit.ReverseSplitDirection) splitDir = -splitDir;
            if (!splitDir.Unitize()) return false;

            // Measurements use brep vertex locations only, so curved faces bulging beyond their
            // vertices are not measured.
            var mVerts = displayMesh.Vertices?.Select(v => v.Location).ToList();
            if (mVerts == null || mVerts.Count == 0) return false;

            var tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
            var zAx = Vector3d.ZAxis;
            // The side axis is horizontal and perpendicular to the split direction, built from
            // world Z rather than from the base plane normal.
            var side = Vector3d.CrossProduct(zAx, splitDir);
            if (!side.Unitize())
            {
                side = Vector3d.CrossProduct(Vector3d.ZAxis, splitDir);
                if (!side.Unitize()) return false;
            }

            (_, _, var anchor) = ProjectedInterval(mVerts, splitDir);
            // Because the anchor is itself a vertex, posSideMax is at least 0 and posSideMin is at
            // most 0.
            var (minSide, maxSide) = ProjectedMinMax(mVerts, side);
            var anchorSide = Dot(anchor, side);
            var posSideMax = maxSide - anchorSide;
            var posSideMin = minSide - anchorSide;

            var (minX, maxX) = ProjectedMinMax(mVerts, Vector3d.XAxis);
            var (minY, maxY) = ProjectedMinMax(mVerts, Vector3d.YAxis);
            var (minZ, maxZ) = ProjectedMinMax(mVerts, Vector3d.ZAxis);
            // The largest axis-aligned extent scales the offsets; a degenerate span falls back to
            // the Z extent, or at least 1.
            var modelSpan = Math.Max(Math.Max(maxX - minX, maxY - minY), maxZ - minZ);
            if (modelSpan <= tol) modelSpan = Math.Max(1.0, maxZ - minZ);

            // In a millimetre document, a 40000 span gives extOffset 4800 and dimShift 1200. A
            // 10000 span gives 1200, which is raised to the 1800 floor, and dimShift becomes 450.
            var extOffset = Math.Max(modelSpan * 0.12, Math.Max(tol * 35.0, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1800.0)));
            var dimShift = Math.Max(extOffset * 0.25, Math.Max(tol * 10.0, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(450.0)));

            var minTextHeight = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1200.0);
            var maxTextHeight = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
            // Text height follows the storey height, clamped. With millimetres, 3000 gives 1650,
            // which stays; 2000 gives 1100, which is raised to 1200; 6000 gives 3300, which is
            // lowered to 3000.
            var refFloor = context.StandardStoreyHeight > tol ? context.StandardStoreyHeight : context.FloorHeight;
            var textHeight = refFloor > tol ? refFloor * 0.55 : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1800.0);
            if (textHeight < minTextHeight) textHeight = minTextHeight;
            if (textHeight > maxTextHeight) textHeight = maxTextHeight;

            // Bands come from each floor brep's bounding-box Z range. Breps with invalid boxes or
            // no height above tolerance are skipped. All bands are tagged BuildingMassFacade and
            // sorted bottom-up.
            List<FloorBand> BuildBandsFromFloorBreps()
            {
                var breps = context.FloorBreps?
                    .Where(b => b != null)
                    .ToList() ?? new List<Brep>();
                if (breps.Count == 0) return new List<FloorBand>();

                var bandsFallback = new List<FloorBand>(breps.Count);
                for (var i = 0; i < breps.Count; i++)
                {
                    var bb = breps[i].GetBoundingBox(true);
                    if (!bb.IsValid) continue;
                    var h = bb.Max.Z - bb.Min.Z;
                    if (h <= tol) continue;
                    bandsFallback.Add(new FloorBand
                    {
                        BottomZ = bb.Min.Z,
                        TopZ = bb.Max.Z,
                        Height = h,
                        Kind = FloorBandKind.BuildingMassFacade
                    });
                }

                return bandsFallback.OrderBy(x => x.BottomZ).ToList();
            }

            var segs = BuildBandsFromFloorBreps();

            // The canonical floor bands are used only when the floor breps yield no bands.
            if (segs.Count == 0)
            {
                segs = context.GetCanonicalFloorBands()?
                    .Where(x => x != null && x.Height > tol)
                    .OrderBy(x => x.BottomZ)
                    .ToList() ?? new List<FloorBand>();
            }

            if (segs.Count == 0) return false;

            // Fallback outward direction, used when a corner coincides with the footprint centre.
            var labelShift = -splitDir;
            if (!labelShift.Unitize()) labelShift = -Vector3d.XAxis;

            // The near end sits at offset 0 from the anchor and the far end at the full extent
            // along the split, so each band gets 2 × 2 = 4 segments; three bands give 12.
            var (minProj, maxProj, _) = ProjectedInterval(mVerts, splitDir);
            var frontExtent = Math.Max(0.0, maxProj - minProj);
            var topShelves = new[] { 0.0, frontExtent };
            var leftRightShelves = new[] { posSideMax, posSideMin };

            // Only X and Y of the centre are kept, so outward directions are horizontal.
            var inputBand = ((GeometryBase)displayInput)?.GetBoundingBox(true) ?? displayMesh.GetBoundingBox(true);
            var inputCenter = new Point3d(inputBand.Center.X, inputBand.Center.Y, 0.0);

            segments = new List<ConduitDimensionSegment>();
            var floorHeightNumber = 0;
            // In a tower, StructuralSplit bands and the last band are labelled "M" and do not
            // advance the floor counter. Bands normal, normal, StructuralSplit, normal, normal
            // give F1, F2, M, F3, M. In other massings every band is numbered.
            var isTower = context is TowerMassing;
            for (var fi = 0; fi < segs.Count; fi++)
            {
                var band = segs[fi];
                var isLastFloorBandInTower = isTower && fi == segs.Count - 1;
                var treatAsMassTop = (isTower && band.Kind == FloorBandKind.StructuralSplit) || isLastFloorBandInTower;
                if (!treatAsMassTop)
                    floorHeightNumber++;
                var shapePrefix = treatAsMassTop ? "M" : $"F{floorHeightNumber}";
                // Invariant culture with up to three decimals: 3.5 gives "F1 3.5" and 3.14159
                // gives "F1 3.142".
                var label = $"{shapePrefix} {band.Height.ToString("0.###", CultureInfo.InvariantCulture)}";

                // All four segments of one band share this key, so the conduit can treat them as
                // one camera group.
                var cameraPairKey = Guid.NewGuid().ToString("N");
                var zCenter = 0.5 * (band.BottomZ + band.TopZ);
                // The camera origin lies at the anchor's plan position and the band's mid height.
                var cameraOrigin = new Point3d(anchor.X, anchor.Y, zCenter);
                for (var fe = 0; fe < topShelves.Length; fe++)
                {
                    for (var fs = 0; fs < leftRightShelves.Length; fs++)
                    {
                        var frontEdge = topShelves[fe];
                        var sideShift = leftRightShelves[fs];
                        // The corner uses only its X and Y below; the outward direction runs from
                        // the footprint centre through the corner.
                        var edgePoint = anchor + splitDir * frontEdge + side * sideShift;
                        var labelOffDir = new Point3d(edgePoint.X, edgePoint.Y, 0.0) - inputCenter;
                        if (!labelOffDir.Unitize()) labelOffDir = labelShift;

                        // The extension lines run horizontally outward by extOffset from the band
                        // bottom and top, the dimension line joins their ends vertically, and the
                        // label sits a further dimShift outward.
                        var pA = new Point3d(edgePoint.X, edgePoint.Y, band.BottomZ);
                        var pB = new Point3d(edgePoint.X, edgePoint.Y, band.TopZ);
                        var pAe = pA + labelOffDir * extOffset;
                        var pBe = pB + labelOffDir * extOffset;
                        var dimMid = 0.5 * (pAe + pBe);

                        segments.Add(new ConduitDimensionSegment
                        {
                            ExtensionA = new Line(pA, pAe),
                            ExtensionB = new Line(pB, pBe),
                            DimensionLine = new Line(pAe, pBe),
                            Label = label,
                            LabelPoint = dimMid + labelOffDir * dimShift,
                            TextHeight = textHeight,
                            Color = color,
                            CameraPairKey = cameraPairKey,
                            CameraPairSide = 1,
                            CameraPairOrigin = cameraOrigin,
                            CameraPairAxis = side,
                            CameraPairSelectLeftmost = true
                        });
                    }
                }
            }

            // Always true once a band exists, since each band adds four segments.
            return segments.Count > 0;
        }

        private static int ResolveVerticalDimBrepIndex(Massing context, VerticalSplitOperation preferredSplit)
        {
            // Returns -1 when no usable brep exists, which makes the floor builder give up.
            if (context?.CurrentBreps == null || context.CurrentBreps.Count == 0) return -1;
            if (preferredSplit != null)
            {
                var idx = preferredSplit.SplitMassIndex;
                if (idx >= 0 && idx < context.CurrentBreps.Count && context.CurrentBreps[idx] != null)
                    return idx;
            }

            // Ties in height keep the earliest index, because an equal dz is skipped.
            var best = -1;
            var bestDz = double.NegativeInfinity;
            for (var i = 0; i < context.CurrentBreps.Count; i++)
            {
                var b = context.CurrentBreps[i];
                if (b == null) continue;
                var bb = b.GetBoundingBox(true);
                if (!bb.IsValid) continue;
                var dz = bb.Max.Z - bb.Min.Z;
                if (dz <= bestDz) continue;
                bestDz = dz;
                best = i;
            }

            return best;
        }

        private static double Dot(Point3d p, Vector3d v)
        {
            // Treats the point as a vector from the world origin, so projections are absolute
            // scalars; only their differences are used as lengths.
            return p.X * v.X + p.Y * v.Y + p.Z * v.Z;
        }

        /// <summary>
        /// Like ProjectedMinMax but also returns the first point reaching the minimum. Empty input
        /// returns (+∞, −∞, Unset).
        /// </summary>
        private static (double min, double max, Point3d minPoint) ProjectedInterval(IEnumerable<Point3d> pts, Vector3d dir)
        {
            var min = double.PositiveInfinity;
            var max = double.NegativeInfinity;
            var minPt = Point3d.Unset;
            foreach (var pt in pts)
            {
                var scalar = Dot(pt, dir);
                if (scalar < min)
                {
                    min = scalar;
                    minPt = pt;
                }

                if (scalar > max) max = scalar;
            }

            return (min, max, minPt);
        }

        private static (double min, double max) ProjectedMinMax(IEnumerable<Point3d> pts, Vector3d dir)
        {
            var min = double.PositiveInfinity;
            var max = double.NegativeInfinity;
            foreach (var pt in pts)
            {
                var scalar = Dot(pt, dir);
                if (scalar < min) min = scalar;
                if (scalar > max) max = scalar;
            }

            return (min, max);
        }

        /// <summary>
        /// Produces two horizontal dimensions per split run, one on each side of the mass, laid on
        /// the base plane.
        /// </summary>
        private static bool TryBuildVerticalSplitSegments(
            VerticalSplitOperation split,
            Massing context,
            Color color,
            out List<ConduitDimensionSegment> segments)
        {
            segments = null;
            if (split == null || context?.CurrentBreps == null || context.CurrentBreps.Count == 0) return false;

            var splitBrepIndex = split.SplitMassIndex;
            // SplitMassIndex must address an existing current brep; otherwise nothing is drawn.
            if (splitBrepIndex < 0 || splitBrepIndex >= context.CurrentBreps.Count) return false;

            var mesh = context.CurrentBreps[splitBrepIndex];
            if (mesh == null) return false;

            var basePlane = context.BasePlane;
            if (!basePlane.IsValid) return false;

            // Use mirrored display mesh when active display mirror exists:
            // it directly represents what the user sees on the display side.
            var displayMesh = mesh.DuplicateBrep();
            if (displayMesh == null) return false;

            if (context.TryGetMirrorDisplayTransform(out var mirrorXf))
            {
                if (!displayMesh.Transform(mirrorXf))
                    return false;

                // Keep the preview plane aligned with base-plane display orientation.
                basePlane.Transform(mirrorXf);
            }

            // The split axis comes from the possibly mirrored base plane, so a mirrored mass
            // measures along its displayed axis.
            var splitDir = split.UseYAxisDirection ? basePlane.YAxis : basePlane.XAxis;
            if (split.ReverseSplitDirection) splitDir = -splitDir;
            if (!splitDir.Unitize()) return false;

            var mVertPts0 = displayMesh.Vertices?.Select(v => v.Location).ToList();
            if (mVertPts0 == null || mVertPts0.Count == 0) return false;

            // A mass spanning scalar 0..30 along the split direction gives total 30, with the
            // anchor at its start.
            var (minP, maxP, anchor) = ProjectedInterval(mVertPts0, splitDir);
            var total = maxP - minP;
            var tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? RhinoMath.ZeroTolerance;
            if (total <= tol) return false;

            // Distances at or below tolerance are dropped; the remaining order is kept.
            var splitDistances = (split.SplitDistances ?? new List<double>())
                .Where(x => x > tol)
                .ToList();
            if (splitDistances.Count == 0) return false;

            // The base plane normal is used as up unless it is zero.
            var upRef = basePlane.ZAxis.IsZero ? Vector3d.ZAxis : basePlane.ZAxis;
            var side = Vector3d.CrossProduct(upRef, splitDir);
            if (!side.Unitize())
            {
                side = Vector3d.CrossProduct(Vector3d.ZAxis, splitDir);
                if (!side.Unitize()) return false;
            }

            // Cuts are cumulative offsets from the anchor. With total 30, distances [10, 12, 15]
            // give [0, 10, 22, 30], since 37 is clamped to total. Distances [10] give [0, 10] and
            // then the closing 30. Distances [10, 20] reach 30 and stop at [0, 10, 30].
            var cuts = new List<double> { 0.0 };
            var acc = 0.0;
            for (var i = 0; i < splitDistances.Count; i++)
            {
                acc += splitDistances[i];
                if (acc >= total - tol)
                {
                    cuts.Add(total);
                    break;
                }

                cuts.Add(acc);
            }

            if (cuts[cuts.Count - 1] < total - tol)
                cuts.Add(total);

            if (cuts.Count < 2) return false;

            // The side and up extents of the vertices feed both the shelf positions and the size
            // reference.
            var (minSide, maxSide) = ProjectedMinMax(mVertPts0, side);
            var (minUp, maxUp) = ProjectedMinMax(mVertPts0, upRef);

            var zSideA = Math.Max(0.0, maxSide - minSide);
            var zSideB = Math.Max(0.0, maxUp - minUp);
            // The longest of length, width and height drives the offsets, so thin masses still get
            // readable spacing.
            var dimHeightBase = Math.Max(total, Math.Max(zSideA, zSideB));
            if (dimHeightBase <= tol) dimHeightBase = total;

            // Same sizing rule as the floor-height dimensions; see the worked numbers there.
            var extOffset = Math.Max(dimHeightBase * 0.12, Math.Max(tol * 35.0, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1800.0)));
            var dimShift = Math.Max(extOffset * 0.25, Math.Max(tol * 10.0, DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(450.0)));

            var minTextHeight = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1200.0);
            var maxTextHeight = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000.0);
            var refFloor = context.StandardStoreyHeight > tol ? context.StandardStoreyHeight : context.FloorHeight;
            var textHeight = refFloor > tol ? refFloor * 0.55 : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1800.0);
            if (textHeight < minTextHeight) textHeight = minTextHeight;
            if (textHeight > maxTextHeight) textHeight = maxTextHeight;

            // Side extremes are measured from the anchor, so posSideMax is at least 0 and
            // negSideMax is at most 0.
            var sideShelf = Dot(anchor, side);
            var posSideMax = maxSide - sideShelf;
            var negSideMax = minSide - sideShelf;
            var groundScalar = Dot(basePlane.Origin, upRef);

            // Drops a point onto the plane through the base origin normal to upRef, so all split
            // dimensions lie at base level whatever the anchor's height.
            Point3d GroundProject(Point3d p) => p - upRef * (Dot(p, upRef) - groundScalar);

            segments = new List<ConduitDimensionSegment>();
            // Each pair of consecutive cuts is one run; four cuts give three runs and six
            // segments.
            for (var ci = 0; ci < cuts.Count - 1; ci++)
            {
                var p0 = GroundProject(anchor + splitDir * cuts[ci]);
                var p1 = GroundProject(anchor + splitDir * cuts[ci + 1]);
                var run = cuts[ci + 1] - cuts[ci];
                // The label is the run length alone, e.g. 12 gives "12".
                var label = run.ToString("0.###", CultureInfo.InvariantCulture);

                // Both segments of a run share this key and origin and differ only in
                // CameraPairSide (+1 or −1).
                var cameraPairKeyPos = Guid.NewGuid().ToString("N");
                var segPosMid = 0.5 * (p0 + p1);
                // The positive-side dimension sits at the widest positive side extent and is
                // pushed outward by extOffset.
                var a0Pos = p0 + side * posSideMax;
                var a1Pos = p1 + side * posSideMax;
                var e0Pos = a0Pos + side * extOffset;
                var e1Pos = a1Pos + side * extOffset;
                var dimMidPos = 0.5 * (e0Pos + e1Pos);

                segments.Add(new ConduitDimensionSegment
                {
                    ExtensionA = new Line(a0Pos, e0Pos),
                    ExtensionB = new Line(a1Pos, e1Pos),
                    DimensionLine = new Line(e0Pos, e1Pos),
                    Label = label,
                    LabelPoint = dimMidPos + side * dimShift,
                    TextHeight = textHeight,
                    Color = color,
                    CameraPairKey = cameraPairKeyPos,
                    CameraPairSide = 1,
                    CameraPairOrigin = segPosMid,
                    CameraPairAxis = side
                });

                // The mirror image on the negative side: anchored at the minimum side extent and
                // pushed the other way.
                var a0Neg = p0 + side * negSideMax;
                var a1Neg = p1 + side * negSideMax;
                var e0Neg = a0Neg - side * extOffset;
                var e1Neg = a1Neg - side * extOffset;
                var dimMidNeg = 0.5 * (e0Neg + e1Neg);

                segments.Add(new ConduitDimensionSegment
                {
                    ExtensionA = new Line(a0Neg, e0Neg),
                    ExtensionB = new Line(a1Neg, e1Neg),
                    DimensionLine = new Line(e0Neg, e1Neg),
                    Label = label,
                    LabelPoint = dimMidNeg - side * dimShift,
                    TextHeight = textHeight,
                    Color = color,
                    CameraPairKey = cameraPairKeyPos,
                    CameraPairSide = -1,
                    CameraPairOrigin = segPosMid,
                    CameraPairAxis = side
                });
            }

            // Always true here, since at least one run exists once cuts has two entries.
            return segments.Count > 0;
        }
    }
}
