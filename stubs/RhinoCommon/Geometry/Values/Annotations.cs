// Stand-in for Rhino's RhinoCommon: text annotations (TextEntity) and text dots.
using System.Linq;

namespace Rhino.DocObjects
{
    public enum TextHorizontalAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    /// <summary>
    /// RhinoCommon's TextVerticalAlignment also has MiddleOfTop, BottomOfTop, MiddleOfBottom and
    /// BottomOfBoundary; this stub keeps only these three, under the same numbers.
    /// </summary>
    public enum TextVerticalAlignment
    {
        Top = 0,
        Middle = 3,
        Bottom = 5
    }
}

namespace Rhino.Geometry
{
    public abstract class AnnotationBase : GeometryBase
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public double TextHeight { get; set; } = 1.0;
        public override Rhino.DocObjects.ObjectType ObjectType => Rhino.DocObjects.ObjectType.Annotation;
        public override bool IsValid => Plane.IsValid && TextHeight > 0.0;

        public override bool Transform(Transform xform)
        {
            Plane plane = Plane;
            double scale = (xform * (Plane.Origin + Plane.XAxis) - xform * Plane.Origin).Length;
            if (!plane.Transform(xform))
            {
                return false;
            }
            Plane = plane;
            TextHeight *= scale;
            return true;
        }
    }

    public class TextEntity : AnnotationBase
    {
        public string PlainText { get; set; } = string.Empty;

        /// <summary>The text's extents in its plane: the first line sits on the plane's X axis, a glyph is taken as 0.6 of the height wide and lines are 1.6 heights apart.</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            // RhinoCommon measures the laid-out glyphs of the actual font, whereas this stub only
            // estimates the extents from character counts.
            string[] lines = (PlainText ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            double width = lines.Max(l => l.Length) * 0.6 * TextHeight;
            double bottom = -1.6 * TextHeight * (lines.Length - 1);
            Plane p = Plane;
            return new BoundingBox(new[] { p.PointAt(0, bottom), p.PointAt(width, bottom), p.PointAt(width, TextHeight), p.PointAt(0, TextHeight) });
        }
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location)
        {
            Text = text;
            Point = location;
        }

        public string Text { get; set; }
        public Point3d Point { get; set; }
        public override Rhino.DocObjects.ObjectType ObjectType => Rhino.DocObjects.ObjectType.TextDot;
        public override bool IsValid => Point.IsValid && !string.IsNullOrEmpty(Text);

        public override bool Transform(Transform xform)
        {
            Point = xform * Point;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            return new BoundingBox(Point, Point);
        }
    }
}
