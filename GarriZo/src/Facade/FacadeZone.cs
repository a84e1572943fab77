using GarriZo.Core.Validation;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.UI;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GarriZo.Facade
{
    /// <summary>
    /// Represents a Facade Zone in the Facade System.
    /// A Facade Zone represents a singular set of Composite Operations derived from a single input Brep.
    /// </summary>
    public class FacadeZone : GarriZoBase
    {
        /// <summary>
        /// Whether the facade zone has been torn down.
        /// </summary>
        bool _isTornDown = false;

        /// <summary>
        /// Explicit parent-owned link-health warning.
        /// This stays distinct from generic operation issues.
        /// </summary>
        bool _linkWarningActive = false;

        /// <summary>
        /// The building which this zone belongs to.
        /// </summary>
        public BuildingFacade Building;

        /// <summary>
        /// Returns true when the parent zone has an active link-health warning.
        /// </summary>
        public bool HasLinkWarning => _linkWarningActive;

        /// <summary>
        /// Returns true if any composite in this zone has an issue.
        /// </summary>
        public bool HasOperationIssue
        {
            get
            {
                // Unlike ComputeHasIssue, this ignores the link warning and looks only at the
                // three composites, returning on the first one that reports an issue.
                for (int i = 0; i < CompositeOperations.Count; i++)
                {
                    if (CompositeOperations[i].HasIssue)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The list of Breps to apply the Composite Operations to.
        /// </summary>
        public List<Brep> InputBreps { get; set; } = new List<Brep>();

        /// <summary>
        /// GUIDs of the input Breps in Rhino.
        /// </summary>
        public List<Guid> InputBrepGuids { get; set; }


        /// <summary>
        /// Composite operation covering all Breps in this Facade Zone related to Plates.
        /// </summary>
        public FacadeCompositeOperation PlateOperations { get; set; }

        /// <summary>
        /// Composite operation covering all Breps in this Facade Zone related to Glazing.
        /// </summary>
        public FacadeCompositeOperation GlazingOperations { get; set; }

        /// <summary>
        /// Composite operation covering all Breps in this Facade Zone related to Offsets.
        /// </summary>
        public FacadeCompositeOperation OffsetOperations { get; set; }

        /// <summary>
        /// All Composite Operations in the Facade Zone.
        /// </summary>
        public List<FacadeCompositeOperation> CompositeOperations
            => new List<FacadeCompositeOperation>
            {
                        PlateOperations,
                        GlazingOperations,
                        OffsetOperations
            };

        /// <summary>
        /// Set by the constructor from the parent building's zone list, then overwritten by
        /// FacadeZoneFromSaveData when a zone is restored.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Runtime-only cache of importer-authored canonical contours captured from the imported
        /// input breps. This is intentionally not geometry truth and is not part of save state.
        /// One entry exists per imported brep in the same order as <see cref="InputBreps"/>.
        /// A null entry indicates that no importer-time canonical contour was produced for that
        /// zone source brep.
        /// </summary>
        public List<Curve> ImportedCanonicalBottomContours { get; private set; } = new List<Curve>();

        /// <summary>
        /// Managed export-link metadata persisted on this zone.
        /// </summary>
        public StateManagement.FacadeManagedExportLinkData ManagedExportLink { get; set; } =
            new StateManagement.FacadeManagedExportLinkData();

        /// <summary>
        /// Initializes a new instance of the <see cref="FacadeZone"/> class.
        /// </summary>
        /// <param name="inputBreps">The list of input Breps.</param>
        /// <param name="guids">The GUIDs of the input Breps in Rhino.</param>
        /// <param name="building">The parent Building Facade.</param>
        public FacadeZone(List<Brep> inputBreps, List<Guid> guids, BuildingFacade building)
        {
            // Null entries are dropped before duplicating, so InputBreps can be shorter than the
            // guids list, and later edits to the caller's Breps don't reach the zone.
            InputBreps = inputBreps.Where(b => b != null).Select(b => b.DuplicateBrep()).ToList();
            // Built from the filtered, duplicated list, so each contour index matches InputBreps
            // rather than InputBrepGuids.
            ImportedCanonicalBottomContours = BuildImportedCanonicalBottomContours(InputBreps);
            Building = building;
            Id = 0;
            // The new Id is the last zone's Id plus one, not the largest Id: zones with Ids 0, 4,
            // 2 in that order give 3. With no zones the Id stays 0.
            if (building.FacadeZones.Count > 0)
                Id = building.FacadeZones[building.FacadeZones.Count - 1].Id + 1;
            Name = "Zone " + Id;

            // The caller's list is stored as given; the Breps were duplicated but the GUID list is
            // shared with the caller.
            InputBrepGuids = guids;

            // Each composite is tagged with its section type and given this zone as parent;
            // FacadeZoneFromSaveData later uses the same tags to decide which slot a restored
            // composite replaces.
            PlateOperations = new FacadeCompositeOperation() { Tag = SectionType.Plate, ParentZone = this };
            GlazingOperations = new FacadeCompositeOperation() { Tag = SectionType.Glazing, ParentZone = this };
            OffsetOperations = new FacadeCompositeOperation() { Tag = SectionType.Offset, ParentZone = this };

            // Must run after the three composites exist, since it only hooks the ones that are
            // non-null.
            SubscribeCompositeIssueHandlers();
        }

        /// <summary>
        /// Returns an importer-authored canonical bottom contour for the imported brep at the given
        /// source index, or null when no runtime cache exists (for example after XML restore or a
        /// non-importer-created zone).
        /// </summary>
        public Curve GetImportedCanonicalBottomContour(int index)
        {
            // The cache is rebuilt by the constructor and RefreshImportedCanonicalBottomContours;
            // an index outside it, or a null entry for a Brep whose contour failed, gives null.
            if (ImportedCanonicalBottomContours == null)
                return null;
            if (index < 0 || index >= ImportedCanonicalBottomContours.Count)
                return null;
            // A duplicate is returned so callers can change the curve without altering the cached
            // one.
            return ImportedCanonicalBottomContours[index]?.DuplicateCurve();
        }

        /// <summary>
        /// All block transforms in the Facade Zone.
        /// </summary>
        public List<Tuple<int, List<Mesh>, List<List<Curve>>, List<Transform>, List<string>, List<Brep>, string>>
                BlockTransforms
        {
            get
            {
                List<Tuple<int, List<Mesh>, List<List<Curve>>, List<Transform>, List<string>, List<Brep>, string>>
                    transforms = new List<Tuple<int, List<Mesh>, List<List<Curve>>, List<Transform>, List<string>
                    , List<Brep>, string>>();

                // Results are concatenated in the fixed order plate, glazing, offset, and a new
                // list is built on each get.
                for (int i = 0; i < CompositeOperations.Count; i++)
                {
                    transforms.AddRange(CompositeOperations[i].BlockTransforms);
                }

                return transforms;
            }
        }

        /// <summary>
        /// All breps in the Facade Zone.
        /// </summary>
        public List<Tuple<Brep, string>> CurrentBreps
        {
            get
            {
                List<Tuple<Brep, string>> curr = new List<Tuple<Brep, string>>();
                for (int i = 0; i < CompositeOperations.Count; i++)
                {
                    curr.AddRange(CompositeOperations[i].DisplayBreps);
                }
                return curr;
            }
        }

        /// <summary>
        /// All meshes in the Facade Zone.
        /// </summary>
        public List<Tuple<Mesh, string>> CurrentMeshes
        {
            get
            {
                List<Tuple<Mesh, string>> curr = new List<Tuple<Mesh, string>>();
                for (int i = 0; i < CompositeOperations.Count; i++)
                {
                    curr.AddRange(CompositeOperations[i].DisplayMeshes);
                }
                return curr;
            }
        }

        /// <summary>
        /// Converts a Facade Zone to its save data representation.
        /// </summary>
        /// <param name="facadeZone">The FacadeZone to convert.</param>
        /// <returns>A FacadeZoneSaveData representation of the given FacadeZone.</returns>
        public static StateManagement.FacadeZoneSaveData FacadeZoneToSaveData(FacadeZone facadeZone)
        {
            // Composites are saved in the order plate, glazing, offset; the contour cache is not
            // part of the save data and is derived again from the Breps on load.
            return new StateManagement.FacadeZoneSaveData()
            {
                Title = facadeZone.Name,
                IsVisible = facadeZone.IsVisible,
                ManagedExportLink = facadeZone.ManagedExportLink?.Clone(),
                InputBrepGuids = facadeZone.InputBrepGuids.ToList(),
                FacadeOperations = facadeZone.CompositeOperations.Select(op => StateManagement.
                    FacadeOperationFactory.OperationToSaveData(op)).ToList(),
                Id = facadeZone.Id
            };
        }

        /// <summary>
        /// Constructs a Facade Zone from its save data representation.
        /// </summary>
        /// <param name="save">The FacadeZoneSaveData to construct from.</param>
        /// <param name="building">The parent Building Facade.</param>
        /// <param name="layerUtils">Layer utilities for operation reconstruction.</param>
        /// <param name="docOverride">
        /// Optional explicit Rhino document used to reconstruct referenced input Breps. Publish
        /// preflight can run against a detached validation document without punting back to
        /// RhinoDoc.ActiveDoc.
        /// </param>
        /// <returns>A new FacadeZone instance based on the provided save data.</returns>
        public static FacadeZone FacadeZoneFromSaveData(
            StateManagement.FacadeZoneSaveData save,
            BuildingFacade building,
            LayerUtils layerUtils,
            RhinoDoc docOverride = null)
        {
            List<Brep> breps = new List<Brep>();
            // An explicit document wins over the active one; when both are null every lookup below
            // yields null and the zone is built with no input Breps.
            RhinoDoc doc = docOverride ?? RhinoDoc.ActiveDoc;
            if (save.InputBrepGuids != null)
            {
                for (int i = 0; i < save.InputBrepGuids.Count; i++)
                {
                    Guid id = save.InputBrepGuids[i];
                    RhinoObject obj = doc?.Objects.FindId(id);
                    // Skips GUIDs whose object is gone or whose geometry isn't a Brep, so the
                    // restored InputBreps can hold fewer entries than the saved GUID list.
                    if (!(obj?.Geometry is Brep b)) continue;
                    breps.Add(b.DuplicateBrep());
                }
            }

            // The constructor assigns a computed Id, a default name and fresh composites; the
            // initializer then replaces Name, IsVisible, Id and the export link with the saved
            // values.
            FacadeZone zone = new FacadeZone(breps, save.InputBrepGuids ?? new List<Guid>(), building)
            {
                Name = save.Title,
                IsVisible = save.IsVisible,
                Id = save.Id,
                ManagedExportLink = save.ManagedExportLink?.Clone()
                    ?? new StateManagement.FacadeManagedExportLinkData()
            };

            // FacadeOperations is read without a null check, so save data must carry a list; a
            // composite whose tag is missing from it keeps the empty default made by the
            // constructor.
            for (int i = 0; i < save.FacadeOperations.Count; i++)
            {
                FacadeCompositeOperation op = StateManagement.FacadeOperationFactory.OperationFromSaveData(
                    save.FacadeOperations[i].Tag, save.FacadeOperations[i].Parameters, layerUtils);
                op.ParentZone = zone;
                // Tags other than Plate, Glazing and Offset fall through, leaving that composite
                // unassigned; with two entries of one tag the later one wins.
                switch (op.Tag)
                {
                    case SectionType.Plate:
                        zone.PlateOperations = op;
                        break;
                    case SectionType.Glazing:
                        zone.GlazingOperations = op;
                        break;
                    case SectionType.Offset:
                        zone.OffsetOperations = op;
                        break;
                }
            }

            // The composites were replaced after the constructor hooked the defaults, so the new
            // ones must be hooked here; the remove-then-add in SubscribeCompositeIssueHandlers
            // keeps a composite from being hooked twice.
            zone.SubscribeCompositeIssueHandlers();
            return zone;
        }

        /// <summary>
        /// Gets an operation by name from any composite operation in this zone.
        /// </summary>
        /// <param name="name">The name of the operation.</param>
        /// <returns>The operation if found; otherwise null.</returns>
        public FacadeOperation GetOperation(string name)
        {
            for (int i = 0; i < CompositeOperations.Count; i++)
            {
                // Composites are searched in order plate, glazing, offset, so a name present in
                // more than one returns the first match.
                if (CompositeOperations[i].ContainsOperation(name))
                {
                    return CompositeOperations[i].GetOperation(name);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a list of all operations contained in any composite operation in this zone.
        /// </summary>
        /// <returns>A list of all operations.</returns>
        public List<FacadeOperation> GetAllOperations()
        {
            List<FacadeOperation> ops = new List<FacadeOperation>();
            foreach (FacadeCompositeOperation c in CompositeOperations)
            {
                ops.AddRange(c.Operations);
            }

            return ops;
        }

        /// <summary>
        /// Gets the bounding box of all input Breps in this zone.
        /// </summary>
        public BoundingBox InputBoundingBox
        {
            get
            {
                BoundingBox bbox = BoundingBox.Empty;
                // An empty InputBreps list leaves the result as BoundingBox.Empty;
                // GetBoundingBox(false) favours speed over a tight fit.
                foreach (var brep in InputBreps)
                {
                    bbox.Union(brep.GetBoundingBox(false));
                }
                return bbox;
            }
        }

        /// <summary>
        /// Wires dependencies for ops as per their required and optional dependency lists.
        /// </summary>
        public List<RebuildResult> WireDependencies(List<FacadeOperation> allOps)
        {
            // Each operation receives, for every required type in its transitive closure, the
            // first operation before it in allOps whose type is assignable to that type. For
            // allOps [A, B, C] where C needs type T and both A and B implement T, A is picked; if
            // only C itself or a later entry matched, a Fail result is added instead.
            List<RebuildResult> results = new List<RebuildResult>();
            foreach (var op in allOps)
            {
                // Throws InvalidOperationException through CollectTypes if the operation's type,
                // or any type reached through it, lacks a public static RequiredDependencies
                // method.
                var depTypes = GetAllDependencyTypes(op.GetType());
                foreach (var depType in depTypes)
                {
                    FacadeOperation match = null;
                    foreach (var prev in allOps)
                    {
                        // The search stops at the operation itself, so only operations earlier in
                        // the list can satisfy a dependency; list order therefore has to be
                        // dependency order.
                        if (prev == op) break;
                        if (depType.IsAssignableFrom(prev.GetType()))
                        {
                            match = prev;
                            break;
                        }
                    }
                    if (match != null)
                    {
                        op.SetDependency(match);
                    }
                    else
                    {
                        // Failures are collected rather than thrown, so every operation still gets
                        // its other dependencies wired and the caller sees all missing ones at
                        // once.
                        results.Add(RebuildResult.Fail(
                            RebuildErrorCode.OperationFailed,
                            $"Could not find required dependency {depType.Name} for {op.Name}",
                            operation: op));
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Wires optional dependencies for ops as per their optional dependency lists.
        /// </summary>
        public List<RebuildResult> WireOptionalDependencies(List<FacadeOperation> allOps)
        {
            // Same first-earlier-match search as WireDependencies, but through
            // SetOptionalDependency and with a warning, not a failure, when nothing earlier
            // matches.
            List<RebuildResult> results = new List<RebuildResult>();
            foreach (var op in allOps)
            {
                var optDepTypes = GetOptionalDependencyTypes(op.GetType());
                foreach (var depType in optDepTypes)
                {
                    FacadeOperation match = null;
                    foreach (var prev in allOps)
                    {
                        if (prev == op) break;
                        if (depType.IsAssignableFrom(prev.GetType()))
                        {
                            match = prev;
                            break;
                        }
                    }
                    if (match != null)
                    {
                        op.SetOptionalDependency(match);
                    }
                    else
                    {
                        results.Add(RebuildResult.Warn(
                            RebuildWarningCode.OptionalDependencyViolation,
                            $"Couldn't find optional dependency {depType.Name} for {op.Name}", operation: op));
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Returns the transitive closure of required dependency types: if C requires B and B
        /// requires A, the set is {B, A}. The starting type itself is only in the set if a cycle
        /// leads back to it.
        /// </summary>
        public static HashSet<Type> GetAllDependencyTypes(Type op)
        {
            HashSet<Type> collected = new HashSet<Type>();
            CollectTypes(op, collected);
            return collected;
        }

        /// <summary>
        /// Optional closure follows only the OptionalDependencies of each optional type; required
        /// dependencies of those types are not added here.
        /// </summary>
        public static HashSet<Type> GetOptionalDependencyTypes(Type op)
        {
            HashSet<Type> collected = new HashSet<Type>();
            CollectOptionalTypes(op, collected);
            return collected;
        }

        private static void CollectTypes(Type opType, HashSet<Type> collected)
        {
            // The method is looked up by name on the type and invoked without an instance, so
            // every operation type and each type it names must expose it as public static.
            MethodInfo method = opType.GetMethod("RequiredDependencies", BindingFlags.Static | BindingFlags.Public);
            if (method == null)
                throw new InvalidOperationException($"{opType.Name} is missing static RequiredDependencies()");

            var result = method.Invoke(null, null) as IEnumerable<Type>;
            if (result == null)
                throw new InvalidOperationException($"{opType.Name}.RequiredDependencies() must return IEnumerable<Type>");

            // The set doubles as the visited list, so a cycle such as A requiring B and B
            // requiring A ends after each is added once.
            foreach (var depType in result)
            {
                if (collected.Add(depType)) // true if newly added
                    CollectTypes(depType, collected);
            }
        }

        private static void CollectOptionalTypes(Type opType, HashSet<Type> collected)
        {
            // Unlike the required case, a missing method or a result that isn't IEnumerable<Type>
            // simply contributes nothing.
            MethodInfo method = opType.GetMethod("OptionalDependencies", BindingFlags.Static | BindingFlags.Public);
            if (method == null)
                return; // no optional deps for this op type

            var result = method.Invoke(null, null) as IEnumerable<Type>;
            if (result == null)
                return;

            foreach (var depType in result)
            {
                if (collected.Add(depType))
                    CollectOptionalTypes(depType, collected);
            }
        }

        /// <summary>
        /// Replaces the whole cache from the current InputBreps, so it must be called after
        /// InputBreps change for indices to stay aligned.
        /// </summary>
        public void RefreshImportedCanonicalBottomContours()
        {
            ImportedCanonicalBottomContours = BuildImportedCanonicalBottomContours(InputBreps);
        }

        /// <summary>
        /// One entry per input Brep, with null for null, invalid or failed Breps, so the result
        /// always has the same count and order as the input list.
        /// </summary>
        private static List<Curve> BuildImportedCanonicalBottomContours(List<Brep> inputBreps)
        {
            List<Curve> result = new List<Curve>();
            if (inputBreps == null)
                return result;

            for (int i = 0; i < inputBreps.Count; i++)
            {
                Brep brep = inputBreps[i];
                if (brep == null || !brep.IsValid)
                {
                    result.Add(null);
                    continue;
                }

                // The accurate bounding box gives the Brep's lowest Z, so the contour is cut at
                // the very bottom of the solid.
                double minZ = brep.GetBoundingBox(true).Min.Z;
                // 0.05 mm is converted through DocumentUnitUtils into document units and used for
                // simplification, joining, fingerprints and the equivalence check.
                double tolerance = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(0.05);
                result.Add(TryBuildClosedContourAtZ(brep, minZ, tolerance));
            }

            return result;
        }

        /// <summary>
        /// Cuts the Brep with a horizontal plane at z, keeps the largest closed loop, and returns
        /// the canonical polyline when it matches that loop within tolerance; otherwise it moves
        /// the loop's seam in place and returns it. Each outcome, and any exception, writes a trace
        /// line, and an exception yields null.
        /// </summary>
        private static Curve TryBuildClosedContourAtZ(Brep brep, double z, double tolerance)
        {
            try
            {
                Plane contourPlane = new Plane(new Point3d(0.0, 0.0, z), Vector3d.ZAxis);
                Curve[] rawContours = Brep.CreateContourCurves(brep, contourPlane);
                if (rawContours == null || rawContours.Length == 0)
                    return null;

                Curve selected = null;
                // Starting at MinValue lets even a zero-area closed loop be chosen, and the strict
                // comparison keeps the first of two equal areas.
                double bestArea = double.MinValue;
                for (int i = 0; i < rawContours.Length; i++)
                {
                    Curve raw = rawContours[i];
                    if (raw == null || !raw.IsValid)
                        continue;

                    Curve candidate = raw.DuplicateCurve();
                    // Simplify returns null when it has nothing to change, so the unsimplified
                    // duplicate is kept in that case.
                    candidate = candidate.Simplify(
                        CurveSimplifyOptions.All,
                        tolerance,
                        tolerance) ?? candidate;
                    // The length floor of SqrtEpsilon stops removal from running with a near-zero
                    // length when the converted tolerance is tiny.
                    candidate.RemoveShortSegments(Math.Max(tolerance, RhinoMath.SqrtEpsilon));

                    // An open contour gets one join attempt at tolerance; if no closed, valid
                    // result comes back the candidate becomes null and is skipped.
                    if (!candidate.IsClosed)
                    {
                        Curve[] joined = Curve.JoinCurves(new[] { candidate }, tolerance);
                        candidate = joined?.FirstOrDefault(x => x != null && x.IsValid && x.IsClosed);
                    }

                    if (candidate == null || !candidate.IsValid || !candidate.IsClosed)
                        continue;

                    AreaMassProperties amp = AreaMassProperties.Compute(candidate);
                    double area = Math.Abs(amp?.Area ?? 0.0);
                    if (area > bestArea)
                    {
                        selected = candidate;
                        bestArea = area;
                    }
                }

                if (selected == null)
                    return null;

                // Flattens the loop onto the cutting plane; if projection fails the unprojected
                // loop is kept and then checked for closure again.
                selected = Curve.ProjectToPlane(selected, contourPlane) ?? selected;
                if (!selected.IsClosed || !selected.IsValid)
                    return null;

                // The fingerprint of the raw loop is taken before any reseaming, so traces compare
                // canonical and fallback outcomes against the same input.
                string rawFingerprint = BuildCurveFingerprint(selected, tolerance);
                // The canonical curve is used only if it is valid, closed and equivalent in length
                // and area to the selected loop; otherwise the code falls through to the seam
                // fallback.
                Curve canonical = TryCanonicalizeImportedContour(selected, tolerance);
                if (canonical != null && canonical.IsValid && canonical.IsClosed)
                {
                    string canonicalFingerprint = BuildCurveFingerprint(canonical, tolerance);
                    bool equivalent = AreContoursEquivalent(selected, canonical, tolerance);
                    if (equivalent)
                    {
                        WriteImportCanonicalTrace(
                            "used=1 reason=canonical_ok raw=" + rawFingerprint +
                            " canonical=" + canonicalFingerprint +
                            " tol=" + tolerance.ToString("F6", CultureInfo.InvariantCulture));
                        return canonical;
                    }

                    WriteImportCanonicalTrace(
                        "used=0 reason=canonical_equivalence_fail raw=" + rawFingerprint +
                        " canonical=" + canonicalFingerprint +
                        " tol=" + tolerance.ToString("F6", CultureInfo.InvariantCulture));
                }
                else
                {
                    WriteImportCanonicalTrace(
                        "used=0 reason=canonical_null_or_invalid raw=" + rawFingerprint +
                        " canonical=invalid" +
                        " tol=" + tolerance.ToString("F6", CultureInfo.InvariantCulture));
                }

                // TryApplyDeterministicSeam changes the seam of selected itself, so the returned
                // curve carries the new seam when this succeeds.
                if (TryApplyDeterministicSeam(selected))
                {
                    WriteImportCanonicalTrace(
                        "used=0 reason=fallback_deterministic_seam raw=" + rawFingerprint +
                        " canonical=none" +
                        " tol=" + tolerance.ToString("F6", CultureInfo.InvariantCulture));
                }
                else
                {
                    WriteImportCanonicalTrace(
                        "used=0 reason=fallback_keep_native_seam raw=" + rawFingerprint +
                        " canonical=none" +
                        " tol=" + tolerance.ToString("F6", CultureInfo.InvariantCulture));
                }
                // Both fallback branches add this second trace line, so a fallback always logs two
                // lines before the selected loop is returned.
                WriteImportCanonicalTrace(
                    "used=0 reason=fallback_original raw=" + rawFingerprint +
                    " canonical=none tol=" + tolerance.ToString("F6", CultureInfo.InvariantCulture));
                return selected;
            }
            catch (Exception ex)
            {
                // Any exception from contouring, mass properties or tracing leaves a null cache
                // entry instead of stopping the zone's construction.
                WriteImportCanonicalTrace(
                    "used=0 reason=exception message=" + ex.GetType().Name + ":" + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Treats two loops as the same outline when their lengths and, if both areas are above
        /// tolerance, their areas agree; shape and position are not compared.
        /// </summary>
        private static bool AreContoursEquivalent(Curve a, Curve b, double tolerance)
        {
            if (a == null || b == null || !a.IsValid || !b.IsValid)
                return false;

            double lenA = a.GetLength();
            double lenB = b.GetLength();
            // Length slack is the largest of ten tolerances, 1.0 unit and 0.2 percent of the first
            // length. For tol 0.05 and lenA 10000 that is max(0.5, 20) = 20, so lenB from 9980 to
            // 10020 passes.
            double lengthTol = Math.Max(tolerance * 10.0, Math.Max(1.0, lenA * 0.002));
            if (Math.Abs(lenA - lenB) > lengthTol)
                return false;

            double areaA = Math.Abs(AreaMassProperties.Compute(a)?.Area ?? 0.0);
            double areaB = Math.Abs(AreaMassProperties.Compute(b)?.Area ?? 0.0);
            // When either area is at or below tolerance the area test is skipped, and the result
            // rests on length alone.
            if (areaA > tolerance && areaB > tolerance)
            {
                // Area slack is the larger of 100 times tolerance squared and 0.5 percent of the
                // first area; with areaA 1,000,000 and tol 0.05 that is 5000.
                double areaTol = Math.Max(tolerance * tolerance * 100.0, areaA * 0.005);
                if (Math.Abs(areaA - areaB) > areaTol)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a text key from the rounded perimeter, the segment count and the sorted rounded
        /// segment lengths, so the key does not depend on where the seam is or which way the loop
        /// runs.
        /// </summary>
        private static string BuildCurveFingerprint(Curve curve, double tolerance)
        {
            if (curve == null || !curve.IsValid)
                return "invalid";

            // Lengths are snapped to multiples of ten tolerances, at least 1e-6. With tol 0.05 the
            // quantum is 0.5, and a length of 3.26 becomes 6.52, rounded to 7, giving "3.500".
            double quantum = Math.Max(tolerance * 10.0, 1e-6);
            Func<double, double> q = (double v) => Math.Round(v / quantum, MidpointRounding.AwayFromZero) * quantum;
            double perimeter = curve.GetLength();

            Curve[] segments = curve.DuplicateSegments();
            List<string> lengths = new List<string>();
            if (segments != null)
            {
                for (int i = 0; i < segments.Length; i++)
                {
                    Curve seg = segments[i];
                    if (seg == null || !seg.IsValid)
                        continue;
                    lengths.Add(q(seg.GetLength()).ToString("F3", CultureInfo.InvariantCulture));
                }
            }
            // Ordinal sorting compares text, not numbers, so "10.000" sorts before "9.500"; this
            // is only for a stable order.
            lengths.Sort(StringComparer.Ordinal);

            return string.Format(
                CultureInfo.InvariantCulture,
                "per={0}|segN={1}|seg={2}",
                q(perimeter).ToString("F3", CultureInfo.InvariantCulture),
                lengths.Count,
                string.Join(",", lengths));
        }

        private static void WriteImportCanonicalTrace(string line)
        {
            try
            {
                // Tracing is active only when GARRIZO_E2E_REPORT_PATH is set; the log file is
                // written next to that report path, and any failure is swallowed.
                string reportPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_REPORT_PATH");
                string reportDir = string.IsNullOrWhiteSpace(reportPath) ? null : Path.GetDirectoryName(reportPath);
                if (string.IsNullOrWhiteSpace(reportDir))
                    return;

                string tracePath = Path.Combine(reportDir, "facade-import-canonical-trace.log");
                // The round-trip "O" timestamp and the fixed tag prefix make lines from separate
                // runs sortable and easy to filter.
                ReleaseLog.AppendAllText(
                    tracePath,
                    $"{DateTimeOffset.Now:O} [GarriZo][Facade][ImportCanonical] {line}{Environment.NewLine}");
            }
            catch
            {
                // Diagnostic only.
            }
        }

        /// <summary>
        /// Produces a degree-1 closed curve through the contour's corners, turned counter-clockwise
        /// and started at the vertex with the smallest X and then the smallest Y, so the same
        /// outline gives the same vertex order whatever the input seam or direction.
        /// </summary>
        private static Curve TryCanonicalizeImportedContour(Curve source, double tolerance)
        {
            if (source == null || !source.IsValid || !source.IsClosed)
                return null;

            Polyline deterministicPoly = BuildDeterministicCornerLoop(source, tolerance);
            // A closed polyline repeats its first point at the end, so fewer than four points
            // means fewer than three distinct corners.
            if (deterministicPoly == null || deterministicPoly.Count < 4)
                return null;

            // Orientation is fixed before the seam is rotated, so the chosen start vertex is
            // followed by its counter-clockwise neighbour.
            EnsureCounterClockwise(deterministicPoly, tolerance);
            RotateSeamToDeterministicVertex(deterministicPoly, tolerance);

            NurbsCurve canonical = deterministicPoly.ToNurbsCurve();
            if (canonical == null || !canonical.IsValid || !canonical.IsClosed)
                return null;

            return canonical;
        }

        private static Polyline BuildDeterministicCornerLoop(Curve source, double tolerance)
        {
            Polyline src;
            // A contour that is already a polyline is used exactly; anything else is approximated
            // with the given tolerance and a 1 degree angle limit.
            if (!source.TryGetPolyline(out src) || src.Count < 4)
            {
                PolylineCurve fit = source.ToPolyline(tolerance, RhinoMath.ToRadians(1.0), 0.0, 0.0);
                if (fit == null || !fit.TryGetPolyline(out src))
                    src = null;
            }

            if (src == null || src.Count < 4)
                return null;

            double minSegment = Math.Max(tolerance, RhinoMath.SqrtEpsilon);

            // Remove near-duplicate sequential vertices introduced by contour simplification.
            List<Point3d> compacted = new List<Point3d>();
            // Stopping at Count - 2 skips the closing point, so only distinct loop vertices are
            // compacted; a vertex within minSegment of the last one kept is dropped.
            int sourceLastUnique = src.Count - 2; // Polyline closure duplicates first vertex at end.
            for (int i = 0; i <= sourceLastUnique; i++)
            {
                if (compacted.Count > 0 && src[i].DistanceTo(compacted[compacted.Count - 1]) <= minSegment)
                    continue;
                compacted.Add(src[i]);
            }

            // Fewer than three distinct points can't bound an area, so no canonical loop is made.
            if (compacted.Count < 3)
                return null;

            // Keep stable corners, drop nearly-collinear mid vertices.
            double angleThreshold = RhinoMath.ToRadians(2.0);
            List<Point3d> deterministicCorners = new List<Point3d>();
            int n = compacted.Count;
            // A vertex is kept when its incoming and outgoing directions differ by more than 2
            // degrees and are not within 2 degrees of reversing. A square corner (90 degrees)
            // stays, a mid-edge point (0 degrees) goes, and a spike that doubles back (near 180
            // degrees) also goes.
            for (int i = 0; i < n; i++)
            {
                Point3d prev = compacted[(i - 1 + n) % n];
                Point3d current = compacted[i];
                Point3d next = compacted[(i + 1) % n];

                Vector3d a = current - prev;
                Vector3d b = next - current;
                // Neighbours are taken cyclically, so a near-duplicate last and first vertex give
                // a zero-length edge here and the vertex is skipped.
                if (a.Length <= minSegment || b.Length <= minSegment)
                    continue;

                a.Unitize();
                b.Unitize();
                double angle = Vector3d.VectorAngle(a, b);
                bool isCorner = angle > angleThreshold && Math.Abs(Math.PI - angle) > angleThreshold;
                if (isCorner)
                    deterministicCorners.Add(current);
            }

            // With fewer than three corners the outline would collapse, so canonicalization is
            // abandoned and the caller falls back to the raw loop.
            if (deterministicCorners.Count < 3)
                return null;

            // The first corner is appended again so the Polyline is closed.
            List<Point3d> finalPoints = new List<Point3d>(deterministicCorners.Count + 1);
            finalPoints.AddRange(deterministicCorners);
            finalPoints.Add(deterministicCorners[0]);
            return new Polyline(finalPoints);
        }

        private static void EnsureCounterClockwise(Polyline poly, double tolerance)
        {
            NurbsCurve loop = poly.ToNurbsCurve();
            // The area from mass properties is flipped negative when the loop runs clockwise about
            // +Z.
            double signedArea = (AreaMassProperties.Compute(loop)?.Area ?? 0.0)
                * (loop?.ClosedCurveOrientation(Vector3d.ZAxis) == CurveOrientation.Clockwise ? -1.0 : 1.0);
            double areaTol = Math.Max(tolerance * tolerance, 1e-9);

            // The area is given a negative sign for a clockwise loop in the XY
            // plane; values within the area tolerance are left alone rather than reversed on
            // noise.
            if (signedArea < -areaTol)
            {
                // Reversing a closed point list keeps first and last equal; the distance check
                // below adds the closing point back only if they no longer match.
                List<Point3d> reversed = poly.ToList();
                reversed.Reverse();
                if (reversed.Count > 1)
                {
                    double closeTol = Math.Max(tolerance, RhinoMath.SqrtEpsilon);
                    if (reversed[0].DistanceTo(reversed[reversed.Count - 1]) > closeTol)
                        reversed.Add(reversed[0]);
                }
                poly.Clear();
                poly.AddRange(reversed);
            }
        }

        /// <summary>
        /// Picks the vertex with the smallest X offset from the vertex mean, breaking ties within
        /// 1e-9 by the smallest Y, and rotates the loop to start there. For a square (0,0), (10,0),
        /// (10,10), (0,10) the mean is (5,5), X offsets tie at -5 for the first and last, and the
        /// first wins on Y (-5 against 5).
        /// </summary>
        private static void RotateSeamToDeterministicVertex(Polyline poly, double tolerance)
        {
            if (poly.Count < 4)
                return;

            // The closing duplicate is removed before the search so it cannot be picked as a
            // separate vertex and so the rotation below works on distinct points.
            List<Point3d> points = poly.ToList();
            if (points.Count > 1)
            {
                double closeTol = Math.Max(tolerance, RhinoMath.SqrtEpsilon);
                if (points[0].DistanceTo(points[points.Count - 1]) <= closeTol)
                    points.RemoveAt(points.Count - 1);
            }

            if (points.Count < 3)
                return;

            // This is the plain mean of the vertices, not the area centroid; it only shifts every
            // point by the same amount.
            double centroidX = points.Average(p => p.X);
            double centroidY = points.Average(p => p.Y);
            int seamIndex = 0;
            double bestX = points[0].X - centroidX;
            double bestY = points[0].Y - centroidY;
            const double epsilon = 1e-9;

            for (int i = 1; i < points.Count; i++)
            {
                double candidateX = points[i].X - centroidX;
                double candidateY = points[i].Y - centroidY;
                if (candidateX < bestX - epsilon ||
                    (Math.Abs(candidateX - bestX) <= epsilon && candidateY < bestY - epsilon))
                {
                    bestX = candidateX;
                    bestY = candidateY;
                    seamIndex = i;
                }
            }

            // Taking indices modulo the count walks once round the loop from the seam, and the
            // first point is appended again to close it.
            List<Point3d> rotated = new List<Point3d>(points.Count + 1);
            for (int i = 0; i < points.Count; i++)
            {
                rotated.Add(points[(seamIndex + i) % points.Count]);
            }
            rotated.Add(rotated[0]);

            poly.Clear();
            poly.AddRange(rotated);
        }

        /// <summary>
        /// Moves the seam of the given curve in place to a point chosen the same way for the same
        /// outline, and returns false only for an invalid or open curve or when the closest-point
        /// lookup fails.
        /// </summary>
        private static bool TryApplyDeterministicSeam(Curve curve)
        {
            if (curve == null || !curve.IsValid || !curve.IsClosed)
                return false;

            AreaMassProperties amp = AreaMassProperties.Compute(curve);
            // The area centroid is used when mass properties compute, else the bounding-box
            // centre; it only shifts the comparison values.
            Point3d centroid = amp?.Centroid
                ?? curve.GetBoundingBox(true).Center;
            const double distanceEpsilon = 1e-9;

            Curve[] segments = curve.DuplicateSegments();
            Point3d best;

            if (segments != null && segments.Length > 0)
            {
                double bestLen = double.MinValue;
                double bestCx = double.MaxValue;
                double bestCy = double.MaxValue;
                best = segments[0].PointAtStart;

                for (int i = 0; i < segments.Length; i++)
                {
                    Curve seg = segments[i];
                    if (seg == null || !seg.IsValid)
                        continue;

                    double segLen = seg.GetLength();
                    Point3d s = seg.PointAtStart;
                    double candidateX = s.X - centroid.X;
                    double candidateY = s.Y - centroid.Y;
                    // The start of the longest segment wins; lengths within 1e-9 are tied and
                    // settled by the smaller X offset, then the smaller Y offset.
                    bool isBetter =
                        segLen > bestLen + distanceEpsilon ||
                        (Math.Abs(segLen - bestLen) <= distanceEpsilon &&
                         (candidateX < bestCx - distanceEpsilon ||
                          (Math.Abs(candidateX - bestCx) <= distanceEpsilon && candidateY < bestCy - distanceEpsilon)));

                    if (!isBetter)
                        continue;

                    bestLen = segLen;
                    bestCx = candidateX;
                    bestCy = candidateY;
                    best = s;
                }
            }
            else
            {
                // With no segments the curve is sampled at 128 evenly spaced parameters, with the
                // start as first candidate, and the point with the smallest X, then the smallest
                // Y, is taken.
                best = curve.PointAtStart;
                double bestCx = best.X - centroid.X;
                double bestCy = best.Y - centroid.Y;
                const int samples = 128;

                for (int i = 1; i <= samples; i++)
                {
                    double t = i / (double)samples;
                    double u = curve.Domain.ParameterAt(t);
                    Point3d p = curve.PointAt(u);
                    double x = p.X - centroid.X;
                    double y = p.Y - centroid.Y;
                    if (x < bestCx - distanceEpsilon ||
                        (Math.Abs(x - bestCx) <= distanceEpsilon && y < bestCy - distanceEpsilon))
                    {
                        bestCx = x;
                        bestCy = y;
                        best = p;
                    }
                }
            }

            double t0;
            // The chosen point is mapped back to a curve parameter before moving the seam there.
            if (!curve.ClosestPoint(best, out t0))
                return false;

            // The curve passed in is changed, so the caller's own reference, not a copy, gets the
            // new seam.
            curve.ChangeClosedCurveSeam(t0);
            return true;
        }

        /// <summary>
        /// Collects the composites' display Breps followed by every curve from the block
        /// transforms' curve lists, flattened into one list.
        /// </summary>
        public override List<GeometryBase> GetAllSubMassingBreps()
        {
            List<GeometryBase> transform = new List<GeometryBase>();
            transform.AddRange(CurrentBreps.Select(o => o.Item1));
            transform.AddRange(BlockTransforms.SelectMany(o => o.Item3.SelectMany(c => c)).ToList());
            return transform;
        }

        /// <summary>
        /// Any child change triggers a full recompute rather than using the reported flag, so the
        /// link warning and the other composites are always taken into account.
        /// </summary>
        void OnChildIssueChanged(object sender, bool hasIssue)
        {
            ComputeHasIssue();
        }

        /// <summary>
        /// Does nothing after TearDown, since the composites and Building are null by then.
        /// </summary>
        public void ComputeHasIssue()
        {
            if (_isTornDown) return;

            // Starting from the link warning means an active warning keeps the zone flagged even
            // when every composite is clear.
            bool any = _linkWarningActive;
            for (int i = 0; i < CompositeOperations.Count; i++)
            {
                if (CompositeOperations[i].HasIssue) { any = true; break; }
            }

            // The building is asked to recompute only when SetHasIssueInternal returns true,
            // avoiding repeated upward calls when the flag stays the same.
            if (SetHasIssueInternal(any))
                Building.ComputeHasIssue();
        }

        public void SetLinkWarning(bool active)
        {
            if (_isTornDown) return;
            // Setting the same value again returns early and triggers no recompute.
            if (_linkWarningActive == active) return;

            _linkWarningActive = active;
            ComputeHasIssue();
        }

        /// <summary>
        /// Can run more than once; the flag makes later calls return at once and blocks
        /// ComputeHasIssue and SetLinkWarning from then on.
        /// </summary>
        public void TearDown()
        {
            if (_isTornDown) return;
            _isTornDown = true;

            // Handlers are removed while the composite references still exist, since they are set
            // to null just below.
            UnsubscribeCompositeIssueHandlers();

            PlateOperations?.TearDown();
            GlazingOperations?.TearDown();
            OffsetOperations?.TearDown();

            PlateOperations = null;
            GlazingOperations = null;
            OffsetOperations = null;

            InputBreps?.Clear();
            InputBrepGuids?.Clear();

            // Clears subscriptions held by the base class before the building link is dropped.
            ClearIssueStatusSubscriptions();
            Building = null;
        }

        /// <summary>
        /// Removing before adding keeps each composite at one subscription when this runs more than
        /// once, as it does in the constructor and again in FacadeZoneFromSaveData.
        /// </summary>
        void SubscribeCompositeIssueHandlers()
        {
            if (PlateOperations != null)
            {
                PlateOperations.IssueStatusChanged -= OnChildIssueChanged;
                PlateOperations.IssueStatusChanged += OnChildIssueChanged;
            }

            if (GlazingOperations != null)
            {
                GlazingOperations.IssueStatusChanged -= OnChildIssueChanged;
                GlazingOperations.IssueStatusChanged += OnChildIssueChanged;
            }

            if (OffsetOperations != null)
            {
                OffsetOperations.IssueStatusChanged -= OnChildIssueChanged;
                OffsetOperations.IssueStatusChanged += OnChildIssueChanged;
            }
        }

        /// <summary>
        /// Only used by TearDown; null composites are skipped.
        /// </summary>
        void UnsubscribeCompositeIssueHandlers()
        {
            if (PlateOperations != null) PlateOperations.IssueStatusChanged -= OnChildIssueChanged;
            if (GlazingOperations != null) GlazingOperations.IssueStatusChanged -= OnChildIssueChanged;
            if (OffsetOperations != null) OffsetOperations.IssueStatusChanged -= OnChildIssueChanged;
        }

    }
}
