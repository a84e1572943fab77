using GarriZo.Rh;
using GarriZo.Rh.Forms;
using Rhino;
using System.Drawing;
using System.Threading.Tasks;

namespace GarriZo.Testing
{
    /// <summary>
    /// One end-to-end test: what it is called, where its snapshot files go and which parts of the
    /// state the snapshot records.
    /// </summary>
    public abstract class TestBase : ISnapshotTest
    {
        protected TestBase(string name, string timestamp, bool captureScreenshot, bool includeControls, bool closeDocumentAfterTest, string path, Size size, string viewName)
        {
            Name = name;
            Timestamp = timestamp;
            ScreenshotTest = captureScreenshot;
            ModelStateTest = includeControls;
            CloseDocumentAfterTest = closeDocumentAfterTest;
            Path = path;
            Size = size;
            ViewName = viewName;
        }

        public string Name { get; }
        public string Timestamp { get; }
        /// <summary>
        /// Root folder of the snapshot files.
        /// </summary>
        public string Path { get; }
        /// <summary>
        /// Screenshot size; Size.Empty skips the screenshot.
        /// </summary>
        public Size Size { get; }
        /// <summary>
        /// Named view restored before the screenshot; empty keeps the active view as it is.
        /// </summary>
        public string ViewName { get; }
        public bool GeometryTest { get; set; } = true;
        public bool ScreenshotTest { get; set; }
        /// <summary>
        /// Also records the designers' state (their plug-in data).
        /// </summary>
        public bool ModelStateTest { get; set; }
        public bool CloseDocumentAfterTest { get; set; }
        public PanelActions PanelActions => GarriZoPlugin.Instance?.PanelActions ?? new PanelActions(UnifiedForm.Current);

        /// <summary>
        /// Restores the named view into the active viewport; false when there is no document,
        /// view or view of that name.
        /// </summary>
        public bool ActivateNamedView()
        {
            var doc = GarriZoPlugin.Instance?.CurrentDocument ?? RhinoDoc.ActiveDoc;
            var view = doc?.Views.ActiveView;
            int index = view == null || string.IsNullOrEmpty(ViewName) ? -1 : doc.NamedViews.FindByName(ViewName);
            return index >= 0 && doc.NamedViews.Restore(index, view.ActiveViewport);
        }

        public abstract Task<Snapshot> RunAsync();
    }
}
