// Stand-in for Rhino's RhinoCommon: display conduits, pipeline, views and captures. There is no
// viewport: nothing is drawn, conduits keep their state and a capture is a blank image.
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayConduit
    {
        /// <summary>
        /// Only stores the flag: nothing in this stub ever calls CalculateBoundingBox,
        /// PostDrawObjects or DrawForeground, whereas in Rhino enabling a conduit makes the display
        /// pipeline call these overrides during every viewport redraw.
        /// </summary>
        public bool Enabled { get; set; }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
        }

        protected virtual void PostDrawObjects(DrawEventArgs e)
        {
        }

        protected virtual void DrawForeground(DrawEventArgs e)
        {
        }
    }

    public class DrawEventArgs : System.EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport)
        {
            Viewport = viewport;
            Display = new DisplayPipeline();
        }

        public DisplayPipeline Display { get; }

        public RhinoViewport Viewport { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        private BoundingBox _box = BoundingBox.Empty;

        internal CalculateBoundingBoxEventArgs(RhinoViewport viewport) : base(viewport)
        {
        }

        public BoundingBox BoundingBox => _box;

        public void IncludeBoundingBox(BoundingBox box)
        {
            if (box.IsValid)
                _box = _box.IsValid ? BoundingBox.Union(_box, box) : box;
        }
    }

    public class DisplayMaterial
    {
        public DisplayMaterial()
        {
        }

        public DisplayMaterial(Color diffuse)
        {
            Diffuse = diffuse;
        }

        public Color Diffuse { get; set; }

        public Color BackDiffuse { get; set; }

        public double Transparency { get; set; }
    }

    /// <summary>Accepts draw calls and draws nothing; depth flags and the model transform stack are kept.</summary>
    public class DisplayPipeline
    {
        private readonly Stack<Transform> _modelTransforms = new Stack<Transform>();

        internal DisplayPipeline()
        {
        }

        public bool DepthTesting { get; private set; } = true;

        public bool DepthWriting { get; private set; } = true;

        public Transform ModelTransform => _modelTransforms.Count > 0 ? _modelTransforms.Peek() : Transform.Identity;

        public void EnableDepthTesting(bool enable) => DepthTesting = enable;

        public void EnableDepthWriting(bool enable) => DepthWriting = enable;

        public void PushModelTransform(Transform xform) => _modelTransforms.Push(ModelTransform * xform);

        public void PopModelTransform()
        {
            if (_modelTransforms.Count > 0)
                _modelTransforms.Pop();
        }

        public void DrawCurve(Curve curve, Color color, int thickness)
        {
        }

        public void DrawLine(Line line, Color color, int thickness)
        {
        }

        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material)
        {
        }

        public void DrawBrepShaded(Brep brep, DisplayMaterial material)
        {
        }

        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface, bool bold, bool italic,
            TextHorizontalAlignment horizontalAlignment, TextVerticalAlignment verticalAlignment)
        {
        }
    }

    /// <summary>A perspective camera looking at the world origin from the south-west, above.</summary>
    public class RhinoViewport
    {
        internal RhinoViewport()
        {
            CameraLocation = new Point3d(-100, -100, 100);
            var direction = Point3d.Origin - CameraLocation;
            direction.Unitize();
            CameraDirection = direction;
            var up = Vector3d.CrossProduct(Vector3d.CrossProduct(direction, Vector3d.ZAxis), direction);
            up.Unitize();
            CameraUp = up;
        }

        public Point3d CameraLocation { get; }

        public Vector3d CameraDirection { get; }

        public Vector3d CameraUp { get; }
    }

    public class RhinoView
    {
        internal RhinoView() : this(new Size(800, 600))
        {
        }

        internal RhinoView(Size size)
        {
            Size = size;
            ActiveViewport = new RhinoViewport();
        }

        public Size Size { get; }

        public RhinoViewport ActiveViewport { get; }

        public Bitmap CaptureToBitmap(Size size) => new Bitmap(System.Math.Max(1, size.Width), System.Math.Max(1, size.Height));
    }

    public class ViewCaptureSettings
    {
        public enum ViewAreaMapping
        {
            WindowExtents = 0,
            Viewport = 1,
        }

        public ViewCaptureSettings(RhinoView sourceView, Size mediaSize, double dpi)
        {
            SourceView = sourceView;
            MediaSize = mediaSize;
            Resolution = dpi;
        }

        public RhinoView SourceView { get; }

        public Size MediaSize { get; }

        public double Resolution { get; }

        public ViewAreaMapping ViewArea { get; set; }

        public bool RasterMode { get; set; }

        public bool DrawBackground { get; set; }

        public bool DrawGrid { get; set; }
    }

    public static class ViewCapture
    {
        public static Bitmap CaptureToBitmap(ViewCaptureSettings settings)
        {
            if (settings == null)
                return null;
            // Only MediaSize is read here, so Resolution, ViewArea, RasterMode, DrawBackground and
            // DrawGrid change nothing; Rhino renders the source view into the image according to
            // these settings.
            return new Bitmap(System.Math.Max(1, settings.MediaSize.Width), System.Math.Max(1, settings.MediaSize.Height));
        }
    }
}
