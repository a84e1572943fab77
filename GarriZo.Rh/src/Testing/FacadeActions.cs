/*
 * Lets tests drive a facade designer and its form: capturing snapshots to disk, switching the
 * preview, relinking or unlinking blocks, adding buildings and reading saved options. The
 * constructor keeps the form and designer that the instance methods act on. TearDown drops both
 * references, so it belongs after the last call on the instance. TakeSnapshot first brings the
 * panel's second tab forward with its preview on. It then writes geometry JSON, a screenshot PNG
 * and model state JSON, as the test's flags ask, into one directory per Rhino major version and
 * timestamp.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarriZo.Facade;
using GarriZo.Rh;
using GarriZo.Rh.FacadeUI;
using GarriZo.Testing.DataModels;
using Newtonsoft.Json;
using Rhino;
using Rhino.DocObjects;
using Action = System.Action;

namespace GarriZo.Testing
{
    public class FacadeActions : ActionsBase
    {
        private FacadeForm _facadeForm { get; set; }
        private FacadeDesigner _facadeDesigner { get; set; }

        public FacadeActions(FacadeForm massingForm, FacadeDesigner massingDesigner)
        {
            _facadeForm = massingForm;
            _facadeDesigner = massingDesigner;
        }

        public Snapshot TakeSnapshot(TestBase test)
        {
            // Shows the second tab and turns its preview on before anything is captured; this is
            // skipped when the panel or its pages are missing or there are fewer than two pages.
            RhinoApp.InvokeOnUiThread(() =>
            {
                var panel = GarriZoPlugin.Instance?.UnifiedMassingPanel;
                if (panel?.Tabs?.Pages != null && panel.Tabs.Pages.Count > 1)
                {
                    panel.Tabs.SelectedIndex = 1;
                    GarriZoPlugin.Instance.PanelActions.TogglePreview(1);
                }
            });

            var snapshot = new Snapshot(test.Name, test.Timestamp);
            // Only the major version goes into the directory path, so runs under different Rhino
            // releases keep their snapshots apart.
            var rhinoVersion = RhinoApp.Version.Major.ToString();
            string directoryPath = GetSnapshotDirectory(test.Path, rhinoVersion, test.Timestamp);
            string fileStem = GetSnapshotFileStem(test.Name);
            // Creates the directory and any missing parents; an existing directory is left as it
            // is.
            Directory.CreateDirectory(directoryPath);

            if (test.GeometryTest)
            {
                var snapshots = _facadeDesigner.Snapshot();
                string jsonString = JsonConvert.SerializeObject(snapshots, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(Path.Combine(directoryPath, fileStem + "_geometry.json"), jsonString);
                snapshot.Snapshots = snapshots;
            }

            // A screenshot needs a non-empty size, since Size.Empty is 0 by 0.
            if (test.ScreenshotTest && test.Size != Size.Empty)
            {
                var doc = GarriZoPlugin.Instance?.CurrentDocument;
                // Returning here also skips the model state capture below, even when
                // ModelStateTest is set.
                if (doc == null)
                    return snapshot;

                if (!string.IsNullOrEmpty(test.ViewName))
                    test.ActivateNamedView();

                var bitmap = doc.Views.ActiveView.CaptureToBitmap(test.Size);
                bitmap.Save(Path.Combine(directoryPath, fileStem + "_screenshot.png"));
                // Copies the capture, so the snapshot holds a bitmap of its own.
                snapshot.Bitmap = new Bitmap(bitmap);
            }

            if (test.ModelStateTest)
            {
                snapshot.FacadeDesignerModel = new FacadeDesignerModel(_facadeDesigner);
                string jsonString = JsonConvert.SerializeObject(snapshot.FacadeDesignerModel, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(Path.Combine(directoryPath, fileStem + "_modelState.json"), jsonString);
            }

            return snapshot;
        }

        public void ToggleVisibility()
        {
            // Flips the preview, then reads the resulting state back to set the button label.
            _facadeDesigner.SetPreviewVisible(!_facadeDesigner.IsPreviewVisible, true);
            _facadeForm.ToggleConduitButton.Text = ButtonStyleHelpers.GetPreviewLabel(_facadeDesigner.IsPreviewVisible);
        }

        public void SetVisibility(bool visible)
        {
            _facadeDesigner.SetPreviewVisible(visible, true);
            _facadeForm.ToggleConduitButton.Text = ButtonStyleHelpers.GetPreviewLabel(_facadeDesigner.IsPreviewVisible);
        }

        public int ProcessRelinkQueue()
        {
            return _facadeDesigner.ProcessRelinkQueue();
        }

        public Task<int> ProcessRelinkQueueAsync()
        {
            return _facadeDesigner.ProcessRelinkQueueAsync();
        }

        public int UnlinkSelected()
        {
            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            var refs = CurrentSelectionService.GetObjects("Select linked facade blocks to unlink.", ObjectType.InstanceReference, 1, int.MaxValue, true, false);
            if (refs == null || refs.Length == 0)
                return 0;

            // Objects with an empty id are dropped before unlinking.
            var panelIds = refs.Select(o => o.ObjectId).Where(id => id != Guid.Empty).ToList();
            // The callback reports progress as done/total in the command prompt.
            var unlinked = _facadeDesigner.UnlinkManagedPreviewObjects(
                panelIds,
                null,
                200,
                (done, total) => RhinoApp.SetCommandPrompt($"Unlinking selected facade blocks... {done}/{total}"),
                false);
            // Resets the prompt once the progress messages are over.
            RhinoApp.SetCommandPrompt("Command");
            // The selection is cleared and the views redrawn only when at least one block was
            // unlinked.
            if (unlinked > 0 && doc != null)
            {
                doc.Objects.UnselectAll();
                doc.Views.Redraw();
            }

            return unlinked;
        }

        public async Task<int> UnlinkSelectedAsync()
        {
            var doc = GarriZoPlugin.Instance?.CurrentDocument;
            var refs = CurrentSelectionService.GetObjects("Select linked facade blocks to unlink.", ObjectType.InstanceReference, 1, int.MaxValue, true, false);
            if (refs == null || refs.Length == 0)
                return 0;

            var panelIds = refs.Select(o => o.ObjectId).Where(id => id != Guid.Empty).ToList();
            var unlinked = await _facadeDesigner.UnlinkManagedPreviewObjectsAsync(
                panelIds,
                null,
                200,
                (done, total) => RhinoApp.SetCommandPrompt($"Unlinking selected facade blocks... {done}/{total}"),
                false).ConfigureAwait(false);
            RhinoApp.SetCommandPrompt("Command");
            if (unlinked > 0 && doc != null)
            {
                RhinoApp.InvokeOnUiThread(() =>
                {
                    doc.Objects.UnselectAll();
                    doc.Views.Redraw();
                });
            }

            return unlinked;
        }

        public BuildingFacadeView AddNewBuilding(bool rebuildUi = true)
        {
            if (_facadeDesigner == null)
                throw new InvalidOperationException("FacadeActions not initialized: facade designer was null.");

            // The building number is the list count plus one, so with two buildings present the
            // new one gets 3.
            var buildingView = new BuildingFacadeView(new BuildingFacade(_facadeDesigner.BuildingFacadeViews.Count + 1));
            _facadeDesigner.BuildingFacadeViews.Add(buildingView);
            // With rebuildUi false the building is only added to the list, so callers can add
            // several and rebuild once.
            if (rebuildUi)
            {
                _facadeForm?.MarkFacadeAddBuildingPerfScope(4000);
                _facadeForm?.RebuildCallback?.Invoke();
            }
            return buildingView;
        }

        /// <summary>
        /// Get building by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns>Returns null if id is bigger than the BuildingList</returns>
        public BuildingFacadeView GetBuildingById(int id)
        {
            // The id is read as a zero-based list position, so an id equal to Count returns null,
            // while AddNewBuilding numbers buildings from one.
            if (id >= _facadeDesigner.BuildingFacadeViews.Count)
                return null;
            else
                return _facadeDesigner.BuildingFacadeViews[id];
        }

        public static string GetSavedFacadeOption(string rhpRelativePath)
        {
            // The relative path is joined by plain string concatenation, so it must carry any
            // separator itself.
            return File.ReadAllText(GarriZoPlugin.Instance.Path + rhpRelativePath);
        }

        public void TearDown()
        {
            _facadeForm = null;
            _facadeDesigner = null;
        }
    }
}
