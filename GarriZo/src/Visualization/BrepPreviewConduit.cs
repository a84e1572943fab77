/*
 * Draws preview geometry in Rhino viewports: Brep edges coloured by a material tag or by highlight
 * state, shaded meshes, block meshes repeated under transforms, hover box outlines, camera-facing
 * labels and dimension segments, and translucent fills for the difference between a before and an
 * after Brep. Callers fill the public lists or call the Add and Set methods. Most setters replace
 * their state, set CachedBoundingBox to null so the next bounding-box pass recomputes it, and
 * redraw the active document. Show clears the hidden flag and enables the conduit, and Hide
 * reverses both. The selection fills are rebuilt from the operation selection when drawing finds
 * them marked dirty, except after SetOperationSelectionDeltas, which rebuilds them at once.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using GarriZo.Core;
using Rhino.Geometry.Intersect;
using System;
using System.Linq;
using Brep = Rhino.Geometry.Brep;

namespace GarriZo.Visualization
{
    /// <summary>
    /// Draws in PostDrawObjects and DrawForeground and adds its own extents in
    /// CalculateBoundingBox, all from the state below.
    /// </summary>
    public class BrepPreviewConduit : DisplayConduit
    {
        /// <summary>
        /// Empties the tagged wire, solid, text, highlight and hover collections and drops the
        /// cached box. The delete, reset and hidden-highlight sets, the operation selection,
        /// dimension segments and BlockTransforms keep their contents.
        /// </summary>
        public void Clear(){
            PreviewSolid.Clear();
            PreviewWires.Clear();
            WiresOnly.Clear();
            _highlightedBreps.Clear();
            _hoverOverlays.Clear();
            CachedBoundingBox = null;
            PreviewPodiumSolids.Clear();
            PreviewPodiumWires.Clear();
            PreviewTexts.Clear();
        }
         /// <summary>
         /// Compared with "Massing" in DisplayColours, where a match turns the none, podium and
         /// tower edge colours into DefaultColour.
         /// </summary>
         string _name{get;}
        /// <summary>
        /// Black. Used for any tag that matches no case, and for some edge colours when _name is
        /// "Massing".
        /// </summary>
        public static Color DefaultColour { get; } = Color.FromArgb(0, 0, 0);
        

        public Color GlassColour{ get; set;}
        public Color MetalColour{ get; set;}
        public Color ConcreteColour{ get; set;}
        public Color UnassignedColour { get; set; }
        public Color TowerColour { get; set; }
        public Color PodiumColour { get; set; }
        /// <summary>
        /// Per block: Item2 holds the meshes, Item3[m] the curves drawn with mesh m, Item4 the
        /// transforms (one drawn instance each) and Item5[m] the tag of mesh m. Item3 and Item5
        /// need at least as many entries as Item2, because drawing indexes them by mesh index.
        /// Item1, Item6 and Item7 are not read in this class.
        /// </summary>
        public List<Tuple<int, List<Mesh>, List<List<Curve>>, List<Transform>, List<string>, List<Brep>, string>> BlockTransforms{get; set;} = new List<Tuple<int, List<Mesh>, List<List<Curve>>, List<Transform>, List<string>, List<Brep>, string>>();
        /// <summary>
        /// Brep edges drawn with the paired tag. AddSolidBreps appends here and to PreviewSolid
        /// together, so the two lists stay index-aligned only while every addition goes through
        /// that method.
        /// </summary>
        public List<Tuple<Brep, string>> PreviewWires {get; set;}= new List<Tuple<Brep, string>>();
        public List<Tuple<Mesh, string>> PreviewSolid {get; set;}= new List<Tuple<Mesh, string>>();
        public List<Tuple<Brep, string>> PreviewPodiumWires {get; set;}= new List<Tuple<Brep, string>>();
        public List<Tuple<Mesh, string>> PreviewPodiumSolids {get; set;}= new List<Tuple<Mesh, string>>();
        /// <summary>
        /// Edge-only Breps that have no shaded mesh partner.
        /// </summary>
        public List<Tuple<Brep, string>> WiresOnly {get; set;}= new List<Tuple<Brep, string>>();
        /// <summary>
        /// World points with strings. DrawForeground draws each string on a plane facing the
        /// camera.
        /// </summary>
        public List<Tuple<Point3d,string>> PreviewTexts {get; set;} = new List<Tuple<Point3d, string>>();
        
        /// <summary>
        /// Kept within 0..1 by SetBasePreviewTransparency. Any value above ZeroTolerance sets a
        /// floor on the transparency of every shaded tag material.
        /// </summary>
        private double _basePreviewTransparency;

        /// <summary>
        /// Drawing checks these four sets with Contains, using the Breps from the wire lists and
        /// the curves from BlockTransforms, so callers pass those same objects. When an object is
        /// in more than one set, the order is highlight, then delete, then hidden highlight, then
        /// reset.
        /// </summary>
        private HashSet<GeometryBase> _highlightedBreps { get; set; } = new HashSet<GeometryBase>();
        private HashSet<GeometryBase> _highlightedHiddenBreps{ get; set; } = new HashSet<GeometryBase>();
        private HashSet<GeometryBase> _resetInputBreps{ get; set; } = new HashSet<GeometryBase>();
        private HashSet<GeometryBase> _deleteBreps{ get; set; } = new HashSet<GeometryBase>();
        /// <summary>
        /// Keyed by the pre-operation geometry. Holds the fill colour. The two dictionaries below
        /// share these keys.
        /// </summary>
        private Dictionary<GeometryBase, Color> _operationSelectionBreps { get; set; } = new Dictionary<GeometryBase, Color>();
        /// <summary>
        /// The optional post-operation Brep for a key. A key with no entry here is filled with a
        /// copy of its pre Brep.
        /// </summary>
        private Dictionary<GeometryBase, Brep> _operationSelectionPostBreps { get; set; } = new Dictionary<GeometryBase, Brep>();
        /// <summary>
        /// For each key, chooses a single boolean attempt (true) or the tolerance-fallback chain
        /// (false). A key with no entry is treated as true.
        /// </summary>
        private Dictionary<GeometryBase, bool> _operationSelectionFastDiff { get; set; } = new Dictionary<GeometryBase, bool>();
        /// <summary>
        /// Fill Breps and their meshes derived from the three dictionaries above. It is valid only
        /// while _selectionFillCacheDirty is false.
        /// </summary>
        private readonly List<CachedSelectionFill> _selectionFillCache = new List<CachedSelectionFill>();
        /// <summary>
        /// Set whenever selection or preview input changes. EnsureSelectionFillCache rebuilds the
        /// cache when it finds this set.
        /// </summary>
        private bool _selectionFillCacheDirty = true;
        /// <summary>
        /// Box outlines drawn last in PostDrawObjects. Most highlight setters clear them.
        /// </summary>
        private List<HoverOverlay> _hoverOverlays { get; set; } = new List<HoverOverlay>();
        /// <summary>
        /// Dimensions. GetVisibleDimensionSegmentsForCamera filters them against the camera before
        /// drawing.
        /// </summary>
        private List<ConduitDimensionSegment> _dimensionSegments { get; set; } = new List<ConduitDimensionSegment>();

        public Color highlightColor { get; set; } = Color.White;
        public Color highlightHiddenColor { get; set; } = Color.Gray;
        public Color deleteColor { get; set; } = Color.Red;
        public Color resetColor { get; set; } = Color.LimeGreen;
        public Color operationSelectionColor { get; set; } = Color.FromArgb(23, 190, 207);

        /// <summary>
        /// Null means stale. CalculateBoundingBox fills it on its next call and reuses it until
        /// something nulls it again.
        /// </summary>
        public BoundingBox? CachedBoundingBox { get; set; }

        /// <summary>
        /// Turns the selection fill pass in PostDrawObjects on or off without touching the cached
        /// fills.
        /// </summary>
        private bool _operationSelectionVisible = true;
        
        /// <summary>
        /// When true, CalculateBoundingBox and PostDrawObjects return at once. DrawForeground does
        /// not check it and relies on Enabled instead.
        /// </summary>
        private bool _hidden{ get; set; } = true;

        /// <summary>
        /// Starts hidden and disabled, so nothing draws until Show is called.
        /// </summary>
        public BrepPreviewConduit(string name)
        {
            _hidden = true;
            Enabled = false;
            _name = name;
        }
        /// <summary>
        /// Empties every collection, including those Clear leaves alone, and marks the fill cache
        /// dirty. It does not change Enabled or the hidden flag.
        /// </summary>
        public void Dispose()
        {
            // Clear geometry collections
            BlockTransforms.Clear();
            PreviewWires.Clear();
            PreviewSolid.Clear();
            PreviewTexts.Clear();
            PreviewPodiumSolids.Clear();
            PreviewPodiumWires.Clear();
            _highlightedBreps.Clear();
            _deleteBreps.Clear();
            _highlightedHiddenBreps.Clear();
            _resetInputBreps.Clear();
            _operationSelectionBreps.Clear();
            _operationSelectionPostBreps.Clear();
            _operationSelectionFastDiff.Clear();
            _selectionFillCache.Clear();
            _selectionFillCacheDirty = true;
            _hoverOverlays.Clear();
            _dimensionSegments.Clear();
        }

        /// <summary>
        /// Builds a new combined list on each access, in the order podium, main, then edge-only
        /// wires.
        /// </summary>
        private List<Tuple<Brep, string>> allWires
        {
            get
            {
                var wires = new List<Tuple<Brep, string>>();
                wires.AddRange(PreviewPodiumWires);
                wires.AddRange(PreviewWires);
                wires.AddRange(WiresOnly);
                return wires;
            }
        }

        /// <summary>
        /// Builds a new combined list on each access, with podium solids before main solids.
        /// </summary>
        private List<Tuple<Mesh, string>> allSolids
        {
            get
            {
                var solids = new List<Tuple<Mesh, string>>();
                solids.AddRange(PreviewPodiumSolids);
                solids.AddRange(PreviewSolid);
                return solids;
            }
        }

        /// <summary>
        /// Reports the union of every drawn item so the viewport does not clip the preview.
        /// Selection fills and text positions are not included.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            // A hidden conduit adds no extents.
            if (_hidden) return;
            
            // The full union is computed once and then reused until a setter sets the cache to
            // null.
            if (!CachedBoundingBox.HasValue)
            {
                BoundingBox totalBox = BoundingBox.Empty;

                // Include wires and solids
                foreach (var wire in allWires)
                    if (wire != null && wire.Item1 != null)
                        totalBox = BoundingBox.Union(totalBox, wire.Item1.GetBoundingBox(false));
                foreach (var solid in allSolids)
                    if (solid != null && solid.Item1 != null)
                        totalBox = BoundingBox.Union(totalBox, solid.Item1.GetBoundingBox(false));

                // Include block transforms
                for (int b = 0; b < BlockTransforms.Count; b++)
                {
                    // World extents of block meshes need each transform applied. For example, 2
                    // transforms and 3 meshes give 6 transformed copies united into the box.
                    var meshes = BlockTransforms[b].Item2;
                    foreach (Transform xf in BlockTransforms[b].Item4)
                    {
                        for (int m = 0; m < meshes.Count; m++)
                        {
                            // Transforms a duplicate, so the stored mesh stays in block space for
                            // PushModelTransform drawing.
                            Mesh dup = meshes[m].DuplicateMesh();
                            dup.Transform(xf);
                            totalBox = BoundingBox.Union(totalBox, dup.GetBoundingBox(false));
                        }
                    }
                }

                // Include hover overlays so the conduit detects when overlays need to be cleared
                for (int i = 0; i < _hoverOverlays.Count; i++)
                {
                    // Overlay endpoints are included so that a change to the overlays also changes
                    // the reported extents.
                    var edges = _hoverOverlays[i]?.Edges;
                    if (edges == null)
                        continue;
                    for (int j = 0; j < edges.Count; j++)
                    {
                        var seg = edges[j];
                        if (!seg.IsValid)
                            continue;
                        totalBox = BoundingBox.Union(totalBox, seg.From);
                        totalBox = BoundingBox.Union(totalBox, seg.To);
                    }
                }

                // Only the valid parts of each segment contribute. A segment with every part
                // invalid adds nothing.
                for (int i = 0; i < _dimensionSegments.Count; i++)
                {
                    var segment = _dimensionSegments[i];
                    if (segment == null)
                        continue;

                    if (segment.DimensionLine.IsValid)
                    {
                        totalBox = BoundingBox.Union(totalBox, segment.DimensionLine.From);
                        totalBox = BoundingBox.Union(totalBox, segment.DimensionLine.To);
                    }
                    if (segment.ExtensionA.IsValid)
                    {
                        totalBox = BoundingBox.Union(totalBox, segment.ExtensionA.From);
                        totalBox = BoundingBox.Union(totalBox, segment.ExtensionA.To);
                    }
                    if (segment.ExtensionB.IsValid)
                    {
                        totalBox = BoundingBox.Union(totalBox, segment.ExtensionB.From);
                        totalBox = BoundingBox.Union(totalBox, segment.ExtensionB.To);
                    }
                    if (segment.LabelPoint.IsValid)
                    {
                        totalBox = BoundingBox.Union(totalBox, segment.LabelPoint);
                    }
                }

                // An empty scene leaves BoundingBox.Empty cached here.
                CachedBoundingBox = totalBox;
            }

            // Uses the cached value on every call after the first.
            e.IncludeBoundingBox(CachedBoundingBox.Value);
        }

        /// <summary>
        /// Appends Breps and meshes as pairs at matching indices. If the counts differ it logs a
        /// message and adds nothing, so neither list grows.
        /// </summary>
        public void AddSolidBreps(List<Tuple<Brep, string>> breps, List<Tuple<Mesh, string>> meshes)
        {
            if (breps.Count != meshes.Count)
            {
                ReleaseConsole.WriteLine("Breps and meshes count must be equal.");
                return;
            }

            // Add the pair to both preview lists at the same index
            for (int i = 0; i < breps.Count; i++)
            {
                PreviewWires.Add(breps[i]);
                PreviewSolid.Add(meshes[i]);
            }

            // Marks the selection fills dirty so the next draw rebuilds them.
            _selectionFillCacheDirty = true;
        }

        /// <summary>
        /// Appends the Breps to WiresOnly for edge drawing, then marks the selection fills dirty.
        /// </summary>
        public void AddWiresOnly(List<Tuple<Brep, string>> breps)
        {
            WiresOnly.AddRange(breps);
            _selectionFillCacheDirty = true;
        }

        /// <summary>
        /// Appends a label that DrawForeground draws each frame.
        /// </summary>
        public void AddText(Point3d point3D, string text)
        {
            PreviewTexts.Add(new Tuple<Point3d, string>(point3D, text));
        }

        /// <summary>
        /// Draws in a fixed order: edges, selection fills, tagged solids, block instances, then
        /// hover lines. A later pass draws over an earlier one where depth testing allows.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Returns before anything is drawn while the conduit is hidden.
            if (_hidden) return;
            base.PostDrawObjects(e);

            // Both depth settings are switched on explicitly because the fill pass below turns
            // depth writing off.
            e.Display.EnableDepthWriting(true);
            e.Display.EnableDepthTesting(true);

            // Draw colored edges for each Brep's BrepEdge curves
            for (int i = 0; i < allWires.Count; i++)
            {
                var item = allWires[i];
                if (item == null || item.Item1 == null) continue;
                // For example, a Brep in both _highlightedBreps and _deleteBreps takes
                // highlightColor, because the chain below tests the highlight set first.
                bool isHighlighted = _highlightedBreps.Contains(item.Item1);
                bool isDelete = _deleteBreps.Contains(item.Item1);
                bool isResetInput = _resetInputBreps.Contains(item.Item1);
                bool isHiddenHighlighted = _highlightedHiddenBreps.Contains(item.Item1);
                Color colour;
                int thickness = 1;
                if (isHighlighted)
                {
                    colour = highlightColor;
                }
                else if (isDelete)
                {
                    colour = deleteColor;
                }
                else if (isHiddenHighlighted)
                {
                    colour = highlightHiddenColor;
                }
                else if (isResetInput)
                {
                    colour = resetColor;
                }
                else
                {
                    colour = DisplayColours(item.Item2);
                }

                // Edges are drawn from their edge curves, and edges with no curve are skipped.
                foreach (var edge in item.Item1.Edges)
                {
                    var crv = edge.EdgeCurve;
                    if (crv == null) continue;
                    e.Display.DrawCurve(crv, colour, thickness);
                }
            }

            if (_operationSelectionVisible)
            {
                // Fills are translucent and do not write depth, so geometry drawn after them is
                // not hidden behind them.
                e.Display.EnableDepthWriting(false);
                EnsureSelectionFillCache();

                // Draw nearest selection fills last to improve overlay priority facing the camera.
                var ordered = new List<CachedSelectionFill>(_selectionFillCache);
                var camera = e.Viewport.CameraLocation;
                // The comparator compares distance to the camera in reverse, so the farthest fill
                // comes first and the nearest last. A fill without a Brep is sorted as if it sat
                // at the origin.
                ordered.Sort((a, b) =>
                {
                    var aBox = a.FillBrep?.GetBoundingBox(true) ?? BoundingBox.Empty;
                    var bBox = b.FillBrep?.GetBoundingBox(true) ?? BoundingBox.Empty;
                    var aCenter = aBox.IsValid ? aBox.Center : Point3d.Origin;
                    var bCenter = bBox.IsValid ? bBox.Center : Point3d.Origin;
                    var aDist = aCenter.DistanceToSquared(camera);
                    return bCenter.DistanceToSquared(camera).CompareTo(aDist);
                });

                foreach (var fill in ordered)
                {
                    if (fill.FillBrep == null)
                        continue;

                    var c = fill.Color;
                    // The colour's alpha is forced to 255, and see-through shading comes only from
                    // the material's 0.4 transparency.
                    var opaque = Color.FromArgb(255, c.R, c.G, c.B);
                    var selectionMaterial = new DisplayMaterial(opaque)
                    {
                        BackDiffuse = opaque,
                        // Keep the delta region closer to the main operation color.
                        Transparency = 0.4
                    };

                    // Prefers the meshes cached at rebuild time. An empty mesh list falls back to
                    // shading the Brep itself, with an inward-facing solid flipped first.
                    var meshes = fill.Meshes;
                    if (meshes != null && meshes.Count > 0)
                    {
                        for (int m = 0; m < meshes.Count; m++)
                        {
                            var mesh = meshes[m];
                            if (mesh == null)
                                continue;

                            e.Display.DrawMeshShaded(mesh, selectionMaterial);
                        }
                    }
                    else
                    {
                        var safeMesh = EnsureOutwardForPreview(fill.FillBrep);
                        e.Display.DrawBrepShaded(safeMesh, selectionMaterial);
                    }
                }

                e.Display.EnableDepthWriting(true);
            }

            // Draw solid meshes with distinct colors
            for (int i = 0; i < allSolids.Count; i++)
            {
                if (allSolids[i] != null && allSolids[i].Item1 != null)
                    e.Display.DrawMeshShaded(allSolids[i].Item1, DisplayMaterials(allSolids[i].Item2));
            }

            // Draw block transforms
            for (int b = 0; b < BlockTransforms.Count; b++)
            {
                var meshes = BlockTransforms[b].Item2;
                var curvesOrCage = BlockTransforms[b].Item3;
                foreach (Transform xf in BlockTransforms[b].Item4)
                {
                    e.Display.PushModelTransform(xf);
                    for (int m = 0; m < meshes.Count; m++)
                    {
                        // Item5[m] gives both the material here and the edge colour below.
                        e.Display.DrawMeshShaded(meshes[m], DisplayMaterials(BlockTransforms[b].Item5[m]));

                        
                        // Block curves use the same highlight order as the wires, tested against
                        // the curve objects rather than Breps.
                        for (int c = 0; c < curvesOrCage[m].Count; c++)
                        {
                            Color baseColor = DisplayColours(BlockTransforms[b].Item5[m]);
                            if (_highlightedBreps.Contains(curvesOrCage[m][c]))
                                baseColor = highlightColor;
                            else if (_deleteBreps.Contains(curvesOrCage[m][c]))
                                baseColor = deleteColor;
                            else if (_highlightedHiddenBreps.Contains(curvesOrCage[m][c]))
                                baseColor = highlightHiddenColor;
                            else if (_resetInputBreps.Contains(curvesOrCage[m][c]))
                                baseColor = resetColor;
                            e.Display.DrawCurve(curvesOrCage[m][c], baseColor, 1);
                        }
                    }
                    e.Display.PopModelTransform();
                }
            }

            // Draw hover overlays on top so highlights remain visible through geometry
            for (int i = 0; i < _hoverOverlays.Count; i++)
            {
                // Overlay lines are 2 pixels thick, compared with 1 for normal edges.
                var overlay = _hoverOverlays[i];
                if (overlay?.Edges == null)
                    continue;
                for (int j = 0; j < overlay.Edges.Count; j++)
                {
                    var seg = overlay.Edges[j];
                    if (!seg.IsValid)
                        continue;
                    e.Display.DrawLine(seg, overlay.EdgeColor, 2);
                }
            }
        }

        /// <summary>
        /// Draws labels and dimensions every frame without checking the hidden flag, so it relies
        /// on Enabled being false while hidden.
        /// </summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
            // A label is skipped when no camera-facing plane can be built at its point. Labels are
            // 3000 mm high, converted to document units.
            for (int i = 0; i < PreviewTexts.Count; i++)
            {
                if (PreviewTexts[i] == null)
                    continue;

                Point3d camLoc = e.Viewport.CameraLocation;
                Vector3d camUp = e.Viewport.CameraUp;
                if (!BillboardPlane.TryBuildTowardsCameraPlane(PreviewTexts[i].Item1, camLoc, out Plane textPlane, camUp))
                    continue;

                e.Display.Draw3dText(
                    PreviewTexts[i].Item2,
                    Color.Black,
                    textPlane,
                    DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000),
                    "Arial", // font family
                    false,  // bold
                    false,  // italic
                    TextHorizontalAlignment.Center,
                    TextVerticalAlignment.Middle
                    );
            }

            // The camera filter runs again on every frame, so the dimensions shown follow the
            // camera as it moves.
            var visibleDimensionSegments = GetVisibleDimensionSegmentsForCamera(e.Viewport);

            for (int i = 0; i < visibleDimensionSegments.Count; i++)
            {
                var segment = visibleDimensionSegments[i];
                // A segment with no label text, no valid label point, or no camera-facing plane is
                // skipped whole, including its lines.
                if (segment == null || string.IsNullOrWhiteSpace(segment.Label))
                    continue;

                if (!segment.LabelPoint.IsValid)
                    continue;

                Color segmentColor = segment.Color;
                Point3d camLoc = e.Viewport.CameraLocation;
                Vector3d camUp = e.Viewport.CameraUp;
                if (!BillboardPlane.TryBuildTowardsCameraPlane(segment.LabelPoint, camLoc, out Plane textPlane, camUp))
                    continue;

                if (segment.ExtensionA.IsValid)
                {
                    e.Display.DrawLine(segment.ExtensionA, segmentColor, 1);
                }
                if (segment.ExtensionB.IsValid)
                {
                    e.Display.DrawLine(segment.ExtensionB, segmentColor, 1);
                }
                if (segment.DimensionLine.IsValid)
                {
                    e.Display.DrawLine(segment.DimensionLine, segmentColor, 2);
                }

                // A TextHeight at or below ZeroTolerance falls back to 1400 mm in document units.
                e.Display.Draw3dText(
                    segment.Label,
                    segmentColor,
                    textPlane,
                    segment.TextHeight > RhinoMath.ZeroTolerance ? segment.TextHeight : DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(1400),
                    "Arial",
                    false,
                    false,
                    TextHorizontalAlignment.Center,
                    TextVerticalAlignment.Middle
                );
            }
        }

        /// <summary>
        /// Replaces the reset set with a copy of the list, so later edits to the list have no
        /// effect. Passing null throws from the HashSet constructor. Hover overlays are dropped.
        /// </summary>
        public void SetResetInputs(List<GeometryBase> breps)
        {
            _resetInputBreps = new HashSet<GeometryBase>(breps);
            _hoverOverlays.Clear();
            CachedBoundingBox = null;
            RedrawActiveDoc();
        }
        /// <summary>
        /// Empties the set and redraws. The cached box is kept.
        /// </summary>
        public void ClearResetInputs()
        {
            _resetInputBreps.Clear();
            RedrawActiveDoc();
        }

        public void SetHighlightedHiddenBreps(List<GeometryBase> breps)
        {
            _highlightedHiddenBreps = new HashSet<GeometryBase>(breps);
            _hoverOverlays.Clear();
            CachedBoundingBox = null;
            RedrawActiveDoc();
        }
        /// <summary>
        /// Stores the colour first, so the redraw inside the other overload already uses it.
        /// </summary>
        public void SetHighlightedHiddenBreps(List<GeometryBase> breps, Color color)
        {
            highlightHiddenColor = color;
            SetHighlightedHiddenBreps(breps);
        }
        public void ClearHighlightHidden()
        {
            _highlightedHiddenBreps.Clear();
            RedrawActiveDoc();
        }

        public void SetHighlightBreps(List<GeometryBase> breps)
        {
            _highlightedBreps = new HashSet<GeometryBase>(breps);
            _hoverOverlays.Clear();
            CachedBoundingBox = null;
            RedrawActiveDoc();
        }

        public void SetHighlightBreps(List<GeometryBase> breps, Color color)
        {
            highlightColor = color;
            SetHighlightBreps(breps);
        }

        /// <summary>
        /// Also resets highlightColor to white, undoing any colour set by the two-argument
        /// overload.
        /// </summary>
        public void ClearHighlight()
        {
            _highlightedBreps.Clear();
            highlightColor = Color.White;
            RedrawActiveDoc();
        }

        /// <summary>
        /// Gives every non-null entry the same colour, either the argument or the current default.
        /// No post Breps are stored, so each fill later becomes a copy of its pre Brep.
        /// </summary>
        public void SetOperationSelectionBreps(List<GeometryBase> breps, Color? color = null)
        {
            _operationSelectionBreps = new Dictionary<GeometryBase, Color>();
            _operationSelectionPostBreps = new Dictionary<GeometryBase, Brep>();
            _operationSelectionFastDiff = new Dictionary<GeometryBase, bool>();
            if (breps != null)
            {
                var selectionColor = color ?? operationSelectionColor;
                for (int i = 0; i < breps.Count; i++)
                {
                    var brep = breps[i];
                    if (brep == null)
                        continue;
                    _operationSelectionBreps[brep] = selectionColor;
                }
            }
            // A passed colour also becomes the default for later calls that pass no colour.
            if (color.HasValue)
                operationSelectionColor = color.Value;

            _selectionFillCacheDirty = true;
            CachedBoundingBox = null;
            RedrawActiveDoc();
        }

        /// <summary>
        /// Uses each entry's own colour. Null keys are skipped, and post Breps and fast-diff flags
        /// start empty.
        /// </summary>
        public void SetOperationSelectionBreps(IReadOnlyDictionary<GeometryBase, Color> brepsWithColors)
        {
            _operationSelectionBreps = new Dictionary<GeometryBase, Color>();
            _operationSelectionPostBreps = new Dictionary<GeometryBase, Brep>();
            _operationSelectionFastDiff = new Dictionary<GeometryBase, bool>();
            if (brepsWithColors != null)
            {
                foreach (var item in brepsWithColors)
                {
                    if (item.Key == null)
                        continue;
                    _operationSelectionBreps[item.Key] = item.Value;
                }
            }

            _selectionFillCacheDirty = true;
            CachedBoundingBox = null;
            RedrawActiveDoc();
        }

        /// <summary>
        /// Stores each delta's colour, diff mode and optional post Brep under its pre Brep. The
        /// fills are built here, not at the next draw.
        /// </summary>
        public void SetOperationSelectionDeltas(IEnumerable<OperationSelectionDelta> deltas)
        {
            _operationSelectionBreps = new Dictionary<GeometryBase, Color>();
            _operationSelectionPostBreps = new Dictionary<GeometryBase, Brep>();
            _operationSelectionFastDiff = new Dictionary<GeometryBase, bool>();
            if (deltas != null)
            {
                foreach (var d in deltas)
                {
                    if (d?.PreBrep == null)
                        continue;
                    // When a pre Brep appears twice, the later colour and flag win. An earlier
                    // post Brep stays if the later delta has none.
                    _operationSelectionBreps[d.PreBrep] = d.Color;
                    _operationSelectionFastDiff[d.PreBrep] = d.PreferFastDiff;
                    if (d.PostBrep != null)
                        _operationSelectionPostBreps[d.PreBrep] = d.PostBrep;
                }
            }

            _selectionFillCacheDirty = true;
            // Runs the boolean work during this call, so the next draw does not have to build the
            // fills.
            RebuildSelectionFillCacheNow();
            CachedBoundingBox = null;
            RedrawActiveDoc();
        }

        /// <summary>
        /// Also empties the fill cache directly, so nothing stale is drawn before the next rebuild.
        /// </summary>
        public void ClearOperationSelection()
        {
            _operationSelectionBreps.Clear();
            _operationSelectionPostBreps.Clear();
            _operationSelectionFastDiff.Clear();
            _selectionFillCache.Clear();
            _selectionFillCacheDirty = true;
            CachedBoundingBox = null;
            RedrawActiveDoc();
        }

        /// <summary>
        /// Skips the redraw when the state does not change.
        /// </summary>
        public void SetOperationSelectionVisible(bool visible)
        {
            if (_operationSelectionVisible == visible)
                return;
            _operationSelectionVisible = visible;
            RedrawActiveDoc();
        }

        /// <summary>
        /// For example, 1.5 becomes 1.0 and -0.2 becomes 0.0. A change of 1e-6 or less is ignored
        /// and does not redraw.
        /// </summary>
        public void SetBasePreviewTransparency(double transparency)
        {
            double clamped = Math.Max(0.0, Math.Min(1.0, transparency));
            if (Math.Abs(_basePreviewTransparency - clamped) <= 1e-6)
                return;

            _basePreviewTransparency = clamped;
            RedrawActiveDoc();
        }

        /// <summary>
        /// Replaces the delete set with a copy of the list. Passing null throws. Hover overlays are
        /// dropped and the cached box is cleared.
        /// </summary>
        public void SetDeleteBreps(List<GeometryBase> breps)
        {
            _deleteBreps = new HashSet<GeometryBase>(breps);
            _hoverOverlays.Clear();
            CachedBoundingBox = null;
            RedrawActiveDoc();
        }

        /// <summary>
        /// Replaces all overlays. A null sequence just clears them and redraws.
        /// </summary>
        public void SetHoverBoundingBoxes(IEnumerable<BoundingBox> boxes, Color edgeColor)
        {
            _hoverOverlays.Clear();
            CachedBoundingBox = null;

            if (boxes == null)
            {
                RedrawActiveDoc();
                return;
            }

            
            
            foreach (var box in boxes)
                {
                    // IsDegenerate is non-zero when the box collapses along any axis, so a flat
                    // box draws no outline at all.
                    if (!box.IsValid || box.IsDegenerate(RhinoMath.ZeroTolerance) != 0)
                        continue;
                    var segments = CreateBoundingBoxEdges(box);
                    if (segments.Count == 0)
                        continue;

                    _hoverOverlays.Add(new HoverOverlay
                    {
                        Edges = segments,
                        EdgeColor = edgeColor
                    });
                }

            RedrawActiveDoc();
        }

        /// <summary>
        /// Oriented boxes only need IsValid. A flat box still draws its non-zero edges, because
        /// AddEdge drops only the zero-length ones.
        /// </summary>
        public void SetHoverBoxes(IEnumerable<Box> boxes, Color edgeColor)
        {
            _hoverOverlays.Clear();
            CachedBoundingBox = null;

            if (boxes == null)
            {
                RedrawActiveDoc();
                return;
            }

            foreach (var box in boxes)
            {
                if (!box.IsValid)
                    continue;
                var segments = CreateBoxEdges(box);
                if (segments.Count == 0)
                    continue;

                _hoverOverlays.Add(new HoverOverlay
                {
                    Edges = segments,
                    EdgeColor = edgeColor
                });
            }

            RedrawActiveDoc();
        }

        public void ClearHoverOverlay()
        {
            _hoverOverlays.Clear();
            CachedBoundingBox = null;
            RedrawActiveDoc();
        }

        /// <summary>
        /// Replaces the segment list. Null entries are kept but skipped when drawing and bounding.
        /// </summary>
        public void SetDimensionSegments(IEnumerable<ConduitDimensionSegment> segments)
        {
            _dimensionSegments.Clear();
            CachedBoundingBox = null;
            if (segments != null)
                _dimensionSegments.AddRange(segments);
            RedrawActiveDoc();
        }

        public void ClearDimensionSegments()
        {
            _dimensionSegments.Clear();
            CachedBoundingBox = null;
            RedrawActiveDoc();
        }

        /// <summary>
        /// Returns every segment without full pair metadata, plus, for each CameraPairKey group,
        /// the members chosen for the current camera by one of two rules. With no segments, it
        /// returns the field itself instead of a copy.
        /// </summary>
        private List<ConduitDimensionSegment> GetVisibleDimensionSegmentsForCamera(RhinoViewport viewport)
        {
            if (_dimensionSegments.Count == 0)
                return _dimensionSegments;

            var visible = new List<ConduitDimensionSegment>(_dimensionSegments.Count);
            // With no viewport, nothing is shown.
            if (viewport == null)
                return visible;

            var cameraLocation = viewport.CameraLocation;

            // Pairs are grouped by exact, case-sensitive key.
            var pairGroups = new Dictionary<string, List<ConduitDimensionSegment>>(StringComparer.Ordinal);
            for (int i = 0; i < _dimensionSegments.Count; i++)
            {
                var segment = _dimensionSegments[i];
                if (segment == null)
                    continue;

                // Pair rules apply only when a segment has a key, a non-zero side, a valid origin
                // and a valid axis. Any other segment is always visible.
                bool hasPairMetadata = !string.IsNullOrWhiteSpace(segment.CameraPairKey)
                    && segment.CameraPairSide != 0
                    && segment.CameraPairOrigin.IsValid
                    && segment.CameraPairAxis.IsValid;

                if (!hasPairMetadata)
                {
                    visible.Add(segment);
                    continue;
                }

                if (!pairGroups.TryGetValue(segment.CameraPairKey, out var group))
                {
                    group = new List<ConduitDimensionSegment>();
                    pairGroups[segment.CameraPairKey] = group;
                }

                group.Add(segment);
            }

            var cameraUp = viewport.CameraUp;
            var cameraDirection = viewport.CameraDirection;
            // This is the cross product of camera Up and camera Direction. If the two are parallel
            // it cannot be unitized, and every group uses the side rule below.
            var cameraRight = Vector3d.CrossProduct(cameraUp, cameraDirection);
            bool hasCameraRight = cameraRight.Unitize();

            foreach (var pair in pairGroups)
            {
                var group = pair.Value;
                if (group == null || group.Count == 0)
                    continue;

                // One segment asking for the leftmost choice switches its whole group to the
                // projection rule.
                bool requestLeftmost = group.Exists(s => s != null && s.CameraPairSelectLeftmost);

                // Rule A: keep only the leftmost in screen space per dimension pair,
                // falling back to the rightmost candidate, then to the first segment.
                if (requestLeftmost && hasCameraRight)
                {
                    ConduitDimensionSegment keptLeftmost = null;
                    double bestLeftDistance = double.PositiveInfinity;
                    ConduitDimensionSegment keptRightmost = null;
                    double bestRightDistance = double.PositiveInfinity;

                    // If any segment in the group has a valid normal, segments without a usable
                    // normal count as not facing the camera. If none has one, all count as facing.
                    bool hasInteriorMetadata = group.Exists(s => s != null && s.CameraPairNormal.IsValid);
                    for (int i = 0; i < group.Count; i++)
                    {
                        var dim = group[i];
                        if (dim == null)
                            continue;

                        // The sample point is the label point, else the midpoint of the dimension
                        // line, else the pair origin.
                        var sampleLabel = dim.LabelPoint.IsValid
                            ? dim.LabelPoint
                            : dim.DimensionLine.IsValid
                                ? dim.DimensionLine.PointAt(0.5)
                                : dim.CameraPairOrigin;
                        if (!sampleLabel.IsValid)
                            continue;

                        // Projection of the camera-to-sample vector onto the cross-product vector.
                        // Only negative projections are candidates.
                        double rightDot = Vector3d.Multiply(sampleLabel - cameraLocation, cameraRight);

                        // The fallback candidate is the segment with the smallest negative
                        // projection, whatever its normal.
                        bool geometryFacesCamera = rightDot < 0.0;
                        if (geometryFacesCamera && rightDot < bestRightDistance)
                        {
                            bestRightDistance = rightDot;
                            keptRightmost = dim;
                        }

                        // The preferred candidate also needs its normal to point toward the
                        // camera. For example, with projections -3 (normal away), -1 (normal
                        // toward) and 2, the -1 segment is shown. If no normal faced the camera,
                        // the -3 segment would be shown instead.
                        bool interiorFacesCamera = true;
                        if (hasInteriorMetadata)
                        {
                            interiorFacesCamera = false;
                            var normal = dim.CameraPairNormal;
                            if (normal.IsValid && normal.Unitize())
                            {
                                var cameraDir = cameraLocation - sampleLabel;
                                interiorFacesCamera = Vector3d.Multiply(normal, cameraDir) > 0.0;
                            }
                        }

                        if (!interiorFacesCamera)
                            continue;

                        if (!geometryFacesCamera)
                            continue;

                        if (rightDot < bestLeftDistance)
                        {
                            bestLeftDistance = rightDot;
                            keptLeftmost = dim;
                        }
                    }

                    if (keptLeftmost != null)
                    {
                        visible.Add(keptLeftmost);
                    }
                    else if (keptRightmost != null)
                    {
                        visible.Add(keptRightmost);
                    }
                    else
                    {
                        // If no projection is negative, the first non-null segment of the group is
                        // shown.
                        for (int i = 0; i < group.Count; i++)
                        {
                            if (group[i] == null)
                                continue;
                            visible.Add(group[i]);
                            break;
                        }
                    }

                    continue;
                }

                // Rule B: default. Keep dimensions where their interior side faces the camera.
                for (int i = 0; i < group.Count; i++)
                {
                    var dim = group[i];
                    if (dim == null)
                        continue;

                    // A zero axis cannot be unitized, so that segment is always shown.
                    var axis = dim.CameraPairAxis;
                    if (!axis.Unitize())
                    {
                        visible.Add(dim);
                        continue;
                    }

                    var toCamera = cameraLocation - dim.CameraPairOrigin;
                    // A camera exactly on the origin's plane counts as side +1. For example, with
                    // axis (1,0,0), origin x=10 and the camera at x=4, the dot product is -6, so
                    // segments with side -1 are shown.
                    int cameraSide = Vector3d.Multiply(toCamera, axis) >= 0.0 ? 1 : -1;
                    if (dim.CameraPairSide == cameraSide)
                    {
                        visible.Add(dim);
                    }
                }
            }

            return visible;
        }

        /// <summary>
        /// Keeps the valid edges from the box's 12 edges, in GetEdges order.
        /// </summary>
        private static List<Line> CreateBoundingBoxEdges(BoundingBox box)
        {
            var edges = new List<Line>();
            var boxEdges = box.GetEdges();
            if (boxEdges == null)
                return edges;

            for (int i = 0; i < boxEdges.Length; i++)
            {
                var seg = boxEdges[i];
                if (!seg.IsValid)
                    continue;
                edges.Add(seg);
            }

            return edges;
        }

        /// <summary>
        /// Corners are the box's interval extents evaluated in its own plane. p0 to p3 lie at
        /// minimum Z and p4 to p7 at maximum Z, both going round in the same order.
        /// </summary>
        private static List<Line> CreateBoxEdges(Box box)
        {
            var edges = new List<Line>();
            double minX = box.X.Min;
            double maxX = box.X.Max;
            double minY = box.Y.Min;
            double maxY = box.Y.Max;
            double minZ = box.Z.Min;
            double maxZ = box.Z.Max;

            var p0 = box.Plane.PointAt(minX, minY, minZ);
            var p1 = box.Plane.PointAt(maxX, minY, minZ);
            var p2 = box.Plane.PointAt(maxX, maxY, minZ);
            var p3 = box.Plane.PointAt(minX, maxY, minZ);
            var p4 = box.Plane.PointAt(minX, minY, maxZ);
            var p5 = box.Plane.PointAt(maxX, minY, maxZ);
            var p6 = box.Plane.PointAt(maxX, maxY, maxZ);
            var p7 = box.Plane.PointAt(minX, maxY, maxZ);

            // Bottom face
            AddEdge(edges, p0, p1);
            AddEdge(edges, p1, p2);
            AddEdge(edges, p2, p3);
            AddEdge(edges, p3, p0);

            // Top face
            AddEdge(edges, p4, p5);
            AddEdge(edges, p5, p6);
            AddEdge(edges, p6, p7);
            AddEdge(edges, p7, p4);

            // Verticals
            AddEdge(edges, p0, p4);
            AddEdge(edges, p1, p5);
            AddEdge(edges, p2, p6);
            AddEdge(edges, p3, p7);

            return edges;
        }

        /// <summary>
        /// Drops segments no longer than ZeroTolerance, so collapsed box directions add no points.
        /// </summary>
        private static void AddEdge(List<Line> edges, Point3d a, Point3d b)
        {
            var line = new Line(a, b);
            if (line.IsValid && line.Length > RhinoMath.ZeroTolerance)
            {
                edges.Add(line);
            }
        }


        /// <summary>
        /// Empties the delete set, clears the cached box and redraws.
        /// </summary>
        public void ClearDelete()
        {
            _deleteBreps.Clear();
            CachedBoundingBox = null;
            RedrawActiveDoc();
        }

        /// <summary>
        /// Does nothing when there is no active document.
        /// </summary>
        private static void RedrawActiveDoc()
        {
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }


        /// <summary>
        /// Sets the flag and disables the conduit before checking for a document, so the conduit is
        /// hidden even when only the log message appears.
        /// </summary>
        public void Hide()
        {
            _hidden = true;
            Enabled = false;
            var activeDoc = Rhino.RhinoDoc.ActiveDoc;
            if (activeDoc == null){
                ReleaseConsole.WriteLine("no rhino doc");
                return;
            }
            activeDoc.Views.Redraw();
        }

        /// <summary>
        /// The redraw runs through InvokeOnUiThread, because redrawing views goes through the UI
        /// thread.
        /// </summary>
        public void Show()
        {
            _hidden = false;
            Enabled = true;
            Rhino.RhinoApp.InvokeOnUiThread(new System.Action(RedrawActiveDoc));
        }

        /// <summary>
        /// The 12 or fewer edges of one hovered box and the colour they are drawn in.
        /// </summary>
        private sealed class HoverOverlay
        {
            public Color EdgeColor { get; set; }
            public List<Line> Edges { get; set; } = new List<Line>();
        }

        /// <summary>
        /// One fill: FillBrep is the unflipped delta piece, and Meshes are its shading meshes built
        /// from an outward-facing copy. An empty mesh list makes drawing shade FillBrep instead.
        /// </summary>
        private sealed class CachedSelectionFill
        {
            public Brep FillBrep { get; set; }
            public Color Color { get; set; }
            public List<Mesh> Meshes { get; set; } = new List<Mesh>();
        }

        /// <summary>
        /// Called from the draw pass. It rebuilds only when some setter has marked the cache dirty.
        /// </summary>
        private void EnsureSelectionFillCache()
        {
            if (!_selectionFillCacheDirty)
                return;

            RebuildSelectionFillCacheNow();
        }

        /// <summary>
        /// Recomputes every fill from the selection dictionaries and then clears the dirty flag. It
        /// runs boolean operations and meshing, so its cost grows with the selection.
        /// </summary>
        private void RebuildSelectionFillCacheNow()
        {
            _selectionFillCache.Clear();

            if (_operationSelectionBreps.Count == 0)
            {
                _selectionFillCacheDirty = false;
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            // Without an active document, SqrtEpsilon is used as the tolerance.
            double tolerance = doc?.ModelAbsoluteTolerance ?? RhinoMath.SqrtEpsilon;

            foreach (var pair in _operationSelectionBreps)
            {
                // Keys that are not Breps get no fill.
                var pre = pair.Key as Brep;
                if (pre == null)
                    continue;

                _operationSelectionPostBreps.TryGetValue(pair.Key, out var post);

                // A key with no stored flag uses the single-attempt diff.
                bool preferFastDiff = true;
                if (_operationSelectionFastDiff.TryGetValue(pair.Key, out var fastDiff))
                    preferFastDiff = fastDiff;

                var fillBreps = BuildDeltaFillBreps(pre, post, tolerance, preferFastDiff);
                for (int i = 0; i < fillBreps.Count; i++)
                {
                    var fill = fillBreps[i];
                    if (fill == null)
                        continue;

                    // Meshes an outward-facing copy so the shading faces the right way. The cache
                    // still stores the original fill.
                    var previewFill = EnsureOutwardForPreview(fill);
                    // Falls back to MeshingParameters.Default only if FastRenderMesh is null.
                    var meshSettings = MeshingParameters.FastRenderMesh ?? MeshingParameters.Default;
                    var meshes = Mesh.CreateFromBrep(previewFill, meshSettings);
                    var outMeshes = new List<Mesh>();
                    if (meshes != null)
                    {
                        for (int m = 0; m < meshes.Length; m++)
                        {
                            var mesh = meshes[m];
                            if (mesh == null)
                                continue;

                            // Improve interior shading for non-manifold inflated blob meshes.
                            mesh.UnifyNormals();
                            // Normals are recomputed after UnifyNormals so shading matches the
                            // unified face orientation.
                            mesh.Normals.ComputeNormals();
                            outMeshes.Add(mesh);
                        }
                    }

                    // Each fill piece gets the colour of the key it came from.
                    _selectionFillCache.Add(new CachedSelectionFill
                    {
                        FillBrep = fill,
                        Color = pair.Value,
                        Meshes = outMeshes
                    });
                }
            }

            _selectionFillCacheDirty = false;
        }

        /// <summary>
        /// Returns a flipped copy only for a closed solid whose orientation is Inward. Any other
        /// input comes back as the same object, so the caller's Brep is never changed.
        /// </summary>
        private static Brep EnsureOutwardForPreview(Brep brep)
        {
            if (brep == null)
                return null;
            if (!brep.IsSolid)
                return brep;
            if (brep.SolidOrientation != BrepSolidOrientation.Inward)
                return brep;

            var flipped = brep.DuplicateBrep();
            flipped.Flip();
            return flipped;
        }

        /// <summary>
        /// Builds the Breps that show how pre differs from post. It returns a copy of pre when post
        /// is null, copies of both when their boxes do not touch, and otherwise the significant
        /// pieces of pre minus post and post minus pre.
        /// </summary>
        private static List<Brep> BuildDeltaFillBreps(Brep pre, Brep post, double tolerance, bool preferFastDiff)
        {
            var output = new List<Brep>();

            if (pre == null)
                return output;
            // With no post Brep, the whole pre Brep is filled.
            if (post == null)
            {
                output.Add(pre.DuplicateBrep());
                return output;
            }

            // The boxes are compared before any boolean is run. Boxes that do not overlap return
            // both Breps whole without one.
            var preBox = pre.GetBoundingBox(true);
            var postBox = post.GetBoundingBox(true);

            // Disjoint sets cannot produce a boolean overlap, so keep both directly.
            if (preBox.IsValid && postBox.IsValid && !BoxesOverlap(preBox, postBox))
            {
                output.Add(pre.DuplicateBrep());
                output.Add(post.DuplicateBrep());
                return output;
            }

            // For example, if post is pre extended upward and both booleans succeed, pre minus
            // post is empty and post minus pre is the added slab, so only the slab is filled.
            var removed = preferFastDiff
                ? TryBooleanDifferenceOnce(pre, post, tolerance)
                : TryBooleanDifferenceWithToleranceFallback(pre, post, tolerance);
            var added = preferFastDiff
                ? TryBooleanDifferenceOnce(post, pre, tolerance)
                : TryBooleanDifferenceWithToleranceFallback(post, pre, tolerance);

            // Both significance filters are scaled by the size of the union of the two boxes.
            var referenceBox = pre.GetBoundingBox(true);
            if (post != null)
                referenceBox.Union(post.GetBoundingBox(true));

            AppendSignificantDeltaPieces(output, removed, tolerance, referenceBox);
            AppendSignificantDeltaPieces(output, added, tolerance, referenceBox);

            // If every piece was filtered out or a boolean failed, the whole pre Brep is filled
            // instead, so a selection never shows nothing.
            if (output.Count == 0 && pre != null)
                output.Add(pre.DuplicateBrep());

            return output;
        }

        /// <summary>
        /// Touching counts as overlap. For example, a.Max.X = 5 and b.Min.X = 5 send the pair to
        /// the booleans.
        /// </summary>
        private static bool BoxesOverlap(BoundingBox a, BoundingBox b)
        {
            return a.Min.X <= b.Max.X && a.Max.X >= b.Min.X
                && a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y
                && a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;
        }

        /// <summary>
        /// A single boolean attempt. An exception returns null, the same as no result.
        /// </summary>
        private static Brep[] TryBooleanDifferenceOnce(Brep minuend, Brep subtrahend, double tolerance)
        {
            if (minuend == null || subtrahend == null)
                return null;

            // The tolerance is floored at SqrtEpsilon so a zero document tolerance is never passed
            // to the boolean.
            double booleanTolerance = Math.Max(tolerance, RhinoMath.SqrtEpsilon);
            try
            {
                return Brep.CreateBooleanDifference(minuend, subtrahend, booleanTolerance);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Appends the pieces that are solid, valid, not tiny, not slivers and large enough in
        /// volume. The pieces are added themselves, not copies.
        /// </summary>
        private static void AppendSignificantDeltaPieces(List<Brep> output, Brep[] pieces, double tolerance, BoundingBox referenceBox)
        {
            if (output == null)
                return;
            if (pieces == null || pieces.Length == 0)
                return;

            double tol = Math.Max(tolerance, RhinoMath.SqrtEpsilon);
            // With an invalid reference box only the tolerance-based minimums apply.
            double scaleDiag = referenceBox.IsValid ? referenceBox.Diagonal.Length : 0.0;

            // Absolute filters to suppress scalar fragments while preserving large/meaningful changes.
            double minDiag = Math.Max(tol * 20.0, scaleDiag * 0.00001);
            // For example, with tol 0.001 and a diagonal of 100: minDiag is 0.02, minVolume is
            // max(2e-7, 1e-4) = 1e-4 and sliverMinSpan is 0.005.
            double minVolume = Math.Max(tol * tol * tol * 200.0, scaleDiag * scaleDiag * scaleDiag * 1e-10);

            // Tighter sliver killer: thin-in-one-dimension fragments are usually numeric edge artifacts.
            double sliverMinSpan = Math.Max(tol * 5.0, scaleDiag * 0.00005);
            // A piece is a sliver only when both checks hold: the smallest span is below
            // sliverMinSpan, and the smallest span is under 0.2% of the largest.
            double sliverMaxAspect = 0.002;

            for (int i = 0; i < pieces.Length; i++)
            {
                var piece = pieces[i];
                if (piece == null || !piece.IsSolid)
                    continue;

                var bb = piece.GetBoundingBox(true);
                if (!bb.IsValid)
                    continue;
                if (bb.Diagonal.Length < minDiag)
                    continue;

                // 3D aspect ratio check to catch sliver outputs.
                double sx = Math.Abs(bb.Max.X - bb.Min.X);
                // For example, a 10 by 10 by 0.003 piece has a smallest span of 0.003, below
                // 0.005, and an aspect of 0.0003, so it is dropped.
                double sy = Math.Abs(bb.Max.Y - bb.Min.Y);
                double sz = Math.Abs(bb.Max.Z - bb.Min.Z);
                double maxSpan = Math.Max(sx, Math.Max(sy, sz));
                double minSpan = Math.Min(sx, Math.Min(sy, sz));
                // When even the largest span is within tolerance, aspect is set to 1, so the
                // sliver test does not apply to that piece.
                double aspect = maxSpan > tol ? (minSpan / maxSpan) : 1.0;
                if (minSpan < sliverMinSpan && aspect < sliverMaxAspect)
                    continue;
                // A piece whose volume cannot be computed is dropped.
                var props = VolumeMassProperties.Compute(piece);
                if (props == null)
                    continue;
                if (props.Volume < minVolume)
                    continue;

                output.Add(piece);
            }
        }

        /// <summary>
        /// Tries pre minus post at six growing tolerances, and then with the subtrahend nudged each
        /// way. It returns the first non-empty result, else the last non-null result, else null.
        /// </summary>
        private static Brep[] TryBooleanDifferenceWithToleranceFallback(Brep minuend, Brep subtrahend, double baseTolerance)
        {
            if (minuend == null || subtrahend == null)
                return null;

            double tol = Math.Max(baseTolerance, RhinoMath.SqrtEpsilon);
            // For example, a base tolerance of 0.001 gives attempts at 0.001, 0.002, 0.005, 0.01,
            // 0.02 and 0.05.
            var multipliers = new[] { 1.0, 2.0, 5.0, 10.0, 20.0, 50.0 };
            Brep[] lastResult = null;

            for (int i = 0; i < multipliers.Length; i++)
            {
                Brep[] result = null;
                try
                {
                    result = Brep.CreateBooleanDifference(minuend, subtrahend, tol * multipliers[i]);
                }
                catch
                {
                    result = null;
                }

                if (result == null)
                    continue;

                // An empty array is kept as the fallback answer but does not stop the loop.
                lastResult = result;
                if (result.Length > 0)
                    return result;
            }

            // Last-resort fallback: perturb subtrahend slightly along the line between box centers,
            // then retry CreateBooleanDifference. This can resolve degenerate/coincident geometry.
            var minBox = minuend.GetBoundingBox(true);
            // The nudge is skipped unless both boxes are valid.
            var subBox = subtrahend.GetBoundingBox(true);
            if (minBox.IsValid && subBox.IsValid)
            {
                // The direction runs from the subtrahend's centre to the minuend's. When the
                // centres coincide, the Z axis is used.
                var dir = minBox.Center - subBox.Center;
                if (!dir.Unitize())
                    dir = Vector3d.ZAxis;
                double boxDiag = (minBox.Diagonal.Length + subBox.Diagonal.Length) * 0.5;
                // For example, tol 0.001 with diagonals 100 and 120 gives an average of 110, so
                // 110 * 1e-6 = 0.00011. The nudge is therefore 0.002.
                double nudgeDist = Math.Max(tol * 2.0, boxDiag * 0.000001);
                // Moves the subtrahend away from the minuend centre first, then toward it.
                var nudgeVector = new[] { -1, 1 };

                for (int n = 0; n < nudgeVector.Length; n++)
                {
                    var nudged = subtrahend.DuplicateBrep();
                    if (nudged == null)
                        continue;

                    // Only the duplicate is moved, so the subtrahend passed in is left where it
                    // was.
                    nudged.Transform(Transform.Translation(dir * (nudgeVector[n] * nudgeDist)));

                    for (int i = 0; i < multipliers.Length; i++)
                    {
                        Brep[] result = null;
                        try
                        {
                            result = Brep.CreateBooleanDifference(minuend, nudged, tol * multipliers[i]);
                        }
                        catch
                        {
                            result = null;
                        }

                        if (result == null)
                            continue;

                        lastResult = result;
                        if (result.Length > 0)
                            return result;
                    }
                }
            }

            // Returns null if every attempt threw or returned null.
            return lastResult;
        }


        /// <summary>
        /// Builds a fresh material for each tag. "_dim" raises transparency to at least 0.6, and
        /// the base preview setting can raise it further. For example, "glass_dim" with base 0.3
        /// gets glass colour at 0.6.
        /// </summary>
        private DisplayMaterial DisplayMaterials(string tag)
        {
            bool isDimmed = IsDimmedPreviewTag(tag);
            string baseTag = NormalizePreviewTag(tag);
            var material = BuildBaseDisplayMaterial(baseTag);

            if (isDimmed)
            {
                // Keep dimmed assignees readable but visually de-emphasized.
                material.Transparency = Math.Max(material.Transparency, 0.6);
            }

            // The base transparency only raises transparency and never lowers it.
            if (_basePreviewTransparency > RhinoMath.ZeroTolerance)
            {
                material.Transparency = Math.Max(material.Transparency, _basePreviewTransparency);
            }

            return material;
        }

        /// <summary>
        /// Cases match exactly and are case-sensitive. A null or unknown tag gets DefaultColour.
        /// </summary>
        private DisplayMaterial BuildBaseDisplayMaterial(string tag)
        {
            switch (tag)
            {
                case "glass":
                    return new DisplayMaterial(GlassColour);
                case "metal":
                    return new DisplayMaterial(MetalColour);
                case "concrete":
                    return new DisplayMaterial(ConcreteColour);
                case "podium":
                    return new DisplayMaterial(PodiumColour);
                case "tower":
                    return new DisplayMaterial(TowerColour);
                case "none":
                    return new DisplayMaterial(UnassignedColour);
                case "preview":
                    return new DisplayMaterial(Color.FromArgb(180, 30, 30));
                default:
                    return new DisplayMaterial(DefaultColour);
            }
        }

        /// <summary>
        /// Edge colours ignore the "_dim" suffix. When _name is "Massing", the none, podium and
        /// tower tags draw in DefaultColour, while glass, metal and concrete keep their colours.
        /// </summary>
        private Color DisplayColours(string tag)
        {
            tag = NormalizePreviewTag(tag);
            // Checked on every call, so a _name that equals "Massing" affects every edge-colour
            // lookup.
            bool isMassingMode = string.Equals(_name, "Massing", StringComparison.Ordinal);

            switch (tag)
            {
                case "glass":
                    return GlassColour;
                case "metal":
                    return MetalColour;
                case "concrete":
                    return ConcreteColour;
                case "none":
                    return isMassingMode ? DefaultColour : UnassignedColour;
                case "podium":
                    return isMassingMode ? DefaultColour : PodiumColour;
                case "tower":
                    return isMassingMode ? DefaultColour : TowerColour;
                case "preview":
                    return Color.FromArgb(180, 30, 30);
                default:
                    return DefaultColour;
            }
        }

        /// <summary>
        /// Case-sensitive suffix test. Null or whitespace tags are never dimmed.
        /// </summary>
        private static bool IsDimmedPreviewTag(string tag)
        {
            return !string.IsNullOrWhiteSpace(tag)
                && tag.EndsWith("_dim", StringComparison.Ordinal);
        }

        /// <summary>
        /// Removes one trailing "_dim", so "glass_dim_dim" becomes "glass_dim", which matches no
        /// case. Null and whitespace pass through unchanged.
        /// </summary>
        private static string NormalizePreviewTag(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
                return tag;

            // For example, "podium_dim" becomes "podium".
            if (tag.EndsWith("_dim", StringComparison.Ordinal))
                return tag.Substring(0, tag.Length - "_dim".Length);

            return tag;
        }

        
    }
}
