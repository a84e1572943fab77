/*
 * Draws viewport hover cues for a section's header buttons through a BrepPreviewConduit. Each
 * Highlight/UnHighlight pair goes through Run, which gets the conduit from FormUiHelpers in facade
 * scope and from the getConduit delegate via the plugin's ActionRunner otherwise. Outside facade
 * scope the cues target the model's sub-massing breps on separate conduit channels (delete, reset
 * inputs, hidden, highlight). In facade scope they become coloured, inflated boxes around zone or
 * building bounds read from the plugin's FacadeDesigner. Those boxes are oriented to a zone's
 * export source plane when one exists. Unhighlighting in facade scope clears the hover overlay as
 * well as the matching channel.
 */
using System;
using System.Collections.Generic;
using GarriZo.Core;
using GarriZo.Execution;
using GarriZo.Facade;
using GarriZo.Visualization;
using Rhino;

namespace GarriZo.Rh
{
    /// <summary>
    /// Common footprint for view-backed preview conduit actions.
    /// </summary>
    public abstract class HighlightableViewBase
    {
        /// <summary>
        /// Captured once at construction and never reassigned here, so it is unaffected when a
        /// derived view clears its own Model property.
        /// </summary>
        private readonly GarriZoBase _model;
        /// <summary>
        /// Serves both as the facade/non-facade switch and as the prefix of every action name
        /// passed to the runners.
        /// </summary>
        private readonly string _scope;
        private readonly Func<BrepPreviewConduit> _getConduit;

        protected HighlightableViewBase(GarriZoBase model, string scope, Func<BrepPreviewConduit> getConduit)
        {
            _model = model;
            _scope = scope;
            _getConduit = getConduit;
        }

        // Behavior methods

        public void HighlightRemove()
        {
            Run("HighlightRemove", conduit =>
            {
                // Facade scope replaces the red delete-brep highlight with a red box overlay
                // around the facade bounds.
                if (IsFacadeScope())
                {
                    TrySetFacadeHoverOverlay(conduit, System.Drawing.Color.Red);
                    return;
                }

                conduit.SetDeleteBreps(_model.GetAllSubMassingBreps());
            });
        }

        public void UnHighlightRemove()
        {
            Run("UnHighlightRemove", conduit =>
            {
                if (IsFacadeScope())
                {
                    // Clears the overlay and the delete channel together, so no cue remains
                    // whichever path drew it.
                    conduit.ClearHoverOverlay();
                    conduit.ClearDelete();
                    return;
                }

                conduit.ClearDelete();
            });
        }

        public void HighlightSetInputs()
        {
            Run("SetResetInputs", conduit =>
            {
                if (IsFacadeScope())
                {
                    // Lime green matches the reset-inputs cue, drawn as a facade box overlay.
                    TrySetFacadeHoverOverlay(conduit, System.Drawing.Color.LimeGreen);
                    return;
                }

                conduit.SetResetInputs(_model.GetAllSubMassingBreps());
            });
        }

        public void UnHighlightSetInputs()
        {
            Run("ClearResetInputs", conduit =>
            {
                if (IsFacadeScope())
                {
                    conduit.ClearHoverOverlay();
                    conduit.ClearResetInputs();
                    return;
                }

                conduit.ClearResetInputs();
            });
        }

        public void HighlightVisibility()
        {
            Run("SetHighlightHiddenBreps", conduit =>
            {
                if (IsFacadeScope())
                {
                    TrySetFacadeHoverOverlay(conduit, System.Drawing.Color.Yellow);
                    return;
                }

                // Hidden breps are drawn in yellow, the same colour the facade overlay uses for
                // this button.
                conduit.SetHighlightedHiddenBreps(_model.GetAllSubMassingBreps(), System.Drawing.Color.Yellow);
            });
        }

        public void UnHighlightVisibility()
        {
            Run("ClearHighlightHidden", conduit =>
            {
                if (IsFacadeScope())
                {
                    conduit.ClearHoverOverlay();
                    conduit.ClearHighlightHidden();
                    return;
                }

                conduit.ClearHighlightHidden();
            });
        }

        public void HighlightExpand()
        {
            Run("SetHightlightBreps", conduit =>
            {
                if (IsFacadeScope())
                {
                    // White box overlay for the expand button in facade scope.
                    TrySetFacadeHoverOverlay(conduit, System.Drawing.Color.White);
                    return;
                }

                conduit.SetHighlightBreps(_model.GetAllSubMassingBreps());
            });
        }

        public void UnHighlightExpand()
        {
            Run("ClearHighlight", conduit =>
            {
                if (IsFacadeScope())
                {
                    conduit.ClearHoverOverlay();
                    conduit.ClearHighlight();
                    return;
                }

                conduit.ClearHighlight();
            });
        }

        private bool IsFacadeScope()
        {
            // Exact, case-sensitive match against the string "FacadeViewBase". Any other scope,
            // including null, takes the brep path.
            return string.Equals(_scope, nameof(FacadeUI.FacadeViewBase), StringComparison.Ordinal);
        }

        private void Run(string actionName, Action<BrepPreviewConduit> action)
        {
            if (IsFacadeScope())
            {
                // In facade scope the conduit is supplied by the helper, and a null conduit skips
                // the action.
                FormUiHelpers.RunFacadeConduitAction(_scope + "." + actionName, conduit =>
                {
                    if (conduit == null) return;
                    action?.Invoke(conduit);
                });
                return;
            }

            // Runs under the name scope.action and is tagged as coming from Eto UI. The conduit is
            // resolved only when the runner executes the action, and a missing delegate or a null
            // conduit skips it.
            GarriZoPlugin.Instance.ActionRunner.Run(
                _scope + "." + actionName,
                () =>
                {
                    var conduit = _getConduit?.Invoke();
                    if (conduit == null) return;
                    action?.Invoke(conduit);
                },
                new ActionRunOptions
                {
                    Source = ActionCallSource.EtoUI
                });
        }

        private void TrySetFacadeHoverOverlay(BrepPreviewConduit conduit, System.Drawing.Color edge)
        {
            if (!IsFacadeScope())
            {
                return;
            }

            // Clears the overlay when no boxes are found, so a box from an earlier hover is not
            // left on screen.
            if (!TryGetFacadeOverlayBoxes(out var boxes) || boxes.Count == 0)
            {
                conduit.ClearHoverOverlay();
                return;
            }

            var boundingBoxes = new List<Rhino.Geometry.BoundingBox>(boxes.Count);
            foreach (var box in boxes)
            {
                var bbox = box.BoundingBox;
                // Invalid bounds are dropped, and each valid one is enlarged so the outline sits
                // outside the geometry it surrounds.
                if (bbox.IsValid)
                {
                    boundingBoxes.Add(InflateFacadeHoverBoundingBox(bbox));
                }
            }

            // Every box was invalid, so the overlay is cleared as in the no-box case.
            if (boundingBoxes.Count == 0)
            {
                conduit.ClearHoverOverlay();
                return;
            }

            conduit.SetHoverBoundingBoxes(boundingBoxes, edge);
        }

        internal static Rhino.Geometry.BoundingBox InflateFacadeHoverBoundingBox(Rhino.Geometry.BoundingBox bbox)
        {
            if (!bbox.IsValid)
            {
                return bbox;
            }

            const double minInflateMm = 120.0;
            const double relativeFraction = 0.015;
            // The 120 mm floor is converted to the active document's units, for example 0.12 in a
            // metre document.
            double minModelInflate = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(minInflateMm);

            double diag = bbox.Diagonal.Length;
            double relative = diag * relativeFraction;
            // Uses the larger of the floor and 1.5% of the diagonal. In a millimetre document, a
            // 10,000 diagonal gives 150 (above 120), while a 2,000 diagonal gives 30, so the floor
            // of 120 is used.
            double inflate = Math.Max(minModelInflate, relative);
            // A non-positive or negligible amount leaves the box unchanged.
            if (inflate <= RhinoMath.ZeroTolerance)
            {
                return bbox;
            }

            // Inflates each axis by the same amount on both sides, because BoundingBox is a value
            // copy returned to the caller.
            bbox.Inflate(inflate, inflate, inflate);
            return bbox;
        }

        private bool IsFacadePartialUnlinkWarning()
        {
            if (!IsFacadeScope())
            {
                return false;
            }

            var designer = GarriZoPlugin.Instance?.FacadeDesigner;
            if (designer == null)
            {
                return false;
            }

            if (_model is FacadeZone zone)
            {
                return !designer.IsZoneFullyUnlinked(zone) && designer.GetZoneDetachedInstanceCount(zone) > 0;
            }

            if (_model is BuildingFacade facade)
            {
                if (facade.FacadeZones == null)
                {
                    return false;
                }

                foreach (var z in facade.FacadeZones)
                {
                    if (z == null) continue;
                    if (!designer.IsZoneFullyUnlinked(z) && designer.GetZoneDetachedInstanceCount(z) > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool TryGetFacadeOverlayBoxes(out List<Rhino.Geometry.Box> boxes)
        {
            // The list is non-null even on a false return, and true means at least one box was
            // added.
            boxes = new List<Rhino.Geometry.Box>();
            var designer = GarriZoPlugin.Instance?.FacadeDesigner;
            if (designer == null)
            {
                return false;
            }

            if (_model is FacadeZone zone)
            {
                // A zone gives at most one box: its managed bounds if available, otherwise the
                // union of its input brep bounds.
                if (designer.TryGetManagedZoneBoundingBox(zone, out var zoneBox) && zoneBox.IsValid)
                {
                    boxes.Add(BuildFacadeHoverBox(zoneBox, zone));
                }
                else if (TryGetZoneInputBoundingBox(zone, out var zoneInputBox) && zoneInputBox.IsValid)
                {
                    boxes.Add(BuildFacadeHoverBox(zoneInputBox, zone));
                }
                return boxes.Count > 0;
            }

            if (_model is BuildingFacade facade)
            {
                // A valid managed building box wins. It is used axis-aligned, and no per-zone
                // boxes are added.
                if (designer.TryGetManagedBuildingBoundingBox(facade, out var buildingBox) && buildingBox.IsValid)
                {
                    boxes.Add(new Rhino.Geometry.Box(buildingBox));
                    return true;
                }

                if (facade.FacadeZones != null)
                {
                    // Otherwise each zone adds one box, using the same managed-then-input
                    // preference as the single-zone case.
                    foreach (var z in facade.FacadeZones)
                    {
                        if (z == null) continue;
                        if (designer.TryGetManagedZoneBoundingBox(z, out var zBox) && zBox.IsValid)
                        {
                            boxes.Add(BuildFacadeHoverBox(zBox, z));
                            continue;
                        }

                        if (TryGetZoneInputBoundingBox(z, out var zInputBox) && zInputBox.IsValid)
                        {
                            boxes.Add(BuildFacadeHoverBox(zInputBox, z));
                        }
                    }
                }

                if (boxes.Count == 0 &&
                    designer.TryGetManagedBuildingBoundingBox(facade, out var fallbackBuildingBox) &&
                    fallbackBuildingBox.IsValid)
                {
                    boxes.Add(new Rhino.Geometry.Box(fallbackBuildingBox));
                }
                return boxes.Count > 0;
            }

            return false;
        }

        private static bool TryGetZoneInputBoundingBox(FacadeZone zone, out Rhino.Geometry.BoundingBox bbox)
        {
            // Starts from the empty, invalid box so that the first valid brep bound is taken
            // as-is. Later bounds are unioned into it.
            bbox = Rhino.Geometry.BoundingBox.Empty;
            if (zone?.InputBreps == null || zone.InputBreps.Count == 0)
            {
                return false;
            }

            foreach (var g in zone.InputBreps)
            {
                if (g == null) continue;
                // Passing true requests the accurate, tight bounding box rather than a quick
                // estimate.
                var gb = g.GetBoundingBox(true);
                if (!gb.IsValid) continue;
                bbox = bbox.IsValid ? Rhino.Geometry.BoundingBox.Union(bbox, gb) : gb;
            }
            return bbox.IsValid;
        }

        private static Rhino.Geometry.Box BuildFacadeHoverBox(Rhino.Geometry.BoundingBox worldBox, FacadeZone zone)
        {
            // Without a valid source plane the box stays axis-aligned in world space.
            if (zone?.ManagedExportLink?.HasSourceBasePlane != true)
            {
                return new Rhino.Geometry.Box(worldBox);
            }

            var sourcePlane = zone.ManagedExportLink.SourceBasePlane;
            if (!sourcePlane.IsValid)
            {
                return new Rhino.Geometry.Box(worldBox);
            }

            // Prefers bounds of the input breps measured in the plane, which fit tighter than
            // remapping the corners of an axis-aligned world box.
            if (TryBuildZoneInputOrientedBox(zone, sourcePlane, out var zoneInputBox))
            {
                return zoneInputBox;
            }

            return BuildOrientedBoxFromWorldBoundingBox(worldBox, sourcePlane);
        }

        private static bool TryBuildZoneInputOrientedBox(FacadeZone zone, Rhino.Geometry.Plane sourcePlane, out Rhino.Geometry.Box box)
        {
            box = Rhino.Geometry.Box.Unset;
            if (zone?.InputBreps == null || zone.InputBreps.Count == 0)
            {
                return false;
            }

            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
            bool hasAny = false;

            foreach (var g in zone.InputBreps)
            {
                if (g == null) continue;
                // Bounds are taken in the plane's own coordinates. Flat, line-like or point-like
                // results (any nonzero IsDegenerate code) are skipped.
                var gb = g.GetBoundingBox(sourcePlane);
                if (!gb.IsValid || gb.IsDegenerate(RhinoMath.ZeroTolerance) != 0) continue;

                hasAny = true;
                // Accumulates a single plane-space extent across all usable breps.
                minX = Math.Min(minX, gb.Min.X);
                minY = Math.Min(minY, gb.Min.Y);
                minZ = Math.Min(minZ, gb.Min.Z);
                maxX = Math.Max(maxX, gb.Max.X);
                maxY = Math.Max(maxY, gb.Max.Y);
                maxZ = Math.Max(maxZ, gb.Max.Z);
            }

            if (!hasAny)
            {
                return false;
            }

            // Intervals are in plane coordinates, so the resulting box is aligned to the source
            // plane in world space.
            var candidate = new Rhino.Geometry.Box(
                sourcePlane,
                new Rhino.Geometry.Interval(minX, maxX),
                new Rhino.Geometry.Interval(minY, maxY),
                new Rhino.Geometry.Interval(minZ, maxZ));
            if (!candidate.IsValid)
            {
                return false;
            }

            box = candidate;
            return true;
        }

        private static Rhino.Geometry.Box BuildOrientedBoxFromWorldBoundingBox(Rhino.Geometry.BoundingBox worldBox, Rhino.Geometry.Plane plane)
        {
            // Remaps the eight world corners into plane coordinates and takes their extents. The
            // result encloses the whole world box, so it can be larger than the geometry inside
            // it.
            var corners = worldBox.GetCorners();
            if (corners == null || corners.Length == 0)
            {
                return new Rhino.Geometry.Box(worldBox);
            }

            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
            int processed = 0;

            foreach (var corner in corners)
            {
                // Corners that cannot be remapped are skipped, and the box is built from those
                // that could.
                if (!plane.RemapToPlaneSpace(corner, out var local))
                {
                    continue;
                }

                processed++;
                minX = Math.Min(minX, local.X);
                minY = Math.Min(minY, local.Y);
                minZ = Math.Min(minZ, local.Z);
                maxX = Math.Max(maxX, local.X);
                maxY = Math.Max(maxY, local.Y);
                maxZ = Math.Max(maxZ, local.Z);
            }

            // If no corner could be remapped, the function falls back to the axis-aligned world
            // box, as it also does for an invalid result below.
            if (processed == 0)
            {
                return new Rhino.Geometry.Box(worldBox);
            }

            var box = new Rhino.Geometry.Box(
                plane,
                new Rhino.Geometry.Interval(minX, maxX),
                new Rhino.Geometry.Interval(minY, maxY),
                new Rhino.Geometry.Interval(minZ, maxZ));
            if (!box.IsValid)
            {
                return new Rhino.Geometry.Box(worldBox);
            }

            return box;
        }
    }
}
