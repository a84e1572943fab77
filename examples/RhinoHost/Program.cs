/*
 * Hosts the plug-in headless on a console. Main parses the arguments, creates the document and
 * reads the model on the UI thread, loads the plug-in, runs the named commands, prints the panels
 * and the document, then reads standard input until "exit" or end of input. Every touch of Rhino
 * or Eto goes through UiThread.Invoke. Each act is followed by Pump, which runs the UI thread
 * until it is idle and the panel text stops changing, so the printed state includes what the act
 * started. Type and Click find their target in a fresh PanelText reading of the last open panel,
 * so input numbers match the last print only while that panel is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Eto.Forms;
using GarriZo.Rh;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.UI;
using UiThread = Rhino.Runtime.RhinoHost;

namespace RhinoHost
{
    /// <summary>
    /// Does Rhino's part for GarriZo and no more: starts the UI thread and Eto's platform, makes a
    /// document (optionally from a model file), loads the plug-in, runs the commands named on the
    /// command line, and prints what the open panels show and what the document holds. Lines on
    /// standard input then act as a person's hand would:
    ///   &lt;command&gt; | type &lt;n&gt; &lt;text&gt; | click &lt;text&gt; | select &lt;id|layer&gt;... | select none | show | exit
    /// Usage: RhinoHost [--model model.json] [command...]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Longest wait for the UI queue to empty after a command, and during settling.
        /// </summary>
        private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Window in which Pump keeps watching for the panel text to change.
        /// </summary>
        private static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Shorter first wait after a hand's act, so a handler that keeps running does not hold the
        /// prompt for 30 seconds.
        /// </summary>
        private static readonly TimeSpan HandWait = TimeSpan.FromSeconds(6);
        /// <summary>
        /// The one document that every step reads and changes; it is created on the UI thread and
        /// disposed there at exit.
        /// </summary>
        private static RhinoDoc _doc;

        private static int Main(string[] args)
        {
            // UTF-8 so the ▾, ▸, ▣ and □ marks of the panel text print; false leaves out the byte
            // order mark.
            Console.OutputEncoding = new UTF8Encoding(false);
            string model = null;
            var commands = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                // "--model" takes the next argument as the file; when it is the last argument, it
                // is kept as a command name instead.
                if (args[i] == "--model" && i + 1 < args.Length)
                    model = args[++i];
                else
                    commands.Add(args[i]);
            }

            // Eto's platform has to be running before the UI thread creates the document or any
            // panel.
            Rhino.Runtime.HeadlessEto.Start();
            _doc = UiThread.Invoke(() => RhinoDoc.Create(null));
            try
            {
                if (model != null)
                    UiThread.Invoke(() => ModelFile.Read(_doc, model));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"The model {model} can't be read: {ex.Message}");
                // Exit code 2 means an unreadable model, 1 a plug-in that did not load, and 0 a
                // normal close.
                return 2;
            }
            Console.WriteLine($"Document {_doc} ({_doc.ModelUnitSystem}) with {UiThread.Invoke(() => _doc.Objects.Count)} object(s){(model != null ? " from " + model : string.Empty)}.");

            var plugin = UiThread.Invoke(() => new GarriZoPlugin());
            var loaded = PlugIn.LoadPlugIn(plugin);
            Console.WriteLine($"Loaded {plugin.Name} {plugin.Version}: {loaded}.");
            if (loaded != LoadReturnCode.Success)
                return 1;
            // Lets the plug-in's load work finish before the first command runs.
            Pump();

            foreach (var command in commands)
                RunCommand(command);
            PrintPanels();
            PrintDocument(true);

            // With redirected input no prompt is written; each line is echoed instead, so the
            // transcript shows what was acted on.
            bool prompt = !Console.IsInputRedirected;
            while (!RhinoApp.ExitRequested)
            {
                if (prompt)
                    Console.Write("> ");
                string line = Console.ReadLine();
                // End of input counts as "exit".
                if (line == null || line.Trim() == "exit")
                    break;
                if (line.Trim().Length == 0)
                    continue;
                if (!prompt)
                    Console.WriteLine("» " + line.Trim());
                // After an act only the one-line document summary is printed; "show" prints the
                // full listing.
                if (Act(line.Trim()))
                {
                    PrintPanels();
                    PrintDocument(false);
                }
            }

            PlugIn.ShutdownPlugIn(plugin);
            UiThread.Invoke(() => _doc.Dispose());
            Console.WriteLine("Closed.");
            return 0;
        }

        /// <summary>One line of a person's hand; answers whether the panel is worth printing again.</summary>
        private static bool Act(string line)
        {
            // The verb is the first word in lower case: for "Click Save" it is "click", and rest
            // is "Save".
            string verb = line.Split(' ')[0].ToLowerInvariant();
            string rest = line.Substring(verb.Length).Trim();
            try
            {
                switch (verb)
                {
                    case "show":
                        PrintPanels();
                        PrintDocument(true);
                        return false;
                    case "type":
                        // Splits only once, so the typed text may contain spaces: "type 2 North
                        // wing" fills input 2 with "North wing".
                        var parts = rest.Split(new[] { ' ' }, 2);
                        if (!int.TryParse(parts[0], out int n))
                        {
                            Console.WriteLine("usage: type <n> <text>");
                            return false;
                        }
                        // Type, Click and Select run on the UI thread because they read and change
                        // Eto controls and the document.
                        UiThread.Invoke(() => Type(n, parts.Length > 1 ? parts[1] : string.Empty));
                        break;
                    case "click":
                        if (rest.Length == 0)
                        {
                            Console.WriteLine("usage: click <text>");
                            return false;
                        }
                        UiThread.Invoke(() => Click(rest));
                        break;
                    case "select":
                        UiThread.Invoke(() => Select(rest));
                        break;
                    default:
                        // Any other verb runs the whole line by name as a command; RunCommand
                        // pumps by itself, so no hand pump follows.
                        RunCommand(line);
                        return true;
                }
            }
            catch (HandException ex)
            {
                // A HandException means the hand did nothing, so nothing is pumped or printed
                // again.
                Console.WriteLine($"{verb}: {ex.Message}");
                return false;
            }
            catch (Exception ex)
            {
                // Other failures may have run part of a handler, so they still fall through to the
                // pump and the reprint.
                Console.WriteLine($"{verb} failed: {ex}");
            }
            Pump(true);
            return true;
        }

        private static void RunCommand(string name)
        {
            try
            {
                // The result of RunByName is printed as it is; an exception from the command is
                // printed with its stack, and the loop goes on.
                Console.WriteLine($"Command {name}: {Rhino.Commands.Command.RunByName(name)}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Command {name} failed: {ex}");
            }
            // Pumps even after a failure, since the command may have queued UI work before it
            // failed.
            Pump();
        }

        /// <summary>
        /// Lets the UI thread run until it is idle, then a little longer while what the panels show
        /// still changes (answers from the licence server arrive after the queue first empties).
        /// After a hand's act a person waits a few seconds (longer than the plug-in's 4 s licence poll)
        /// for what it started; a handler still running then (a sign-in pending on the emailed link)
        /// leaves the hand free.
        /// </summary>
        private static void Pump(bool hand = false)
        {
            // False means the queue did not empty in time: after a command this is reported, while
            // after a hand's act it stays silent, and in both cases settling is skipped.
            if (!UiThread.RunUntilIdle(hand ? HandWait : IdleTimeout))
            {
                if (!hand)
                    Console.WriteLine($"(the UI thread is still busy after {IdleTimeout.TotalSeconds:0} s)");
                return;
            }
            // Samples the panel text every 200 ms for up to three seconds and returns at the first
            // sample equal to the one before; text still changing at the deadline is left as it
            // is.
            var until = DateTime.UtcNow + SettleTime;
            string before = Snapshot();
            while (DateTime.UtcNow < until)
            {
                Thread.Sleep(200);
                UiThread.RunUntilIdle(IdleTimeout);
                string now = Snapshot();
                if (now == before)
                    return;
                before = now;
            }
        }

        /// <summary>
        /// The lines of all open panels joined into one string and read on the UI thread; Pump only
        /// compares it for equality.
        /// </summary>
        private static string Snapshot() => UiThread.Invoke(() => string.Join("\n", OpenPanels().SelectMany(p => PanelText.Read(p.Value).Lines)));

        private static List<KeyValuePair<Guid, Control>> OpenPanels() =>
            Panels.GetOpenPanelIds().Select(id => new KeyValuePair<Guid, Control>(id, Panels.GetPanel(id) as Control)).Where(p => p.Value != null).ToList();

        private static PanelText CurrentPanel()
        {
            var panels = OpenPanels();
            if (panels.Count == 0)
                throw new HandException("no panel is open");
            // The last open panel is the one a hand acts on.
            return PanelText.Read(panels[panels.Count - 1].Value);
        }

        /// <summary>Fills the n-th visible input: focus, the typed text, Enter, then focus leaves the box.</summary>
        private static void Type(int n, string text)
        {
            var panel = CurrentPanel();
            // n counts from 1, as in the printed <n: ...>.
            if (n < 1 || n > panel.Inputs.Count)
                throw new HandException($"the panel shows {panel.Inputs.Count} input(s)");
            var input = panel.Inputs[n - 1];
            if (!input.Enabled || IsReadOnly(input))
                throw new HandException($"input {n} can't be edited");
            input.Focus();
            switch (input)
            {
                case NumericStepper ns:
                    // Invariant culture, so 1.5 is read with a dot whatever the machine's locale.
                    if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
                        throw new HandException($"input {n} takes a number");
                    ns.Value = value;
                    break;
                case TextControl box:
                    box.Text = text;
                    break;
            }
            // Enter is skipped for a TextArea, where a person's Enter would add a new line rather
            // than commit the text.
            if (!(input is TextArea))
                RaiseKeyDown(input, Keys.Enter);
            if (OpenPanels().LastOrDefault().Value is Control host && !host.IsDisposed)
                host.Focus();
        }

        private static bool IsReadOnly(Control input) => (input as TextBox)?.ReadOnly ?? (input as TextArea)?.ReadOnly ?? false;

        private static void RaiseKeyDown(Control control, Keys key)
        {
            // OnKeyDown is protected on Eto's Control, so reflection calls it with a synthetic
            // Enter key-down to run the control's key handlers; if the method is not found,
            // nothing is raised.
            var onKeyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(KeyEventArgs) }, null);
            try
            {
                onKeyDown?.Invoke(control, new object[] { new KeyEventArgs(key, KeyEventType.KeyDown, null) });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Rethrows the handler's own exception with its stack, so Act reports it rather
                // than the reflection wrapper.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>Clicks the visible button with the text (exact, then contained, ignoring case); then tabs, boxes and expanders.</summary>
        private static void Click(string text)
        {
            var all = CurrentPanel().Clickables;
            // Buttons are searched first; tabs, boxes and expanders are tried only when no button
            // matches.
            var buttons = all.Where(c => c.Control is Button).ToList();
            var others = all.Except(buttons).ToList();
            List<PanelText.Clickable> matches = null;
            foreach (var list in new[] { buttons, others })
            {
                // An exact, case-sensitive match wins; only when there is none does a
                // case-insensitive "contains" match apply. With buttons Save and Save As, "Save"
                // picks Save alone, while "save" matches both and clicks the first one printed.
                matches = list.Where(c => c.Text == text).ToList();
                if (matches.Count == 0)
                    matches = list.Where(c => c.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (matches.Count > 0)
                    break;
            }
            if (matches.Count == 0)
                throw new HandException($"nothing visible bears \"{text}\"");
            var target = matches[0];
            if (matches.Count > 1)
                Console.WriteLine($"({matches.Count} controls bear \"{text}\": {string.Join(", ", matches.Select(m => "\"" + m.Text + "\""))}; clicking the first)");
            if (!target.Enabled)
                throw new HandException($"\"{target.Text}\" is disabled");
            target.Control.Focus();
            switch (target.Control)
            {
                case Button b:
                    b.PerformClick();
                    break;
                case CheckBox cb:
                    // An unset state counts as unchecked, so the click checks the box.
                    cb.Checked = !(cb.Checked ?? false);
                    break;
                case RadioButton rb:
                    // A radio button only ever becomes checked, as a click on it would do.
                    rb.Checked = true;
                    break;
                case TabPage page:
                    ((TabControl)page.Parent).SelectedPage = page;
                    break;
                case Expander ex:
                    ex.Expanded = !ex.Expanded;
                    break;
            }
        }

        /// <summary>Pre-selects objects as a person's picks in the viewport would: by id or by layer path; "none" clears.</summary>
        private static void Select(string targets)
        {
            // Every selection starts empty, so "select" replaces the selection rather than adding
            // to it.
            _doc.Objects.UnselectAll();
            if (targets.Equals("none", StringComparison.OrdinalIgnoreCase) || targets.Length == 0)
                return;
            // The whole text is first tried as one layer path, so a path containing spaces stays
            // one token; otherwise each space-separated word is an id or a layer path.
            var tokens = _doc.Layers.FindByFullPath(targets, -1) >= 0 ? new[] { targets } : targets.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var token in tokens)
            {
                // A GUID picks that object if it exists. Any other token picks objects on that
                // layer or below it, ignoring case: "A" picks objects on A and on A::B, but not on
                // AB.
                var picked = Guid.TryParse(token, out var id)
                    ? new[] { _doc.Objects.FindId(id) }.Where(o => o != null).ToList()
                    : _doc.Objects.Where(o => LayerPath(o).Equals(token, StringComparison.OrdinalIgnoreCase)
                        || LayerPath(o).StartsWith(token + Layer.PathSeparator, StringComparison.OrdinalIgnoreCase)).ToList();
                if (picked.Count == 0)
                    Console.WriteLine($"(no object is {token})");
                picked.ForEach(o => _doc.Objects.Select(o.Id));
            }
        }

        /// <summary>
        /// Objects whose layer index finds no layer are listed under "?".
        /// </summary>
        private static string LayerPath(RhinoObject o) => _doc.Layers.FindIndex(o.Attributes.LayerIndex)?.FullPath ?? "?";

        private static void PrintPanels()
        {
            // Panel text is gathered on the UI thread and written to the console only after Invoke
            // returns.
            var lines = UiThread.Invoke(() =>
            {
                var text = new List<string>();
                foreach (var panel in OpenPanels())
                {
                    text.Add($"Panel {panel.Value.GetType().Name}:");
                    text.AddRange(PanelText.Read(panel.Value).Lines);
                }
                if (text.Count == 0)
                    text.Add("No panel is open.");
                return text;
            });
            lines.ForEach(Console.WriteLine);
        }

        /// <summary>Objects by layer, blocks and the plug-in's data; in short, one line.</summary>
        private static void PrintDocument(bool full)
        {
            var lines = UiThread.Invoke(() =>
            {
                var text = new List<string>();
                var objects = _doc.Objects.ToList();
                var blocks = _doc.InstanceDefinitions.GetList(true);
                // The plug-in's saved state, held in the document's string table under section
                // GarriZo and key PluginData; when it is absent, null is printed as 0 chars.
                string data = _doc.Strings.GetValue("GarriZo", "PluginData");
                int selected = _doc.Objects.GetSelectedObjects(false, false).Count();
                if (!full)
                {
                    text.Add($"Document: {objects.Count} object(s), {selected} selected, {_doc.Layers.Count} layer(s), {blocks.Length} block(s), plug-in data {data?.Length ?? 0} chars; {PluginDataSummary(data)}");
                    return text;
                }
                text.Add($"Document {_doc} ({_doc.ModelUnitSystem}): {objects.Count} object(s), {selected} selected");
                // One line per layer path, sorted ignoring case, that counts objects by type, such
                // as "Default: 2 Curve, 1 Brep".
                foreach (var layer in objects.GroupBy(LayerPath).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                    text.Add($"  {layer.Key}: " + string.Join(", ", layer.GroupBy(o => o.ObjectType).Select(k => $"{k.Count()} {k.Key}")));
                text.Add($"Blocks: {blocks.Length}");
                foreach (var block in blocks)
                    text.Add($"  {block.Name}: {block.GetObjects().Length} object(s), {block.GetReferences(0).Length} instance(s)");
                text.Add($"Plug-in data: {data?.Length ?? 0} chars; {PluginDataSummary(data)}");
                string flat = Compact(data);
                if (flat.Length > 0)
                    text.Add("  " + (flat.Length > 400 ? flat.Substring(0, 400) + "…" : flat));
                return text;
            });
            lines.ForEach(Console.WriteLine);
        }

        /// <summary>What a hand can't do: there is no such input or button, or it is disabled.</summary>
        private sealed class HandException : Exception
        {
            public HandException(string message) : base(message)
            {
            }
        }

        private static string Compact(string json)
        {
            try
            {
                // Writes the JSON again without indentation so it fits on one line; text that is
                // not valid JSON is shown unchanged.
                return string.IsNullOrEmpty(json) ? string.Empty : JToken.Parse(json).ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return json;
            }
        }

        private static string PluginDataSummary(string json)
        {
            if (string.IsNullOrEmpty(json))
                return "none";
            try
            {
                var data = JObject.Parse(json);
                // A missing section counts as an empty array, so a document with only massing data
                // can still be summarised.
                var buildings = data["MassingPluginData"]?["Buildings"] as JArray ?? new JArray();
                var facades = data["FacadePluginData"]?["BuildingFacades"] as JArray ?? new JArray();
                // Zones are summed over all facade buildings: two buildings with 2 and 1
                // FacadeZones give 3.
                int zones = facades.Sum(f => (f["FacadeZones"] as JArray)?.Count ?? 0);
                string names = string.Join(", ", buildings.Select(b => (string)b["Name"]).Where(s => !string.IsNullOrEmpty(s)));
                return $"{buildings.Count} building(s){(names.Length > 0 ? " (" + names + ")" : string.Empty)}, {facades.Count} facade building(s), {zones} zone(s), panel open: {data["IsPanelOpen"]}";
            }
            catch (Exception ex)
            {
                // Any parse or shape error becomes part of the summary instead of stopping the
                // print.
                return "unreadable: " + ex.Message;
            }
        }
    }
}
