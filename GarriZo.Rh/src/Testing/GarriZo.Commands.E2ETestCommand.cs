/*
 * Drives an end-to-end test run inside Rhino from a JSON fixture and environment variables.
 * E2EFixture parses and checks the fixture, and E2ETestSettings resolves the output, baseline and
 * report locations. E2ETestCommand opens the fixture's document, validates the fixture's GUIDs
 * against it, then runs a planned sequence of tests, reopening the document before each one. Each
 * test's snapshot files are matched against same-named files in a baseline run folder, and all
 * results go into one JSON report. Setup failures and test exceptions are recorded in that report
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Render;
using Rhino.Runtime;

namespace GarriZo.Testing
{
    /// <summary>
    /// Parsed fixture; its private setters mean an instance from LoadFromPath holds only what that
    /// method assigns.
    /// </summary>
    internal sealed class E2EFixture
    {
        private const string EnvFixturePath = "GARRIZO_E2E_FIXTURE_PATH";

        /// <summary>
        /// Joins the massing inputs into one pipe-separated key, e.g.
        /// "includePodium=1|includeTowers=0|podiumGuid=…|podiumStyle=styles\a.json|towerStyle=|towerGuids=|runMassingSetInputs=0";
        /// tower GUIDs keep list order, so reordering them changes the key.
        /// </summary>
        public string GetMassingCacheKey()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("includePodium=").Append(Massing.IncludePodium ? "1" : "0");
            sb.Append("|includeTowers=").Append(Massing.IncludeTowers ? "1" : "0");
            // Format "D" gives the hyphenated form without braces, so the key does not depend on
            // how the GUID was written in the JSON.
            sb.Append("|podiumGuid=").Append(Massing.PodiumInputGuid.ToString("D"));
            sb.Append("|podiumStyle=").Append(NormalizePathForCacheKey(Massing.PodiumStyleRelativePath));
            sb.Append("|towerStyle=").Append(NormalizePathForCacheKey(Massing.TowerStyleRelativePath));
            sb.Append("|towerGuids=");
            for (int i = 0; i < Massing.TowerInputGuids.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append(Massing.TowerInputGuids[i].ToString("D"));
            }
            sb.Append("|runMassingSetInputs=").Append(Options.RunMassingSetInputs ? "1" : "0");
            return sb.ToString();
        }

        /// <summary>
        /// Trims, turns '/' into '\' and collapses repeated backslashes, so "styles//a.json" and
        /// "styles\a.json" give the same key; blank input gives an empty string.
        /// </summary>
        private static string NormalizePathForCacheKey(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            string normalized = path.Trim().Replace('/', '\\');
            // Looped because a single Replace pass turns three backslashes into two.
            while (normalized.Contains("\\\\"))
            {
                normalized = normalized.Replace("\\\\", "\\");
            }
            return normalized;
        }

        /// <summary>
        /// An explicit name is trimmed and used as is. Otherwise the fixture file name is used
        /// without its extension and fixture suffix, e.g. "tower_a.fixture.json" gives "tower_a",
        /// and a name left blank gives "Test01".
        /// </summary>
        private static string NormalizeSavedViewName(string savedViewName, string fixturePath)
        {
            if (!string.IsNullOrWhiteSpace(savedViewName))
            {
                return savedViewName.Trim();
            }

            string fileName = System.IO.Path.GetFileNameWithoutExtension(fixturePath) ?? string.Empty;
            if (fileName.EndsWith(".fixture.template", StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName.Substring(0, fileName.Length - ".fixture.template".Length);
            }
            else if (fileName.EndsWith(".fixture", StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName.Substring(0, fileName.Length - ".fixture".Length);
            }

            return string.IsNullOrWhiteSpace(fileName) ? "Test01" : fileName;
        }

        /// <summary>
        /// Picks include flags from the fixture name: "podium_" turns towers off, while "tower_"
        /// and any other name keep both on; e.g. "podium_small.fixture.json" yields podium only.
        /// </summary>
        private static void InferDefaultGenerationMode(string fixturePath, out bool includePodium, out bool includeTowers)
        {
            // Explicit fixture includes always win. This only impacts fixtures that omit
            // massing.include_podium/include_towers.
            includePodium = true;
            includeTowers = true;

            string fixtureName = GetFixtureNameFromPath(fixturePath);
            if (fixtureName.StartsWith("podium_", StringComparison.OrdinalIgnoreCase))
            {
                includePodium = true;
                includeTowers = false;
                return;
            }
            if (fixtureName.StartsWith("tower_", StringComparison.OrdinalIgnoreCase))
            {
                includePodium = true;
                includeTowers = true;
                return;
            }
        }

        /// <summary>
        /// Throws when GARRIZO_E2E_FIXTURE_PATH is unset or blank; otherwise all reading and
        /// parsing is left to LoadFromPath.
        /// </summary>
        public static E2EFixture LoadFromEnvironment()
        {
            string path = Environment.GetEnvironmentVariable(EnvFixturePath);
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new InvalidOperationException(
                    "Missing GARRIZO_E2E_FIXTURE_PATH. Provide a fixture JSON with input brep GUIDs.");
            }
            return LoadFromPath(path);
        }

        /// <summary>
        /// Throws FileNotFoundException for a missing file, and JObject.Parse throws on malformed
        /// JSON or on a root that is not an object.
        /// </summary>
        public static E2EFixture LoadFromPath(string fixturePath)
        {
            if (!File.Exists(fixturePath))
            {
                throw new FileNotFoundException("E2E fixture file not found.", fixturePath);
            }

            string json = File.ReadAllText(fixturePath);
            var root = JObject.Parse(json);
            // A missing or non-object "massing" section reaches ParseMassing as null and throws
            // there; missing "facade" or "options" sections give defaults.
            var fixture = new E2EFixture
            {
                Path = fixturePath,
                SavedViewName = NormalizeSavedViewName(root["saved_view_name"]?.Value<string>(), fixturePath),
                Massing = ParseMassing(root["massing"] as JObject, fixturePath),
                Facade = ParseFacade(root["facade"] as JObject),
                Options = ParseOptions(root["options"] as JObject)
            };
            return fixture;
        }

        /// <summary>
        /// Strips the same suffixes as NormalizeSavedViewName but falls back to "fixture"; the
        /// result prefixes every test name and, by default, names the .3dm document beside the
        /// fixture.
        /// </summary>
        public static string GetFixtureNameFromPath(string fixturePath)
        {
            if (string.IsNullOrWhiteSpace(fixturePath)) return "fixture";

            string fileName = System.IO.Path.GetFileNameWithoutExtension(fixturePath) ?? string.Empty;
            if (fileName.EndsWith(".fixture.template", StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName.Substring(0, fileName.Length - ".fixture.template".Length);
            }
            else if (fileName.EndsWith(".fixture", StringComparison.OrdinalIgnoreCase))
            {
                fileName = fileName.Substring(0, fileName.Length - ".fixture".Length);
            }

            return string.IsNullOrWhiteSpace(fileName) ? "fixture" : fileName;
        }

        /// <summary>
        /// Checks the fixture against the open document and throws on the first problem. That is a
        /// missing podium GUID when the podium is included, an empty tower list when towers are
        /// included, or a listed GUID not found as a brep or extrusion.
        /// </summary>
        public void ValidateAgainstActiveDocument()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                throw new InvalidOperationException("No active Rhino document for fixture validation.");
            }

            if (Massing.IncludePodium)
            {
                // TryParseGuid lets a blank podium GUID through as Guid.Empty, so it is rejected
                // here, and only when the podium is included.
                if (Massing.PodiumInputGuid == Guid.Empty)
                {
                    throw new InvalidOperationException(
                        "Fixture includes podium generation but 'massing.podium_input_guid' is missing.");
                }
                ValidateGuidExistsAsBrep(doc, Massing.PodiumInputGuid, "massing.podium_input_guid");
            }

            if (Massing.IncludeTowers)
            {
                if (Massing.TowerInputGuids == null || Massing.TowerInputGuids.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Fixture includes tower generation but 'massing.tower_input_guids' is empty.");
                }
                for (int i = 0; i < Massing.TowerInputGuids.Count; i++)
                {
                    ValidateGuidExistsAsBrep(doc, Massing.TowerInputGuids[i], $"massing.tower_input_guids[{i}]");
                }
            }
        }

        private static void ValidateGuidExistsAsBrep(RhinoDoc doc, Guid guid, string label)
        {
            var obj = doc.Objects.FindId(guid);
            if (obj == null)
            {
                throw new InvalidOperationException(
                    $"Fixture guid {label} was not found in active document: {guid}");
            }
            // Extrusion objects are accepted as inputs alongside breps.
            if (!(obj.Geometry is Brep) && !(obj.Geometry is Extrusion))
            {
                throw new InvalidOperationException(
                    $"Fixture guid {label} is not a brep/extrusion object: {guid}");
            }
        }

        /// <summary>
        /// Tower entries are parsed strictly, so a blank or malformed entry throws; AddRange
        /// enumerates the lazy Select at once, so that error is raised here rather than later.
        /// </summary>
        private static MassingFixture ParseMassing(JObject massing, string fixturePath)
        {
            if (massing == null)
            {
                throw new InvalidOperationException("Fixture is missing required 'massing' section.");
            }

            var towerGuids = new List<Guid>();
            var towerArray = massing["tower_input_guids"] as JArray;
            if (towerArray != null)
            {
                towerGuids.AddRange(
                    towerArray
                        .Select(x => ParseGuid(x?.Value<string>(), "massing.tower_input_guids"))
                        .Where(g => g != Guid.Empty));
            }

            InferDefaultGenerationMode(fixturePath, out bool defaultIncludePodium, out bool defaultIncludeTowers);
            // An explicit JSON bool overrides the name-based default; parsing fails only when both
            // flags end up false.
            bool includePodium = massing["include_podium"]?.Value<bool>() ?? defaultIncludePodium;
            bool includeTowers = massing["include_towers"]?.Value<bool>() ?? defaultIncludeTowers;
            if (!includePodium && !includeTowers)
            {
                throw new InvalidOperationException(
                    "Fixture massing must include at least one of podium or towers.");
            }

            return new MassingFixture
            {
                IncludePodium = includePodium,
                IncludeTowers = includeTowers,
                PodiumInputGuid = TryParseGuid(massing["podium_input_guid"]?.Value<string>(), "massing.podium_input_guid"),
                TowerInputGuids = towerGuids,
                PodiumStyleRelativePath = massing["podium_style_path"]?.Value<string>() ?? string.Empty,
                TowerStyleRelativePath = massing["tower_style_path"]?.Value<string>() ?? string.Empty
            };
        }

        /// <summary>
        /// A missing section gives the defaults: composite applied to all zones, with building and
        /// zone index 0.
        /// </summary>
        private static FacadeFixture ParseFacade(JObject facade)
        {
            if (facade == null)
            {
                return new FacadeFixture();
            }

            return new FacadeFixture
            {
                CompositeStyleRelativePath = facade["composite_style_path"]?.Value<string>() ?? string.Empty,
                ApplyCompositeToAllZones = facade["apply_composite_to_all_zones"]?.Value<bool>() ?? true,
                BuildingIndex = facade["building_index"]?.Value<int>() ?? 0,
                ZoneIndex = facade["zone_index"]?.Value<int>() ?? 0
            };
        }

        /// <summary>
        /// For required fields: blank and malformed values both throw, with the field name in the
        /// message.
        /// </summary>
        private static Guid ParseGuid(string raw, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                throw new InvalidOperationException($"Fixture is missing required guid field: {fieldName}");
            }
            if (!Guid.TryParse(raw, out Guid parsed))
            {
                throw new InvalidOperationException($"Fixture field {fieldName} has invalid guid value '{raw}'.");
            }
            return parsed;
        }

        /// <summary>
        /// For optional fields: a blank value gives Guid.Empty, but a malformed value still throws.
        /// </summary>
        private static Guid TryParseGuid(string raw, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(raw)) return Guid.Empty;
            if (!Guid.TryParse(raw, out Guid parsed))
            {
                throw new InvalidOperationException($"Fixture field {fieldName} has invalid guid value '{raw}'.");
            }
            return parsed;
        }

        /// <summary>
        /// Every flag defaults to false, both when its key is absent and when the whole section is
        /// missing.
        /// </summary>
        private static E2EOptions ParseOptions(JObject options)
        {
            if (options == null)
            {
                return new E2EOptions();
            }

            return new E2EOptions
            {
                RunLicenseOnly = options["run_license_only"]?.Value<bool>() ?? false,
                RequireRestoredLicense = options["require_restored_license"]?.Value<bool>() ?? false,
                ExpectRevokedRestore = options["expect_revoked_restore"]?.Value<bool>() ?? false,
                ExpectLicenseDenied = options["expect_license_denied"]?.Value<bool>() ?? false,
                RunOfflineGrace = options["run_offline_grace"]?.Value<bool>() ?? false,
                RunOfflineGraceRecovery = options["run_offline_grace_recovery"]?.Value<bool>() ?? false,
                SkipPreflightUiFlow = options["skip_preflight_ui_flow"]?.Value<bool>() ?? false,
                RunMassingSetInputs = options["run_massing_set_inputs"]?.Value<bool>() ?? false,
                RunMassingVisibilityOff = options["run_massing_visibility_off"]?.Value<bool>() ?? false,
                RunMassingColour = options["run_massing_colour"]?.Value<bool>() ?? false,
                RunFacadeVisibilityOff = options["run_facade_visibility_off"]?.Value<bool>() ?? false,
                RunFacadeColour = options["run_facade_colour"]?.Value<bool>() ?? false,
                RunLicenseSignOut = options["run_license_sign_out"]?.Value<bool>() ?? false
            };
        }

        public string Path { get; private set; } = string.Empty;
        /// <summary>
        /// Replaced on every LoadFromPath, since NormalizeSavedViewName never returns a blank name.
        /// </summary>
        public string SavedViewName { get; private set; } = "sitePlanToMassing";
        public MassingFixture Massing { get; private set; } = new MassingFixture();
        public FacadeFixture Facade { get; private set; } = new FacadeFixture();
        public E2EOptions Options { get; private set; } = new E2EOptions();
    }

    internal sealed class MassingFixture
    {
        public Guid PodiumInputGuid { get; set; }
        public bool IncludePodium { get; set; } = true;
        public bool IncludeTowers { get; set; } = true;
        public List<Guid> TowerInputGuids { get; set; } = new List<Guid>();
        public string PodiumStyleRelativePath { get; set; } = string.Empty;
        public string TowerStyleRelativePath { get; set; } = string.Empty;
    }

    internal sealed class FacadeFixture
    {
        public string CompositeStyleRelativePath { get; set; } = string.Empty;
        public bool ApplyCompositeToAllZones { get; set; } = true;
        public int BuildingIndex { get; set; } = 0;
        public int ZoneIndex { get; set; } = 0;
    }

    /// <summary>
    /// PlanTests reads SkipPreflightUiFlow, ExpectLicenseDenied and RunLicenseOnly to choose the
    /// test list; RunMassingSetInputs also feeds the massing cache key.
    /// </summary>
    internal sealed class E2EOptions
    {
        public bool RunLicenseOnly { get; set; } = false;
        public bool RequireRestoredLicense { get; set; } = false;
        public bool ExpectRevokedRestore { get; set; } = false;
        public bool ExpectLicenseDenied { get; set; } = false;
        public bool RunOfflineGrace { get; set; } = false;
        public bool RunOfflineGraceRecovery { get; set; } = false;
        public bool SkipPreflightUiFlow { get; set; } = false;
        public bool RunMassingSetInputs { get; set; } = false;
        public bool RunMassingVisibilityOff { get; set; } = false;
        public bool RunMassingColour { get; set; } = false;
        public bool RunFacadeVisibilityOff { get; set; } = false;
        public bool RunFacadeColour { get; set; } = false;
        public bool RunLicenseSignOut { get; set; } = false;
    }

    /// <summary>
    /// Run locations and pixel tolerance, each read from an environment variable with a fallback.
    /// </summary>
    internal sealed class E2ETestSettings
    {
        /// <summary>
        /// Fallbacks used when the matching environment variable is unset or blank.
        /// </summary>
        private const string DefaultOutputRoot = @"C:\Users\jdoe\Documents\testOutput";
        private const string DefaultReportPath = @"C:\Users\jdoe\Documents\GarriZoReports\last_run_report.json";

        private const string EnvOutputRoot = "GARRIZO_E2E_OUTPUT_ROOT";
        private const string EnvBaseline = "GARRIZO_E2E_BASELINE";
        private const string EnvReportPath = "GARRIZO_E2E_REPORT_PATH";
        private const string EnvPixelTolerance = "GARRIZO_E2E_PIXEL_TOL";

        /// <summary>
        /// Reads each setting once. A pixel tolerance that is unset, not an integer or negative
        /// becomes 50, e.g. "abc" and "-3" both give 50, while "0" demands exact channel values.
        /// </summary>
        public static E2ETestSettings Load()
        {
            var settings = new E2ETestSettings
            {
                OutputRoot = GetEnvOrDefault(EnvOutputRoot, DefaultOutputRoot),
                BaselineSnapshotId = Environment.GetEnvironmentVariable(EnvBaseline) ?? string.Empty,
                ReportPath = GetEnvOrDefault(EnvReportPath, DefaultReportPath),
                PixelTolerance = ParseIntOrDefault(Environment.GetEnvironmentVariable(EnvPixelTolerance), 50)
            };

            if (settings.PixelTolerance < 0)
            {
                settings.PixelTolerance = 50;
            }

            return settings;
        }

        /// <summary>
        /// An explicit baseline wins; otherwise takes the newest "R{major}_" folder other than
        /// the current run, or empty when there is none.
        /// </summary>
        public string ResolveBaselineSnapshotId(string timestamp)
        {
            if (!string.IsNullOrWhiteSpace(BaselineSnapshotId))
            {
                return BaselineSnapshotId;
            }

            // Uses the running Rhino major version, so baselines from another major version are
            // never picked automatically.
            int rhinoMajor = RhinoApp.Version.Major;
            // The same "R{major}_" form as the snapshot folders built in ActionsBase.
            string folderPrefix = $"R{rhinoMajor}_";
            string currentSnapshotFolder = folderPrefix + timestamp;
            // No output root means no baseline, which turns off all comparisons in RunTests.
            if (!Directory.Exists(OutputRoot)) return string.Empty;

            // Chooses the newest folder by last write time, not by name. If the current run's
            // folder is the newest, the next newest of the same major version is picked, and
            // folders of other major versions are ignored.
            var match = new DirectoryInfo(OutputRoot)
                .GetDirectories(folderPrefix + "*")
                .Where(x => !string.Equals(x.Name, currentSnapshotFolder, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.LastWriteTimeUtc)
                .FirstOrDefault();
            return match?.Name ?? string.Empty;
        }

        /// <summary>
        /// Creates the output root and the report's folder; CreateDirectory leaves existing folders
        /// as they are, so repeated runs do not fail here.
        /// </summary>
        public void EnsureOutputDirectories()
        {
            if (!string.IsNullOrWhiteSpace(OutputRoot))
            {
                Directory.CreateDirectory(OutputRoot);
            }

            string reportDir = Path.GetDirectoryName(ReportPath);
            if (!string.IsNullOrWhiteSpace(reportDir))
            {
                Directory.CreateDirectory(reportDir);
            }
        }

        /// <summary>
        /// Blank or whitespace values count as unset.
        /// </summary>
        private static string GetEnvOrDefault(string key, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(key);
            return !string.IsNullOrWhiteSpace(value) ? value : fallback;
        }

        /// <summary>
        /// int.TryParse fails on null, so an unset variable also yields the fallback.
        /// </summary>
        private static int ParseIntOrDefault(string value, int fallback)
        {
            return int.TryParse(value, out int parsed) ? parsed : fallback;
        }

        public string OutputRoot { get; private set; } = DefaultOutputRoot;
        public string BaselineSnapshotId { get; private set; } = string.Empty;
        public string ReportPath { get; private set; } = DefaultReportPath;
        public int PixelTolerance { get; private set; } = 50;
    }
}

namespace GarriZo.Commands
{
    using GarriZo.Rh;
    using GarriZo.Testing;

    /// <summary>
    /// Runs the end-to-end tests that the fixture named by GARRIZO_E2E_FIXTURE_PATH calls for, on
    /// the fixture's document, and writes the report to the settings' report path. The tests run
    /// on the UI thread after the command returns.
    /// </summary>
    public sealed class E2ETestCommand : Command
    {
        public override string EnglishName => "GarriZoE2ETest";

        /// <summary>
        /// RunTests is async void, so this returns at its first await and Success only means the
        /// run started; the verdict is in the report and the command-line message.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RunTests();
            return Result.Success;
        }

        /// <summary>
        /// Loads settings and fixture, opens and validates the document, and resolves the baseline.
        /// It then runs each planned test and compares its files with the baseline. The report is
        /// always written, including when setup fails.
        /// </summary>
        private static async void RunTests()
        {
            var plugin = GarriZoPlugin.Instance;
            var settings = E2ETestSettings.Load();
            // Names this run's snapshot folder and keeps that folder out of baseline resolution.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var results = new JArray();
            var report = new JObject { ["timestamp"] = timestamp, ["outputRoot"] = settings.OutputRoot };
            // Makes ActionsBase hand out the scripted selection service for the whole run; the
            // finally block clears the flag on success and failure alike.
            plugin.IsInScriptedMode = true;
            try
            {
                // Done first so the report folder exists for the final write even if fixture
                // loading fails.
                settings.EnsureOutputDirectories();
                var fixture = E2EFixture.LoadFromEnvironment();
                string name = E2EFixture.GetFixtureNameFromPath(fixture.Path);
                // The document is the fixture's namesake beside it unless GARRIZO_E2E_TEST_FILE
                // names one; OpenDocPanelTest then finds that document open.
                string docPath = Environment.GetEnvironmentVariable("GARRIZO_E2E_TEST_FILE")
                    ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(fixture.Path)), name + ".3dm");
                // Written back so anything that reads the variable later in this process sees the
                // resolved path, including the derived default.
                Environment.SetEnvironmentVariable("GARRIZO_E2E_TEST_FILE", docPath);
                report["fixture"] = fixture.Path;
                report["document"] = docPath;
                // Validation needs the document open; a failure here skips all tests and, with no
                // results, marks the run failed.
                RhinoDoc.Open(docPath, out bool _);
                fixture.ValidateAgainstActiveDocument();
                // An empty baseline makes baselineDir the output root itself, but the
                // baseline.Length check below then skips every comparison.
                string baseline = settings.ResolveBaselineSnapshotId(timestamp);
                report["baseline"] = baseline;
                string baselineDir = Path.Combine(settings.OutputRoot, baseline);
                // The same folder form that the snapshot helpers write to and that later runs scan
                // for baselines.
                string outDir = ActionsBase.GetSnapshotDirectory(settings.OutputRoot, RhinoApp.Version.Major.ToString(), timestamp);
                foreach (var test in PlanTests(fixture.Options, name, timestamp, settings.OutputRoot, fixture.SavedViewName))
                {
                    // Reopened before every test so each one starts from the saved file rather
                    // than from the previous test's changes.
                    RhinoDoc.Open(docPath, out bool _);
                    var entry = new JObject { ["name"] = test.Name };
                    results.Add(entry);
                    Snapshot snapshot;
                    try
                    {
                        snapshot = await test.RunAsync();
                    }
                    catch (Exception ex)
                    {
                        // The message fails this entry; the panel snapshot taken next still
                        // captures form data for the report.
                        entry["error"] = ex.Message;
                        snapshot = test.PanelActions.TakeSnapshot(test);
                    }
                    // Geometry, screenshot and model state come from the designers of the tab
                    // shown, which exist only once the plug-in is initialized for the document.
                    if (plugin.IsInitialized && plugin.UnifiedMassingPanel?.Tabs?.SelectedIndex == 1)
                        plugin.FacadeActions.TakeSnapshot(test);
                    else if (plugin.IsInitialized)
                        plugin.MassingActions.TakeSnapshot(test);
                    // Collects every file this test wrote under its stem, screenshots and JSON
                    // alike. GetFiles throws if the run folder does not exist, which ends the run
                    // in the outer handler.
                    var files = Directory.GetFiles(outDir, ActionsBase.GetSnapshotFileStem(test.Name) + "_*").Select(Path.GetFileName).ToList();
                    // A file is a mismatch only when a baseline is set, the same-named baseline
                    // file exists and the contents differ; files with no baseline counterpart
                    // never fail the test.
                    var mismatches = files.Where(f => baseline.Length > 0 && File.Exists(Path.Combine(baselineDir, f))
                        && !MatchesBaseline(Path.Combine(outDir, f), Path.Combine(baselineDir, f), settings.PixelTolerance)).ToList();
                    entry["files"] = new JArray(files);
                    entry["baselineMismatches"] = new JArray(mismatches);
                    // Null when no snapshot was taken or it had no form data.
                    entry["formData"] = snapshot?.FormDataModel == null ? null : JToken.FromObject(snapshot.FormDataModel);
                    // The entry passes only with no exception and no baseline mismatch.
                    entry["passed"] = entry["error"] == null && mismatches.Count == 0;
                    if (test.CloseDocumentAfterTest)
                        RhinoDoc.ActiveDoc?.Dispose();
                    // A test that throws leaves the next ones without what they start from.
                    if (entry["error"] != null)
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures outside the tests, such as a missing fixture or failed validation, land
                // here and fail the whole run.
                report["error"] = ex.Message;
            }
            finally
            {
                plugin.IsInScriptedMode = false;
            }
            // The run passes only with no error caught outside the tests, at least one test run,
            // and every entry passed; tests skipped by the break are simply absent.
            bool passed = report["error"] == null && results.Count > 0 && results.All(t => (bool)t["passed"]);
            report["tests"] = results;
            report["passed"] = passed;
            // Overwrites any previous report at the same path.
            File.WriteAllText(settings.ReportPath, report.ToString(Formatting.Indented));
            RhinoApp.WriteLine($"GarriZo E2E {(passed ? "passed" : "failed")}: {settings.ReportPath}");
        }

        /// <summary>
        /// The preflight UI flow (unless skipped), the licence test the fixture expects, the panel
        /// once licensed (unless only the licence is tested), and closing the panel.
        /// </summary>
        private static List<TestBase> PlanTests(E2EOptions options, string fixtureName, string timestamp, string root, string viewName)
        {
            var tests = new List<TestBase>();
            if (!options.SkipPreflightUiFlow)
            {
                tests.Add(new DoNothingTest("DoNothing_" + fixtureName, timestamp, root, viewName));
                tests.Add(new OpenDocPanelTest("OpenDocPanel_" + fixtureName, timestamp, root, viewName));
            }
            tests.Add(options.ExpectLicenseDenied
                ? new EnsureLicenseDeniedTest("EnsureLicenseDenied_" + fixtureName, timestamp, root, viewName)
                : (TestBase)new EnsureLicensedTest("EnsureLicensed_" + fixtureName, timestamp, root, viewName));
            if (!options.ExpectLicenseDenied && !options.RunLicenseOnly)
                tests.Add(new RunGarriZoTest("RunGarriZo_" + fixtureName, timestamp, root, viewName));
            tests.Add(new CloseGarriZoTest("CloseGarriZo_" + fixtureName, timestamp, root, viewName));
            return tests;
        }

        /// <summary>
        /// Screenshots match within the pixel tolerance; JSON snapshots must hold equal values.
        /// </summary>
        private static bool MatchesBaseline(string file, string baselineFile, int tolerance)
        {
            if (!file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                return JToken.DeepEquals(JToken.Parse(File.ReadAllText(file)), JToken.Parse(File.ReadAllText(baselineFile)));
            // The current screenshot is opened here and the baseline inside ComparePngs; both are
            // disposed once compared.
            using (var bitmap = new System.Drawing.Bitmap(file))
                return BitmapComparer.ComparePngs(bitmap, baselineFile, tolerance);
        }
    }
}
