/*
 * Drives the massing designer from test code. It adds empty buildings, imports buildings from a
 * selection of closed plan curves and text labels, bakes massing breps onto Rhino layers, switches
 * the preview conduit and writes test snapshots to disk. Plan import flows from CreateFromPlan to
 * BuildCurveContainment, which nests each curve under the smallest curve enclosing it.
 * AssignTextToCurves then pairs each curve with at most one label, and BuildFromAssignments turns
 * podium curves, plus the tower curves overlapping them, into buildings before handling leftover
 * towers. Every instance method that reads the form or designer depends on the pair given to the
 * constructor, which TearDown clears.
 */
using GarriZo.DetailedMassing;
using GarriZo.Rh;
using GarriZo.Rh.MassingUI;
using GarriZo.Testing.DataModels;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarriZo.Testing
{
    /// <summary>
    /// Instance state is only the form and designer pair. The plan-import helpers are static and
    /// work solely on the candidate lists passed to them.
    /// </summary>
    public class MassingActions : ActionsBase
    {
        /// <summary>
        /// Appends one empty building to the designer and returns its view. Each step is traced
        /// through qm, so when the trace variable is set, the log shows how far the method got
        /// before any exception.
        /// </summary>
        public BuildingMassingView AddNewBuilding()
        {
            qm("enter");
            // Checked first so that an instance without a designer, such as one after TearDown,
            // fails with a clear message rather than a null dereference further down.
            if (_massingDesigner == null)
            {
                throw new InvalidOperationException("MassingActions not initialized: massing designer was null.");
            }

            // The new id is one past the largest id among views that have a model, the same rule
            // as GetNextBuildingId. For example, ids 0 and 3 give 4. If every view lacks a model,
            // DefaultIfEmpty(-1) yields 0, and a null or empty list keeps the initial 0.
            int nextId = 0;
            if (_massingDesigner.BuildingViews != null && _massingDesigner.BuildingViews.Count > 0)
            {
                nextId = _massingDesigner.BuildingViews
                    .Where(v => v?.Model != null)
                    .Select(v => v.Model.Id)
                    .DefaultIfEmpty(-1)
                    .Max() + 1;
            }
            qm("computed_nextId", nextId.ToString());

            var newBuilding = new BuildingMassing(nextId);
            qm("created_BuildingMassing", $"id={newBuilding?.Id}");
            // Shared floor tags are taken through each tag's Clone() result. They become inherited
            // tags only when at least one non-null tag exists. A null result from the designer
            // leaves sharedTags null and skips the assignment.
            var sharedTags = _massingDesigner.GetSharedFloorTagsOrDefault()
                ?.Where(x => x != null)
                .Select(x => x.Clone())
                .ToList();
            if (sharedTags is { Count: > 0 })
            {
                newBuilding.FloorSystem.InheritedTags = sharedTags;
            }
            // Own tags always start as an empty list, so the new building begins with inherited
            // tags only.
            newBuilding.FloorSystem.Tags = new List<GarriZo.DetailedMassing.BuildingFloorTagDefinition>();
            var view = new BuildingMassingView(newBuilding, false);
            qm("created_BuildingMassingView", view == null ? "null" : "ok");
            qm("before_BuildingViews_Add");
            // The view is added before the rebuild callback runs so the refreshed form can see it.
            // With no form or no callback, the building is added without any UI refresh.
            _massingDesigner.BuildingViews.Add(view);
            qm("after_BuildingViews_Add", $"count={_massingDesigner.BuildingViews?.Count ?? -1}");
            qm("before_RebuildCallback_Invoke");
            _massingForm?.RebuildCallback?.Invoke();
            qm("after_RebuildCallback_Invoke");
            qm("return");
            return view;
        }

        /// <summary>
        /// Imports buildings from a user selection of closed plan curves and text labels. Curves
        /// and labels are turned into candidates, curves are nested by containment, and labels are
        /// paired with curves. The designer is finalized and the building list rebuilt only when at
        /// least one building results. Reasons for skipped items accumulate in messages.
        /// </summary>
        public void CreateFromPlan()
        {
            // Preselected objects are accepted, and any count from one upward is allowed.
            // Cancelling or selecting nothing returns before any document access.
            var objRefs = CurrentSelectionService.GetObjects(
                "Select closed plan curves and 3D text labels.",
                ObjectType.Curve | ObjectType.Annotation,
                minCount: 1,
                maxCount: int.MaxValue,
                allowPreselection: true);

            if (objRefs == null || objRefs.Length == 0)
            {
                return;
            }

            var messages = new List<string>();
            var curves = new List<PlanCurveCandidate>();
            var texts = new List<PlanTextCandidate>();
            // The plugin's current document is preferred, with the active document as fallback.
            // Its absolute tolerance drives every planarity, containment and area comparison that
            // follows.
            var doc = GarriZoPlugin.Instance?.CurrentDocument ?? RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return;
            }
            var tol = doc.ModelAbsoluteTolerance;

            for (int i = 0; i < objRefs.Length; i++)
            {
                var objRef = objRefs[i];
                if (objRef == null)
                {
                    continue;
                }

                var objId = objRef.ObjectId;
                // Geometry is looked up by id in the document. Ids that no longer resolve are
                // skipped silently, as are geometry kinds other than curve, text entity and text
                // dot.
                var geometry = doc.Objects.FindId(objId)?.Geometry;
                if (geometry == null)
                {
                    continue;
                }

                if (geometry is Curve curve)
                {
                    // Only closed planar curves bound a region, and the containment tests and the
                    // plan brep step below rely on that.
                    if (!curve.IsClosed || !curve.IsPlanar(tol))
                    {
                        messages.Add($"Skipped curve {objId}: not closed planar.");
                        continue;
                    }

                    if (!curve.TryGetPlane(out var plane, tol))
                    {
                        messages.Add($"Skipped curve {objId}: could not resolve plane.");
                        continue;
                    }

                    // Area properties supply the centroid used for ordering and distance ranking.
                    // The area is stored as an absolute value, so a curve's orientation cannot
                    // make an enclosing curve look smaller than what it encloses.
                    var area = AreaMassProperties.Compute(curve);
                    if (area == null)
                    {
                        messages.Add($"Skipped curve {objId}: could not compute centroid/area.");
                        continue;
                    }

                    // DuplicateCurve gives the candidate its own curve object for the geometric
                    // tests that follow.
                    curves.Add(new PlanCurveCandidate
                    {
                        Id = objId,
                        Curve = curve.DuplicateCurve(),
                        Plane = plane,
                        Centroid = area.Centroid,
                        Area = Math.Abs(area.Area)
                    });
                    continue;
                }

                if (geometry is TextEntity textEntity)
                {
                    // Hit points start with the text plane origin. When the bounding box is valid,
                    // the centroid moves to the box centre, and the centre plus the eight box
                    // corners are added, for up to ten points tested for containment.
                    var rawText = (textEntity.PlainText ?? string.Empty);
                    var worldPoint = textEntity.Plane.Origin;
                    var hitPoints = new List<Point3d> { worldPoint };
                    var bounds = geometry.GetBoundingBox(true);
                    if (bounds.IsValid)
                    {
                        worldPoint = bounds.Center;
                        hitPoints.Add(worldPoint);
                        hitPoints.AddRange(bounds.GetCorners());
                    }
                    // Floors and type are parsed from the same plain text; for example, "Tower 12"
                    // gives 12 floors and the Tower type.
                    texts.Add(new PlanTextCandidate
                    {
                        Id = objId,
                        TextEntity = textEntity,
                        RawText = rawText,
                        Centroid = worldPoint,
                        HitPoints = hitPoints,
                        Bounds = bounds,
                        Floors = TryParsePositiveInteger(rawText),
                        Type = ParseMassingType(rawText)
                    });
                    continue;
                }

                // Text dots follow the same path as text entities, anchored on the dot point, but
                // carry no TextEntity.
                if (geometry is TextDot textDot)
                {
                    var rawText = textDot.Text ?? string.Empty;
                    var worldPoint = textDot.Point;
                    var hitPoints = new List<Point3d> { worldPoint };
                    var bounds = geometry.GetBoundingBox(true);
                    if (bounds.IsValid)
                    {
                        worldPoint = bounds.Center;
                        hitPoints.Add(worldPoint);
                        hitPoints.AddRange(bounds.GetCorners());
                    }
                    texts.Add(new PlanTextCandidate
                    {
                        Id = objId,
                        TextEntity = null,
                        RawText = rawText,
                        Centroid = worldPoint,
                        HitPoints = hitPoints,
                        Bounds = bounds,
                        Floors = TryParsePositiveInteger(rawText),
                        Type = ParseMassingType(rawText)
                    });
                }
            }

            // Labels alone create nothing; without at least one usable curve, there is nothing to
            // pair them with.
            if (curves.Count == 0)
            {
                return;
            }

            // Containment must run before assignment because the parent and child links it writes
            // decide each curve's expected podium or tower type.
            BuildCurveContainment(curves, tol);
            var assignments = AssignTextToCurves(curves, texts, tol, messages);
            if (assignments.Count == 0)
            {
                return;
            }

            var mappings = BuildFromAssignments(assignments, messages);
            // Finalization and the list-only rebuild run only when BuildFromAssignments created
            // and added at least one building.
            if (mappings.Count > 0)
            {
                MassingCreationWorkflowHelper.FinalizeAfterCreation(_massingDesigner, () => _massingForm?.RebuildBuildingListOnly(), true);
            }
        }

        /// <summary>
        /// Turns paired curves into buildings. Each podium, taken in centroid X then Y order,
        /// becomes one building that also takes every still-unclaimed tower whose footprint is not
        /// disjoint from it. Towers left over each become their own building. Buildings that end up
        /// with no massing are reported and dropped; the rest are appended to the designer and
        /// returned.
        /// </summary>
        private List<BuildingMassingView> BuildFromAssignments(Dictionary<Guid, ImportedCurveAssignment> assignments, List<string> warnings)
        {
            var mappings = new List<BuildingMassingView>();
            var used = new HashSet<Guid>();
            // Ids continue from the designer's highest id and advance once per created view, even
            // when that building is later dropped, so the ids of added buildings can have gaps.
            int nextBuildingId = GetNextBuildingId();
            var doc = GarriZoPlugin.Instance?.CurrentDocument ?? RhinoDoc.ActiveDoc;
            // Tolerance falls back to 1e-6 when no document is available.
            var tol = doc?.ModelAbsoluteTolerance ?? 1e-6;

            // Deterministic candidate ordering prevents "same input, different result" behavior
            // when dictionary enumeration/order changes between runs.
            var podiums = assignments.Values
                .Where(x => x.Type == ImportedMassingType.Podium)
                .OrderBy(x => x.Curve.Centroid.X)
                .ThenBy(x => x.Curve.Centroid.Y)
                .ToList();

            var towers = assignments.Values
                .Where(x => x.Type == ImportedMassingType.Tower)
                .OrderBy(x => x.Curve.Centroid.X)
                .ThenBy(x => x.Curve.Centroid.Y)
                .ToList();

            for (int i = 0; i < podiums.Count; i++)
            {
                var podium = podiums[i];
                // The building exists before its podium is applied, so a podium whose breps fail
                // can still yield a building made only of its nested towers.
                var view = CreateEmptyBuildingView(nextBuildingId++);
                if (view == null) continue;

                if (ApplyPodium(view.Model, podium))
                {
                    used.Add(podium.Curve.Id);
                }

                // A tower overlapping two podiums goes to the first podium in X, Y order. It is
                // marked used there and so filtered out for later podiums.
                var nestedTowers = towers
                    .Where(x => !used.Contains(x.Curve.Id))
                    .Where(x => CurvesBelongToSameBuildingByFootprintOverlap(podium.Curve, x.Curve, tol))
                    .ToList();

                for (int t = 0; t < nestedTowers.Count; t++)
                {
                    var tower = nestedTowers[t];
                    if (ApplyTower(view.Model, tower))
                    {
                        used.Add(tower.Curve.Id);
                    }
                }

                // The model is wrapped in a fresh view for the result. Only buildings that gained
                // a podium or at least one tower are kept.
                if (view.Model.PodiumMassing != null || view.Model.TowerMassing.Count > 0)
                {
                    mappings.Add(new BuildingMassingView(view.Model, false));
                }
                else
                {
                    warnings.Add($"Skipped podium curve {podium.Curve.Id}: could not create any massing geometry.");
                }
            }

            // Towers that overlapped a podium but failed ApplyTower there are not marked used.
            // They are tried once more here as a building of their own.
            var standaloneTowers = towers
                .Where(x => !used.Contains(x.Curve.Id))
                .OrderBy(x => x.Curve.Centroid.X)
                .ThenBy(x => x.Curve.Centroid.Y)
                .ToList();

            for (int i = 0; i < standaloneTowers.Count; i++)
            {
                var tower = standaloneTowers[i];
                var view = CreateEmptyBuildingView(nextBuildingId++);
                if (view == null) continue;

                if (ApplyTower(view.Model, tower))
                {
                    mappings.Add(new BuildingMassingView(view.Model, false));
                }
                else
                {
                    warnings.Add($"Skipped tower curve {tower.Curve.Id}: could not create massing geometry.");
                }
            }

            // The designer's list is only extended after every building has been built.
            for (int i = 0; i < mappings.Count; i++)
            {
                _massingDesigner.BuildingViews.Add(mappings[i]);
            }

            return mappings;
        }

        /// <summary>
        /// Returns one past the highest model id. It returns 0 for a null or empty list, or for a
        /// list whose views all lack models.
        /// </summary>
        private int GetNextBuildingId()
        {
            if (_massingDesigner.BuildingViews == null || _massingDesigner.BuildingViews.Count == 0)
            {
                return 0;
            }

            return _massingDesigner.BuildingViews
                .Where(v => v?.Model != null)
                .Select(v => v.Model.Id)
                .DefaultIfEmpty(-1)
                .Max() + 1;
        }

        /// <summary>
        /// Builds a detached building with the designer's shared floor tags inherited through
        /// Clone() and an empty own tag list. This is the same setup as AddNewBuilding, but it
        /// neither adds the building nor refreshes the form.
        /// </summary>
        private BuildingMassingView CreateEmptyBuildingView(int buildingId)
        {
            var model = new BuildingMassing(buildingId);
            var sharedTags = _massingDesigner.GetSharedFloorTagsOrDefault()
                ?.Where(x => x != null)
                .Select(x => x.Clone())
                .ToList();
            if (sharedTags is { Count: > 0 })
            {
                model.FloorSystem.InheritedTags = sharedTags;
            }
            model.FloorSystem.Tags = new List<GarriZo.DetailedMassing.BuildingFloorTagDefinition>();
            return new BuildingMassingView(model, false);
        }

        /// <summary>
        /// Resolves plan breps for the curve at an elevation of floors times floor height and, on
        /// success, installs them as the building's podium. A floor height of zero or less is
        /// replaced by the millimetre helper's result for 3000. For example, a floor height of 3.5
        /// and 4 floors give an elevation of 14. Returns false, leaving the building untouched,
        /// when the breps cannot be resolved.
        /// </summary>
        private static bool ApplyPodium(BuildingMassing building, ImportedCurveAssignment assignment)
        {
            var floorHeight = building.FloorHeight > 0 ? building.FloorHeight : GarriZo.DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000);
            var elevation = assignment.Floors * floorHeight;
            if (!MassingInputSetupHelper.TryResolvePlanInputBreps(assignment.Curve.Id, elevation, out var breps))
            {
                return false;
            }

            // The podium is built from the breps and an empty guid list. ApplyPlanInput then
            // records the curve id, label id, floor count and floor height on it before it
            // replaces the building's podium.
            var podium = new PodiumMassing(breps, new List<Guid>(), building);
            MassingInputSetupHelper.ApplyPlanInput(
                podium,
                breps,
                assignment.Curve.Id,
                assignment.Text?.Id,
                assignment.Floors,
                floorHeight);
            building.PodiumMassing = podium;
            return true;
        }

        /// <summary>
        /// Uses the same brep resolution and elevation rule as ApplyPodium, but adds the result as
        /// one more tower instead of replacing the podium.
        /// </summary>
        private static bool ApplyTower(BuildingMassing building, ImportedCurveAssignment assignment)
        {
            var floorHeight = building.FloorHeight > 0 ? building.FloorHeight : GarriZo.DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(3000);
            var elevation = assignment.Floors * floorHeight;
            if (!MassingInputSetupHelper.TryResolvePlanInputBreps(assignment.Curve.Id, elevation, out var breps))
            {
                return false;
            }

            // The tower count is read before AddTower, so it equals the number of towers already
            // on the building when this one is created.
            var tower = new TowerMassing(building.TowerMassing.Count, breps, new List<Guid>(), building);
            MassingInputSetupHelper.ApplyPlanInput(
                tower,
                breps,
                assignment.Curve.Id,
                assignment.Text?.Id,
                assignment.Floors,
                floorHeight);
            building.AddTower(tower);
            return true;
        }

        /// <summary>
        /// Unknown is the zero default. A label with neither keyword and a curve with no nesting
        /// both start as Unknown.
        /// </summary>
        private enum ImportedMassingType
        {
            Unknown = 0,
            Podium = 1,
            Tower = 2
        }

        /// <summary>
        /// ParentId names the smallest curve that strictly contains this one, and ChildIds lists
        /// the curves that chose this one as parent. Both are filled only by BuildCurveContainment.
        /// A curve with children is treated as a podium, and one with only a parent as a tower.
        /// </summary>
        private sealed class PlanCurveCandidate
        {
            public Guid Id;
            public Curve Curve;
            public Plane Plane;
            public Point3d Centroid;
            public double Area;
            public Guid? ParentId;
            public List<Guid> ChildIds = new List<Guid>();
        }

        /// <summary>
        /// Floors is null when the text holds no positive integer. Bounds stays Empty unless a
        /// valid bounding box was found, which turns off the grid and footprint tests in
        /// IsTextInsideCurve.
        /// </summary>
        private sealed class PlanTextCandidate
        {
            public Guid Id;
            public TextEntity TextEntity;
            public Point3d Centroid;
            public string RawText;
            public List<Point3d> HitPoints = new List<Point3d>();
            public BoundingBox Bounds = BoundingBox.Empty;
            public int? Floors;
            public ImportedMassingType Type;
        }

        /// <summary>
        /// Type is the type resolved from the curve's nesting, which can differ from the type
        /// parsed from the label. Floors is always positive here.
        /// </summary>
        private sealed class ImportedCurveAssignment
        {
            public PlanCurveCandidate Curve;
            public PlanTextCandidate Text;
            public ImportedMassingType Type;
            public int Floors;
        }

        /// <summary>
        /// Pairs each curve with at most one label, then keeps only curves whose label has a
        /// positive floor count and a resolvable type. A greedy pass over every curve and
        /// containing-label pair comes first; two recovery passes then cover curves still without a
        /// label. Example: podium A holds tower B, "Podium 3" lies inside A only, and "Tower 12"
        /// lies inside both B and A. A's pairs sort first, its exact-type pair wins, so A takes
        /// "Podium 3" and B then takes "Tower 12".
        /// </summary>
        private static Dictionary<Guid, ImportedCurveAssignment> AssignTextToCurves(
            List<PlanCurveCandidate> curves,
            List<PlanTextCandidate> texts,
            double tol,
            List<string> warnings)
        {
            // Texts assigned to each curve.
            var assignedTextsByCurve = new Dictionary<Guid, List<PlanTextCandidate>>();
            for (int i = 0; i < curves.Count; i++)
            {
                assignedTextsByCurve[curves[i].Id] = new List<PlanTextCandidate>();
            }

            // Expected type comes only from nesting. A curve with children expects Podium, a
            // nested curve without children expects Tower, and a lone curve expects Unknown.
            var expectedTypesByCurve = curves.ToDictionary(
                c => c.Id,
                c => c.ChildIds != null && c.ChildIds.Count > 0
                    ? ImportedMassingType.Podium
                    : (c.ParentId.HasValue ? ImportedMassingType.Tower : ImportedMassingType.Unknown));
            // For each label, maps a curve id to that curve's rank among the curves containing the
            // label, with 0 for the smallest by area. It is used again when picking the final
            // label per curve.
            var textContainmentRanks = new Dictionary<Guid, Dictionary<Guid, int>>();

            var potentialMatchesByCurve = new Dictionary<Guid, List<PlanTextCandidate>>();
            for (int i = 0; i < curves.Count; i++)
            {
                potentialMatchesByCurve[curves[i].Id] = new List<PlanTextCandidate>();
            }

            var globalCandidates = new List<(Guid CurveId, PlanTextCandidate Text, int ContainmentRank, double Distance, int Ambiguity, int TypeMismatch)>();

            for (int ti = 0; ti < texts.Count; ti++)
            {
                var text = texts[ti];
                // A label can sit inside several nested curves, and ordering by area makes rank 0
                // the innermost one.
                var candidateCurves = curves
                    .Where(c => IsTextInsideCurve(c, text, tol))
                    .OrderBy(c => c.Area) // smallest curve first for deterministic choice
                    .ToList();

                if (candidateCurves.Count == 0)
                {
                    warnings.Add($"Skipped text {text.Id}: not inside any closed curve.");
                    continue;
                }

                var rankByCurve = new Dictionary<Guid, int>();
                for (int ri = 0; ri < candidateCurves.Count; ri++)
                {
                    rankByCurve[candidateCurves[ri].Id] = ri;
                }
                textContainmentRanks[text.Id] = rankByCurve;

                for (int ci = 0; ci < candidateCurves.Count; ci++)
                {
                    var curve = candidateCurves[ci];
                    potentialMatchesByCurve[curve.Id].Add(text);
                    var expectedType = expectedTypesByCurve.TryGetValue(curve.Id, out var resolvedType)
                        ? resolvedType
                        : ImportedMassingType.Unknown;
                    // Ambiguity 0 for podium-expected curves makes podiums claim labels before
                    // towers and lone curves in the sort below.
                    int ambiguity = expectedType == ImportedMassingType.Podium ? 0 : 1;
                    // TypeMismatch ends up 0 only when both label and curve types are known and
                    // equal. Unknown on either side counts the same as a real mismatch.
                    int typeMismatch = 1;
                    if (text.Type == ImportedMassingType.Unknown || expectedType == ImportedMassingType.Unknown)
                    {
                        typeMismatch = 1;
                    }
                    else if (text.Type == expectedType)
                    {
                        typeMismatch = 0;
                    }
                    var distance = text.Centroid.DistanceTo(curve.Centroid);
                    globalCandidates.Add((curve.Id, text, ci, distance, ambiguity, typeMismatch));
                }
            }

            var usedTextIds = new HashSet<Guid>();
            var usedCurves = new HashSet<Guid>();

            // Candidate scoring: podium curves first, then type match, smallest containing curve, nearest centroid.
            var sortedCandidates = globalCandidates
                .OrderBy(x => x.Ambiguity)
                .ThenBy(x => x.TypeMismatch)
                .ThenBy(x => x.ContainmentRank)
                .ThenBy(x => x.Distance);
            // Walking the sorted pairs, the first pair whose label and curve are both still free
            // is accepted, so each label and each curve is used at most once.
            foreach (var candidate in sortedCandidates)
            {
                if (usedTextIds.Contains(candidate.Text.Id))
                {
                    continue;
                }
                if (usedCurves.Contains(candidate.CurveId))
                {
                    continue;
                }
                usedTextIds.Add(candidate.Text.Id);
                usedCurves.Add(candidate.CurveId);
                assignedTextsByCurve[candidate.CurveId].Add(candidate.Text);
            }

            // Give each curve still without text one of the remaining unused texts.
            for (int ci = 0; ci < curves.Count; ci++)
            {
                var curve = curves[ci];
                if (usedCurves.Contains(curve.Id))
                {
                    continue;
                }

                // Recovery path 1: try any unused text that is still inside this curve.
                if (potentialMatchesByCurve.TryGetValue(curve.Id, out var containing) && containing != null)
                {
                    // Among unused labels that contained this curve, an exact type match is
                    // preferred first, then the nearest centroid.
                    var inferredType = expectedTypesByCurve.TryGetValue(curve.Id, out var expected) ? expected : ImportedMassingType.Unknown;
                    var inside = containing
                        .Where(candidateText => candidateText != null && !usedTextIds.Contains(candidateText.Id))
                        .OrderBy(candidateText =>
                        {
                            if (inferredType == ImportedMassingType.Unknown || candidateText.Type == ImportedMassingType.Unknown)
                            {
                                return 1;
                            }
                            return candidateText.Type == inferredType ? 0 : 1;
                        })
                        .ThenBy(candidateText => candidateText.Centroid.DistanceTo(curve.Centroid))
                        .FirstOrDefault();
                    if (inside != null)
                    {
                        assignedTextsByCurve[curve.Id].Add(inside);
                        usedTextIds.Add(inside.Id);
                        usedCurves.Add(curve.Id);
                        warnings.Add($"Curve {curve.Id}: recovered assignment using remaining inside text {inside.Id}.");
                        continue;
                    }
                }

                // Recovery path 2: if this curve had no inside candidates, anchor it to nearest remaining text.
                var nearestUnused = texts
                    .Where(t => t != null && !usedTextIds.Contains(t.Id))
                    .OrderBy(t => t.Centroid.DistanceTo(curve.Centroid))
                    .FirstOrDefault();
                // This fallback ignores containment, so a curve can be paired with a label lying
                // outside it. It takes effect while any unused label remains and adds no warning.
                if (nearestUnused != null)
                {
                    assignedTextsByCurve[curve.Id].Add(nearestUnused);
                    usedTextIds.Add(nearestUnused.Id);
                    usedCurves.Add(curve.Id);
                }
            }

            var result = new Dictionary<Guid, ImportedCurveAssignment>();
            for (int i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                if (!assignedTextsByCurve.TryGetValue(curve.Id, out var matchingTexts) || matchingTexts.Count == 0)
                {
                    warnings.Add($"Skipped curve {curve.Id}: no text inside curve.");
                    continue;
                }

                // Expected classification by DAG intent:
                // - curve with child => podium
                // - curve with no child and with parent => tower
                ImportedMassingType expectedType = ImportedMassingType.Unknown;
                if (curve.ChildIds != null && curve.ChildIds.Count > 0)
                {
                    expectedType = ImportedMassingType.Podium;
                }
                else if (curve.ParentId.HasValue)
                {
                    expectedType = ImportedMassingType.Tower;
                }

                // Pick single text for this curve:
                // 1) strictly preferred exact type for this curve (podium text with podium curve, tower text with tower curve)
                // 2) smallest containing curve
                // 3) nearest centroid
                var best = matchingTexts
                    .OrderBy(t => (expectedType != ImportedMassingType.Unknown && t.Type != ImportedMassingType.Unknown)
                        ? (t.Type == expectedType ? 0 : 1)
                        : 1)
                    .ThenBy(t => textContainmentRanks.TryGetValue(t.Id, out var rankByCurve) && rankByCurve.TryGetValue(curve.Id, out var rank)
                        ? rank
                        : int.MaxValue)
                    .ThenBy(t => t.Centroid.DistanceTo(curve.Centroid))
                    .FirstOrDefault();

                if (best == null)
                {
                    continue;
                }

                // A paired label without digits, or with only zero, leaves the curve out. That
                // label is not offered to another curve.
                if (!best.Floors.HasValue || best.Floors.Value <= 0)
                {
                    warnings.Add($"Skipped curve {curve.Id}: text has no positive floor count.");
                    continue;
                }

                // Nesting overrides the label: a curve with children is a podium even if its label
                // says tower.
                var resolvedType = ResolveTypeForCurve(curve, best.Type, curves);
                if (resolvedType == ImportedMassingType.Unknown)
                {
                    warnings.Add($"Skipped curve {curve.Id}: unable to determine tower/podium type.");
                    continue;
                }

                result[curve.Id] = new ImportedCurveAssignment
                {
                    Curve = curve,
                    Text = best,
                    Type = resolvedType,
                    Floors = best.Floors.Value
                };

                if (matchingTexts.Count > 1)
                {
                    warnings.Add($"Curve {curve.Id}: multiple texts found, using best match text {best.Id}.");
                }
            }

            return result;
        }

        /// <summary>
        /// Type priority is children first, then a parent, then the parsed label. A lone curve with
        /// an unrecognised label resolves to Unknown and is dropped by the caller. For example, a
        /// lone curve labelled "Tower 20" becomes a tower, while the same curve labelled "20" is
        /// skipped.
        /// </summary>
        private static ImportedMassingType ResolveTypeForCurve(
            PlanCurveCandidate curve,
            ImportedMassingType parsedType,
            List<PlanCurveCandidate> allCurves)
        {
            if (curve.ChildIds != null && curve.ChildIds.Count > 0)
            {
                return ImportedMassingType.Podium;
            }

            if (curve.ParentId.HasValue)
            {
                return ImportedMassingType.Tower;
            }

            if (parsedType == ImportedMassingType.Podium || parsedType == ImportedMassingType.Tower)
            {
                return parsedType;
            }

            // Unknown curve without parent/child typing => ignore to avoid accidental tower windows
            // for incomplete plan groups.
            return ImportedMassingType.Unknown;
        }

        /// <summary>
        /// Any relationship other than Disjoint counts, so the tower may lie inside the podium,
        /// contain it or cross its edge. The test runs in the podium's plane.
        /// </summary>
        private static bool CurvesBelongToSameBuildingByFootprintOverlap(PlanCurveCandidate podium, PlanCurveCandidate tower, double tol)
        {
            if (podium?.Curve == null || tower?.Curve == null)
            {
                return false;
            }

            // Edge-touching counts as overlap intent for plan grouping.
            var rel = Curve.PlanarClosedCurveRelationship(tower.Curve, podium.Curve, podium.Plane, tol);
            return rel != RegionContainment.Disjoint;
        }

        /// <summary>
        /// For every curve, picks as parent the smallest-area curve that contains it and links both
        /// ways, comparing every pair of curves. Only the immediate parent is kept. With C inside B
        /// inside A, C's parent is B and B's is A, so B has both a child and a parent and resolves
        /// as a podium. ChildIds is only appended to, so each candidate list should pass through
        /// here once.
        /// </summary>
        private static void BuildCurveContainment(List<PlanCurveCandidate> curves, double tol)
        {
            for (int i = 0; i < curves.Count; i++)
            {
                var child = curves[i];
                PlanCurveCandidate bestParent = null;
                for (int j = 0; j < curves.Count; j++)
                {
                    if (i == j) continue;
                    var candidateParent = curves[j];
                    if (!IsCurveInsideCurve(child, candidateParent, tol)) continue;
                    if (bestParent == null || candidateParent.Area < bestParent.Area)
                    {
                        bestParent = candidateParent;
                    }
                }

                if (bestParent != null)
                {
                    child.ParentId = bestParent.Id;
                    bestParent.ChildIds.Add(child.Id);
                }
            }
        }

        private static bool IsCurveInsideCurve(PlanCurveCandidate child, PlanCurveCandidate parent, double tol)
        {
            if (child?.Curve == null || parent?.Curve == null)
            {
                return false;
            }

            // Containment must be larger than child area to avoid identical-area false positives.
            if (parent.Area <= child.Area + tol)
            {
                return false;
            }

            // The relationship is evaluated in the parent's plane. Only AInsideB and Disjoint are
            // taken as final answers.
            var rel = Curve.PlanarClosedCurveRelationship(child.Curve, parent.Curve, parent.Plane, tol);
            if (rel == RegionContainment.AInsideB)
            {
                return true;
            }
            if (rel == RegionContainment.Disjoint)
            {
                return false;
            }

            // Fallback sampling reduces false negatives from overlap/intersection relationships.
            var domain = child.Curve.Domain;
            // For relationships such as crossing or touching, eight points at normalized
            // parameters 0.0625, 0.1875 and so on up to 0.9375 must all lie inside or on the
            // parent. A single point outside rejects the nesting.
            const int sampleCount = 8;
            for (int i = 0; i < sampleCount; i++)
            {
                var t = domain.ParameterAt((i + 0.5) / sampleCount);
                var p = child.Curve.PointAt(t);
                if (!IsPointInsideCurve(parent, p, tol))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The point is projected onto the curve's plane first, so height differences are ignored.
        /// A label above or below a plan curve still tests as inside, and points on the curve count
        /// as inside.
        /// </summary>
        private static bool IsPointInsideCurve(PlanCurveCandidate curve, Point3d point, double tol)
        {
            if (curve?.Curve == null)
            {
                return false;
            }

            var projected = curve.Plane.ClosestPoint(point);
            var contain = curve.Curve.Contains(projected, curve.Plane, tol);
            return contain == PointContainment.Inside || contain == PointContainment.Coincident;
        }

        /// <summary>
        /// Tries progressively broader tests and returns true on the first hit: the stored hit
        /// points, then a 3 by 3 grid over the bounding box, then the plane-projected bounding
        /// rectangle overlapping the curve, and finally the centroid alone.
        /// </summary>
        private static bool IsTextInsideCurve(PlanCurveCandidate curve, PlanTextCandidate text, double tol)
        {
            if (curve?.Curve == null || text == null)
            {
                return false;
            }

            // A null hit point list is treated as empty.
            var samplePoints = text.HitPoints ?? new List<Point3d>();
            for (int i = 0; i < samplePoints.Count; i++)
            {
                if (IsPointInsideCurve(curve, samplePoints[i], tol))
                {
                    return true;
                }
            }

            // Add a dense in-plane footprint sample grid for robust overlap detection.
            // This handles long text where few points (hit/centroid/corners) can still
            // be considered outside by strict point containment.
            if (text.Bounds.IsValid)
            {
                var min = text.Bounds.Min;
                var max = text.Bounds.Max;
                // tx and ty take 0, 0.5 and 1, giving the box corners, edge midpoints and centre
                // in X and Y at mid height. For example, a box from (0,0,5) to (10,2,5) yields x
                // in {0,5,10} and y in {0,1,2}, all at z 5.
                for (int gx = 0; gx <= 2; gx++)
                {
                    var tx = gx / 2.0;
                    var x = min.X + (max.X - min.X) * tx;
                    for (int gy = 0; gy <= 2; gy++)
                    {
                        var ty = gy / 2.0;
                        var y = min.Y + (max.Y - min.Y) * ty;
                        var zMid = min.Z + (max.Z - min.Z) * 0.5;
                        var gridPoint = new Point3d(x, y, zMid);
                        if (IsPointInsideCurve(curve, gridPoint, tol))
                        {
                            return true;
                        }
                    }
                }

                // Solid-overlap mode: if the text footprint's vertical span crosses
                // the target plane, project that span onto the plane as a 2D footprint
                // and require overlap/inside relation with target curve.
                var footprintCurve = BuildProjectedTextFootprintCurve(curve.Plane, text.Bounds, tol);
                if (footprintCurve != null)
                {
                    // The rectangle is compared with the curve in the curve's plane, and any
                    // result other than Disjoint counts as inside.
                    var footprintRel = Curve.PlanarClosedCurveRelationship(footprintCurve, curve.Curve, curve.Plane, tol);
                    if (footprintRel != RegionContainment.Disjoint)
                    {
                        return true;
                    }
                }
            }

            // The centroid test is the last resort once the hit points, grid and rectangle have
            // all missed.
            return IsPointInsideCurve(curve, text.Centroid, tol);
        }

        /// <summary>
        /// Returns the bounding box's outline projected onto the plane as a closed rectangle. It
        /// returns null for an invalid plane or box, extents rejected by RhinoMath.IsValidDouble,
        /// or an invalid polyline.
        /// </summary>
        private static Curve BuildProjectedTextFootprintCurve(Plane plane, BoundingBox worldBounds, double tol)
        {
            if (!plane.IsValid || !worldBounds.IsValid)
            {
                return null;
            }

            // BoundingBox is world-axis aligned, not guaranteed plane-axis aligned.
            // Build footprint from plane-local extents of all 8 bbox corners.
            var corners = worldBounds.GetCorners();
            if (corners == null || corners.Length == 0)
            {
                return null;
            }

            double minU = double.MaxValue, minV = double.MaxValue;
            double maxU = double.MinValue, maxV = double.MinValue;

            for (int i = 0; i < corners.Length; i++)
            {
                // Corners that cannot be mapped into plane coordinates are left out of the
                // extents.
                if (!plane.RemapToPlaneSpace(corners[i], out var p))
                {
                    continue;
                }
                minU = Math.Min(minU, p.X);
                minV = Math.Min(minV, p.Y);
                maxU = Math.Max(maxU, p.X);
                maxV = Math.Max(maxV, p.Y);
            }

            if (!RhinoMath.IsValidDouble(minU) || !RhinoMath.IsValidDouble(maxU) ||
                !RhinoMath.IsValidDouble(minV) || !RhinoMath.IsValidDouble(maxV))
            {
                return null;
            }

            // Expand tiny boxes slightly to avoid degenerate closed curve.
            var epsilon = Math.Max(tol * 2.0, RhinoMath.SqrtEpsilon);
            minU -= epsilon;
            minV -= epsilon;
            maxU += epsilon;
            maxV += epsilon;

            var p0 = plane.PointAt(minU, minV);
            var p1 = plane.PointAt(maxU, minV);
            var p2 = plane.PointAt(maxU, maxV);
            var p3 = plane.PointAt(minU, maxV);
            // Five points, with the first repeated, close the rectangle for the planar
            // closed-curve relationship test.
            var polyline = new Polyline(new[] { p0, p1, p2, p3, p0 });
            if (!polyline.IsValid || polyline.Count < 5)
            {
                return null;
            }

            return polyline.ToNurbsCurve();
        }

        /// <summary>
        /// Takes the first run of digits anywhere in the text; for example, "Tower 12" gives 12 and
        /// "P2 x 5" gives 2. Returns null for blank text, no digits, zero, or a number too large
        /// for int.
        /// </summary>
        private static int? TryParsePositiveInteger(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            var match = Regex.Match(text, @"\d+");
            if (!match.Success)
            {
                return null;
            }

            if (!int.TryParse(match.Value, out var value))
            {
                return null;
            }

            return value > 0 ? value : null;
        }

        /// <summary>
        /// Case-insensitive substring check with podium tested first, so text holding both words,
        /// such as "Tower on podium", is a Podium.
        /// </summary>
        private static ImportedMassingType ParseMassingType(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return ImportedMassingType.Unknown;
            }

            if (text.IndexOf("podium", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ImportedMassingType.Podium;
            }

            if (text.IndexOf("tower", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ImportedMassingType.Tower;
            }

            return ImportedMassingType.Unknown;
        }
        /// <summary>
        /// Calls TogglePreview(0) after selecting the first panel tab on the UI thread. It then
        /// writes whichever outputs the test asks for into a directory built from the test path,
        /// Rhino major version and timestamp: geometry JSON, a PNG of the active view and
        /// model-state JSON, each named from the test's file stem.
        /// </summary>
        public Snapshot TakeSnapshot(TestBase test)
        {
            RhinoApp.InvokeOnUiThread(() => {
                var panel = GarriZoPlugin.Instance?.UnifiedMassingPanel;
                if (panel?.Tabs != null && panel.Tabs.Pages != null && panel.Tabs.Pages.Count > 0)
                {
                    panel.Tabs.SelectedIndex = 0;
                    GarriZoPlugin.Instance.PanelActions.TogglePreview(0);
                }
            });

            var snapshot = new Snapshot(test.Name, test.Timestamp);

            // Only the major version enters the directory path, so runs on the same major version
            // with the same timestamp share a directory.
            var rhinoVersion = RhinoApp.Version.Major.ToString();
            var outDir = GetSnapshotDirectory(test.Path, rhinoVersion, test.Timestamp);
            var snapshotStem = GetSnapshotFileStem(test.Name);
            Directory.CreateDirectory(outDir);

            if (test.GeometryTest)
            {
                // The designer's snapshot object is written as indented JSON and also kept on the
                // returned snapshot.
                var geoBlob = _massingDesigner.Snapshot();
                string geoJson = JsonConvert.SerializeObject(geoBlob, Formatting.Indented);
                File.WriteAllText(Path.Combine(outDir, snapshotStem + "_geometry.json"), geoJson);
                snapshot.Snapshots = geoBlob;
            }

            // A screenshot needs a non-empty size. Without a current document, the method returns
            // at once, which also skips the model-state output further on.
            if (test.ScreenshotTest && test.Size != Size.Empty)
            {
                var doc = GarriZoPlugin.Instance?.CurrentDocument;
                if (doc == null)
                {
                    return snapshot;
                }

                // A named view, when given, is activated before capture so the active view shows
                // it.
                if (!string.IsNullOrEmpty(test.ViewName))
                {   
                    test.ActivateNamedView();
                }

                var bitmap = doc.Views.ActiveView.CaptureToBitmap(test.Size);
                bitmap.Save(Path.Combine(outDir, snapshotStem + "_screenshot.png"));
                // The returned snapshot holds a new Bitmap built from the capture after the
                // capture has been saved to disk.
                snapshot.Bitmap = new Bitmap(bitmap);
            }

            if (test.ModelStateTest)
            {
                snapshot.MassingDesignerModel = new MassingDesignerModel(_massingDesigner);
                var modelStateJson = JsonConvert.SerializeObject(snapshot.MassingDesignerModel, Formatting.Indented);
                File.WriteAllText(Path.Combine(outDir, snapshotStem + "_modelState.json"), modelStateJson);
            }

            return snapshot;
        }

        /// <summary>
        /// Set by the constructor and cleared by TearDown. AddNewBuilding checks the designer for
        /// null, while GetBuildingById, the visibility methods and BakeToRhino dereference it
        /// directly.
        /// </summary>
        private MassingForm _massingForm { get; set; }
    private MassingDesigner _massingDesigner { get; set; }

        public MassingActions(MassingForm massingForm, MassingDesigner massingDesigner)
        {
            _massingForm = massingForm;
            _massingDesigner = massingDesigner;
        }

        /// <summary>
        /// Linear scan returning the first view whose model id matches, or null if none does.
        /// Unlike the id helpers, it expects every view and model to be non-null.
        /// </summary>
        public BuildingMassingView GetBuildingById(int id)
        {
            foreach (var building in _massingDesigner.BuildingViews)
            {
                if (building.Model.Id == id)
                {
                    return building;
                }
            }
            return null;
        }

        /// <summary>
        /// The relative path is appended to the plugin path by plain concatenation, so it must
        /// carry its own leading separator when the plugin path lacks a trailing one.
        /// </summary>
        public string GetSavedMassingOption(string rhpRelativePath)
        {
            return File.ReadAllText(GarriZoPlugin.Instance.Path + rhpRelativePath);
        }

        /// <summary>
        /// After this call, AddNewBuilding throws InvalidOperationException, and other methods that
        /// read the designer or form hit a null reference.
        /// </summary>
        public void TearDown()
        {
            _massingForm = null;
            _massingDesigner = null;
        }

        /// <summary>
        /// Flips the conduit according to its Enabled state and sets the button label to match the
        /// state it now shows.
        /// </summary>
        public void ToggleVisibility()
        {
            if (_massingDesigner.Conduit.Enabled)
            {
                _massingDesigner.Conduit.Hide();
                _massingForm.ToggleConduitButton.Text = ButtonStyleHelpers.GetPreviewLabel(false);
            }
            else
            {
                _massingDesigner.Conduit.Show();
                _massingForm.ToggleConduitButton.Text = ButtonStyleHelpers.GetPreviewLabel(true);
            }
        }
        /// <summary>
        /// Sets the conduit from the requested value without reading its current state, keeping the
        /// button label in step with that value.
        /// </summary>
        public void SetVisibility(bool visible)
        {
            if (!visible)
            {
                _massingDesigner.Conduit.Hide();
                _massingForm.ToggleConduitButton.Text = ButtonStyleHelpers.GetPreviewLabel(false);
            }
            else
            {
                _massingDesigner.Conduit.Show();
                _massingForm.ToggleConduitButton.Text = ButtonStyleHelpers.GetPreviewLabel(true);
            }
        }

        /// <summary>
        /// Clearing, when requested, runs by layer name before the document check. Each building is
        /// baked without its own redraw, and the views are redrawn once at the end.
        /// </summary>
        public void BakeToRhino(bool clearExisting = false)
        {
            if (clearExisting)
            {
                GarriZoPlugin.Instance.LayerUtils.ClearLayer("Massing Podiums");
                GarriZoPlugin.Instance.LayerUtils.ClearLayer("Massing Towers");
            }

            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null) return;

            foreach (var view in _massingDesigner.BuildingViews)
            {
                if (view?.Model != null)
                {
                    BakeBuildingToRhino(view.Model, redraw: false);
                }
            }

            EnsureMassingLayersVisible();
            doc.Views.Redraw();
        }

        /// <summary>
        /// Bakes the podium's breps and every non-null tower's effective floor breps onto their
        /// layers. Passing redraw false lets callers bake many buildings and redraw once
        /// afterwards.
        /// </summary>
        public void BakeBuildingToRhino(BuildingMassing building, bool redraw = true)
        {
            if (building == null) return;
            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null) return;

            if (building.PodiumMassing != null)
            {
                BakeBrepsToLayer(building.PodiumMassing.GetEffectiveFloorBrepsForOutput(), GarriZoPlugin.Instance.LayerUtils.MassingPodiumLayer.Index);
            }
            if (building.TowerMassing != null)
            {
                foreach (var tower in building.TowerMassing)
                {
                    if (tower != null)
                    {
                        BakeBrepsToLayer(tower.GetEffectiveFloorBrepsForOutput(), GarriZoPlugin.Instance.LayerUtils.MassingTowerLayer.Index);
                    }
                }
            }

            EnsureMassingLayersVisible();
            if (redraw)
            {
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Any massing that is not a PodiumMassing is baked onto the tower layer.
        /// </summary>
        public void BakeMassingToRhino(Massing massing, bool redraw = true)
        {
            if (massing == null) return;
            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null) return;

            var layerIndex = massing is PodiumMassing
                ? GarriZoPlugin.Instance.LayerUtils.MassingPodiumLayer.Index
                : GarriZoPlugin.Instance.LayerUtils.MassingTowerLayer.Index;
            BakeBrepsToLayer(massing.GetEffectiveFloorBrepsForOutput(), layerIndex);

            EnsureMassingLayersVisible();
            if (redraw)
            {
                doc.Views.Redraw();
            }
        }

        /// <summary>
        /// One attribute object carrying only the layer index is reused for every added brep, and
        /// null breps are skipped.
        /// </summary>
        private static void BakeBrepsToLayer(IEnumerable<Brep> breps, int layerIndex)
        {
            if (breps == null) return;
            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            if (doc == null) return;

            var attributes = new ObjectAttributes { LayerIndex = layerIndex };
            foreach (var brep in breps)
            {
                if (brep != null)
                {
                    doc.Objects.Add(brep, attributes);
                }
            }
        }

        /// <summary>
        /// Sets the four massing-related layers visible after each bake. It returns quietly when
        /// the plugin or its layer helper is missing.
        /// </summary>
        private static void EnsureMassingLayersVisible()
        {
            var plugin = GarriZoPlugin.Instance;
            if (plugin?.LayerUtils == null) return;

            plugin.LayerUtils.GarriZoLayer.IsVisible = true;
            plugin.LayerUtils.MassingLayer.IsVisible = true;
            plugin.LayerUtils.MassingPodiumLayer.IsVisible = true;
            plugin.LayerUtils.MassingTowerLayer.IsVisible = true;
        }

        /// <summary>
        /// Appends a timestamped trace line to massing-add-trace.log in the directory named by
        /// GARRIZO_E2E_OUTPUT_ROOT, with the detail after " detail=" when one is given. Nothing is
        /// written when that variable is blank. Every exception is swallowed, so tracing cannot
        /// change the caller's behaviour.
        /// </summary>
        internal static void qm(string marker, string detail = null)
        {
            try
            {
                var line = string.IsNullOrWhiteSpace(detail) ? marker : marker + " detail=" + detail;
                try
                {
                    var outRoot = Environment.GetEnvironmentVariable("GARRIZO_E2E_OUTPUT_ROOT");
                    if (!string.IsNullOrWhiteSpace(outRoot))
                    {
                        var trace = Path.Combine(outRoot, "massing-add-trace.log");
                        // The round-trip "O" format keeps sub-second precision, so the timing
                        // between closely spaced markers stays visible.
                        File.AppendAllText(trace, DateTime.Now.ToString("O") + " " + line + Environment.NewLine);
                    }
                }
                catch { }
            }
            catch { }
        }
    }
}
