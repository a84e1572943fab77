/*
 * Builds a Rhino document from the example's JSON model. Read sets the unit system, then for each
 * entry of "objects" asks ReadGeometry for a curve, a text or a capped extrusion. It places that
 * geometry on its layer, which EnsureLayer makes level by level when missing, gives it its name
 * and id, and selects it when asked. Outline and ToPoint turn coordinate arrays into polylines,
 * with z defaulting to 0. An object that yields no geometry stops the read with an
 * InvalidDataException, and the objects added before it stay in the document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoHost
{
    /// <summary>
    /// Reads a model in the example's plain JSON form into a document:
    /// { "units": "Meters", "objects": [ { "id", "layer", "name", "selected",
    ///   "curve": [[x,y,z],...], "closed" } | { "text", "point", "height" } | { "solid": { "extrude": [[x,y,z],...], "height" } } ] }
    /// </summary>
    internal static class ModelFile
    {
        public static void Read(RhinoDoc doc, string path)
        {
            var model = JObject.Parse(File.ReadAllText(path));
            if (model["units"] != null)
                doc.ModelUnitSystem = (UnitSystem)Enum.Parse(typeof(UnitSystem), (string)model["units"], true);
            int index = 0;
            foreach (var item in model["objects"] ?? new JArray())
            {
                // Counted from 1 before the geometry is read, so the error names the object as a
                // person would count it.
                index++;
                var geometry = ReadGeometry((JObject)item, doc.ModelAbsoluteTolerance);
                if (geometry == null)
                    throw new InvalidDataException($"object {index} is neither a curve, a text nor a solid that can be made.");
                var attributes = new ObjectAttributes { Name = (string)item["name"] };
                if (item["id"] != null)
                    attributes.ObjectId = Guid.Parse((string)item["id"]);
                // Without a "layer" key the object goes on the document's current layer.
                attributes.LayerIndex = item["layer"] != null ? EnsureLayer(doc, (string)item["layer"]) : doc.Layers.CurrentLayerIndex;
                var id = doc.Objects.Add(geometry, attributes);
                if ((bool?)item["selected"] == true)
                    doc.Objects.Select(id);
            }
            // Objects just read count as the file's content rather than as edits, so the document
            // starts unmodified.
            doc.Modified = false;
        }

        private static GeometryBase ReadGeometry(JObject item, double tolerance)
        {
            // Keys are tried in the order curve, text, solid, so an entry with both "curve" and
            // "text" becomes a curve.
            if (item["curve"] != null)
                return Outline(item["curve"], (bool?)item["closed"] == true);
            if (item["text"] != null)
            {
                var point = item["point"] != null ? ToPoint(item["point"]) : Point3d.Origin;
                return new TextEntity
                {
                    PlainText = (string)item["text"],
                    Plane = new Plane(point, Vector3d.ZAxis),
                    TextHeight = (double?)item["height"] ?? 1.0,
                };
            }
            if (item["solid"] is JObject solid)
            {
                var outline = Outline(solid["extrude"], true);
                double height = (double?)solid["height"] ?? 0.0;
                // A null from any step of this chain makes Read throw for the object.
                return Surface.CreateExtrusion(outline, new Vector3d(0, 0, height))?.ToBrep()?.CapPlanarHoles(tolerance);
            }
            return null;
        }

        private static Curve Outline(JToken points, bool closed)
        {
            var list = points.Select(ToPoint).ToList();
            // Closes the ring only when the last point is not already the first: [0,0],[1,0],[1,1]
            // with closed set gets [0,0] appended, giving four points. Two points are never
            // closed.
            if (closed && list.Count > 2 && list[0].DistanceTo(list[list.Count - 1]) > RhinoMath.ZeroTolerance)
                list.Add(list[0]);
            return new PolylineCurve(list);
        }

        private static Point3d ToPoint(JToken p) => new Point3d((double)p[0], (double)p[1], p.Count() > 2 ? (double)p[2] : 0.0);

        /// <summary>The index of the layer with the full path ("Parent::Child"), making the missing levels.</summary>
        private static int EnsureLayer(RhinoDoc doc, string fullPath)
        {
            int index = -1;
            var path = new List<string>();
            foreach (var name in fullPath.Split(new[] { Layer.PathSeparator }, StringSplitOptions.None))
            {
                path.Add(name);
                // Walks the path's prefixes: for "A::B" it looks up "A", then "A::B". Each missing
                // level is created under the layer found or made one step before.
                int found = doc.Layers.FindByFullPath(string.Join(Layer.PathSeparator, path), -1);
                if (found < 0)
                {
                    var layer = new Layer { Name = name, Color = Color.Black };
                    if (index >= 0)
                        layer.ParentLayerId = doc.Layers.FindIndex(index).Id;
                    found = doc.Layers.Add(layer);
                    if (found < 0)
                        throw new InvalidDataException($"Layer \"{fullPath}\" can't be made.");
                }
                index = found;
            }
            return index;
        }
    }
}
