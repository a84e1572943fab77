using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using GarriZo.Persistence;
using GarriZo.Rh;
using Newtonsoft.Json;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime;
using Command = Rhino.Commands.Command;
using UiThread = Rhino.Runtime.RhinoHost;

namespace GarriZo.Tests.Licensed
{
    /// <summary>
    /// Starts as the host does (UI thread, headless Eto, the plug-in loaded, the GarriZo command on a new
    /// document), then goes on where GarriZoPlugin.InitializeForDoc goes on after its licence check,
    /// through the plug-in's public members. The licence check itself stays in force.
    /// </summary>
    public static class BehindLicence
    {
        private static readonly object Gate = new object();
        private static GarriZoPlugin _plugin;

        public static GarriZoPlugin Plugin => _plugin;

        public static T Ui<T>(Func<T> work) => UiThread.Invoke(work);
        public static void Ui(Action work) => UiThread.Invoke(work);
        /// <summary>Whether the plug-in's action queue and runner have no work (solves run off the UI thread).</summary>
        public static bool PluginIdle() =>
            Ui(() => _plugin?.DocumentActionQueue?.IsIdle != false && (_plugin?.ActionRunner?.GetRunningTasks().Count ?? 0) == 0);

        /// <summary>Until the UI thread is idle and the plug-in's action queue and runner have settled.</summary>
        public static void Pump()
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            for (int quiet = 0; quiet < 2 && DateTime.UtcNow < deadline;)
            {
                UiThread.RunUntilIdle(TimeSpan.FromSeconds(60));
                quiet = PluginIdle() ? quiet + 1 : 0;
            }
        }

        /// <summary>The pause between settle passes: three quiet passes outlast the facade designer's 200 ms debounce.</summary>
        private const int QuietPassMs = 100;

        /// <summary>
        /// Until three passes <see cref="QuietPassMs"/> apart find the plug-in idle and <paramref name="quiet"/> true
        /// (it is asked on every pass); false when the timeout passes first.
        /// </summary>
        public static bool Settle(TimeSpan timeout, Func<bool> quiet = null)
        {
            var deadline = DateTime.UtcNow + timeout;
            int passes = 0;
            while (passes < 3 && DateTime.UtcNow < deadline)
            {
                Pump();
                System.Threading.Thread.Sleep(QuietPassMs);
                bool settled = quiet?.Invoke() ?? true;
                passes = PluginIdle() && settled ? passes + 1 : 0;
            }
            return passes >= 3;
        }

        /// <summary>A new document (or <paramref name="existing"/>, one the host already opened) taken behind the licence.</summary>
        public static RhinoDoc Open(Action<RhinoDoc> model = null, UnitSystem units = UnitSystem.Meters, RhinoDoc existing = null)
        {
            lock (Gate)
            {
                if (_plugin == null)
                {
                    HeadlessEto.Start();
                    _plugin = Ui(() => new GarriZoPlugin());
                    PlugIn.LoadPlugIn(_plugin);
                }
            }

            // Work still running or debounced for the previous document ends before it closes, as it
            // would while a person moves on to the next document.
            Pump();
            System.Threading.Thread.Sleep(500);
            Pump();
            var doc = existing ?? Ui(() =>
            {
                RhinoDoc.ActiveDoc?.Dispose();
                var created = RhinoDoc.Create(null);
                created.ModelUnitSystem = units;
                model?.Invoke(created);
                return created;
            });
            Command.RunByName("GarriZo");
            Pump();
            Ui(() =>
            {
                var p = _plugin;
                p.LayerUtils = new LayerUtils();
                p.LayerUtils.InitializeForDoc(doc);
                var data = JsonConvert.DeserializeObject<PluginData>(doc.Strings.GetValue("GarriZo", "PluginData"));
                p.MassingDesigner = DetailedMassing.MassingDesigner.MassingDesignerFromSaveData(data.MassingPluginData, p.LayerUtils);
                p.FacadeDesigner = Facade.FacadeDesigner.FacadeDesignerFromSaveData(data.FacadePluginData);
                p.MassingDesigner.InitializeForDoc(doc);
                p.FacadeDesigner.InitializeForDoc(doc);
                p.DocumentSerialNumber = doc.RuntimeSerialNumber;
                p.MassingPanel.InitializeMassingForm();
                p.FacadeForm.InitializeFacadeForm();
                p.MassingActions = new Testing.MassingActions(p.MassingPanel, p.MassingDesigner);
                p.FacadeActions = new Testing.FacadeActions(p.FacadeForm, p.FacadeDesigner);
                AfterLicenceCheck(p, doc);
            });
            Pump();
            return doc;
        }

        /// <summary>The visible buttons under a control, as a person sees them.</summary>
        public static List<Button> Buttons(Control root) =>
            Ui(() => Descendants(root).OfType<Button>().Where(b => b.Visible).ToList());

        public static IEnumerable<Control> Descendants(Control root)
        {
            yield return root;
            if (root is Container container)
                foreach (var child in container.VisualControls.Concat(container.Controls).Where(c => c != null).Distinct())
                    foreach (var control in Descendants(child))
                        yield return control;
        }

        public static void Click(Control root, string text)
        {
            Ui(() => Buttons(root).First(b => b.Text == text).PerformClick());
            Pump();
        }

        public static PluginData SavedData(RhinoDoc doc) =>
            JsonConvert.DeserializeObject<PluginData>(Ui(() => doc.Strings.GetValue("GarriZo", "PluginData")));

        /// <summary>
        /// The rest of InitializeForDoc after its licence check, which only its private members reach: the
        /// session bound to the document, layer events, the initialized flag (teardown on close, unit
        /// monitoring), the startup refresh (run at once, as if the person waited for it) and the history's
        /// initial state. The tab selection is left to the tests that switch tabs.
        /// </summary>
        private static void AfterLicenceCheck(GarriZoPlugin p, RhinoDoc doc)
        {
            const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
            var type = typeof(GarriZoPlugin);
            type.GetProperty(nameof(GarriZoPlugin.CurrentDocument)).SetValue(p, doc);
            type.GetField("_lastObservedUnitDocSerial", Private).SetValue(p, doc.RuntimeSerialNumber);
            type.GetField("_lastObservedModelUnitSystem", Private).SetValue(p, doc.ModelUnitSystem);
            RhinoDoc.LayerTableEvent += (EventHandler<Rhino.DocObjects.Tables.LayerTableEventArgs>)Delegate.CreateDelegate(
                typeof(EventHandler<Rhino.DocObjects.Tables.LayerTableEventArgs>), p, type.GetMethod("OnLayerTableEvent", Private));
            type.GetMethod("RaiseInitialized", Private).Invoke(p, null);
            type.GetField("_isDocInitialized", Private).SetValue(p, true);
            type.GetMethod("QueueStartupUiRefresh", Private).Invoke(p, new object[] { doc, 1 });
            System.Threading.Thread.Sleep(2);
            type.GetMethod("ProcessPendingStartupUiRefresh", Private).Invoke(p, null);
            type.GetMethod("ResetHistoryFromCurrentState", Private).Invoke(p, new object[] { "Initial State" });
        }
    }
}
