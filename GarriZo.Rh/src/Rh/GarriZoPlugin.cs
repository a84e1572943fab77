#region usings
using GarriZo.UI;
using GarriZo.Rh.Forms;

using Eto.Forms;

using Newtonsoft.Json;

using Rhino;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.Commands;
using GarriZo.Execution;
using GarriZo.Rh.Services;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rhino.UI;
using GarriZo.Rh;
using Newtonsoft.Json.Linq;
using Rhino.DocObjects;
using GarriZo.Rh.FacadeUI;
using GarriZo.Rh.MassingUI;
using GarriZo.DetailedMassing;
using GarriZo.DetailedMassing.StateManagement;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.Facade;
using GarriZo.Facade.StateManagement;
using GarriZo.Persistence;
using GarriZo.Rh.History;
using System.Net.Http;
using AuthClient;

#endregion


namespace GarriZo.Rh
{
    /// <summary>
    /// GetPluginRegistryIds also reads the assembly-level Guid attribute, and the update handoff
    /// script writes into registry keys named by these ids, so changing either GUID changes which
    /// registry entries that script touches.
    /// </summary>
    [Guid("905F7EC5-F635-43C6-B4B4-542F27721E4D")]
    public class GarriZoPlugin : PlugIn
    {
        /// <summary>
        /// The three theme icons are loaded once, in the constructor, from embedded resources. Any
        /// of them can be null when its resource is missing, and GetPanelIconForCurrentTheme covers
        /// that with a fallback chain.
        /// </summary>
        private static Icon _panelIconLight;
        private static Icon _panelIconDark;
        private static Icon _panelIconFallback;
        /// <summary>
        /// Kept in a field so that OnShutdown can unsubscribe the same delegate instance from
        /// UiTheme.ThemeChanged; a freshly written lambda would not match and would stay
        /// subscribed.
        /// </summary>
        private EventHandler _onThemeChanged;
        /// <summary>
        /// Both timing values come from environment variables through ReadPositiveIntEnv, which is
        /// passed 60 and 86400 as defaults (86400 seconds is 24 hours). Because they are static
        /// readonly, they are read once per process, so changing the variable needs a Rhino
        /// restart.
        /// </summary>
        private static readonly int LicenseValidationIntervalSeconds = LicenseAuthService.ReadPositiveIntEnv("GARRIZO_LICENSE_VALIDATION_INTERVAL_SECONDS", 60);
        private static readonly int LicenseOfflineGraceSeconds = LicenseAuthService.ReadPositiveIntEnv("GARRIZO_LICENSE_OFFLINE_GRACE_SECONDS", 86400);

        /// <summary>
        /// Set by the constructor. CheckServer unsubscribes itself through this property, and other
        /// code reaches the plug-in through it.
        /// </summary>
        public static GarriZoPlugin Instance { get; private set; }

        #region events
        /// <summary>
        /// These are plain public delegate fields rather than C# events, so outside code can also
        /// assign or invoke them directly. PluginInitialized fires from RaiseInitialized after a
        /// document finishes initializing. LicenseStateChanged fires after sign-in, invalidation
        /// and server checks.
        /// </summary>
        public EventHandler PluginInitialized;
        public EventHandler LicenseStateChanged;

        #endregion

        #region run
        /// <summary>
        /// Rhino constructs the plug-in once. The constructor only publishes Instance and loads the
        /// icons; all event subscriptions wait until OnLoad.
        /// </summary>
        public GarriZoPlugin()
        {
            Instance = this;
            _panelIconLight = LoadEmbeddedIcon("GarriZo.Assets.icon-light.ico");
            _panelIconDark = LoadEmbeddedIcon("GarriZo.Assets.icon-dark.ico");
            _panelIconFallback = LoadEmbeddedIcon("GarriZo.Assets.icon.ico");
        }

        /// <summary>
        /// This is the in-memory undo/redo store of serialized PluginData JSON with labels.
        /// SaveStateToDocument feeds it, and ResetHistoryFromCurrentState reseeds it whenever a
        /// document finishes initializing.
        /// </summary>
        private readonly HistoryManager _history = new HistoryManager(100);
        /// <summary>
        /// A UI-thread flag that is set while a snapshot is being applied. While it is set,
        /// SaveStateToDocument does not record history, RestoreHistorySnapshotAsync drops a nested
        /// restore, and RestoreTestingSnapshotAsync throws.
        /// </summary>
        private bool _isRestoringHistory;
        /// <summary>
        /// Declared as an int so Interlocked can flip it between 0 and 1. TryBeginHistoryRestore
        /// sets it for the whole life of one undo or redo, from the request until the restore task
        /// or a rejected enqueue releases it, so overlapping undo/redo requests return false.
        /// </summary>
        private int _historyRestoreInFlight;
        private const bool EnableSelectiveHistoryRestore = true;
        /// <summary>
        /// Becomes true only near the end of a successful InitializeForDoc and false again in
        /// TearDownDocument. The unit handlers and the startup refresh check it before touching
        /// designers.
        /// </summary>
        private bool _isDocInitialized;
        /// <summary>
        /// A re-entrancy guard for TearDownDocument. It also stops SaveStateToDocument from
        /// recording history during the best-effort save before sign-out.
        /// </summary>
        private bool _isTearingDown;
        private readonly LicenseAuthService _licenseAuthService = new LicenseAuthService();
        private readonly object _licenseValidationLock = new object();
        /// <summary>
        /// These fields are read and written under _licenseValidationLock, so only one background
        /// validation runs at a time and the throttle timestamp stays consistent.
        /// </summary>
        private bool _isLicenseValidationInFlight;
        /// <summary>
        /// True while a token restored from settings has not yet been confirmed by the server.
        /// HasValidLicenseToken reports false during that time, even if the token has not expired.
        /// </summary>
        private bool _restoredLicensePendingValidation;
        /// <summary>
        /// DateTime.MinValue means no validation has run yet. That lets the first
        /// ScheduleLicenseValidation call pass the interval check.
        /// </summary>
        private DateTime _lastLicenseValidationUtc = DateTime.MinValue;
        /// <summary>
        /// Holds the UTC start of the current server outage, or null when the last contact
        /// succeeded. The offline grace period is measured from this value.
        /// </summary>
        private DateTime? _licenseServerUnavailableSinceUtc;
        /// <summary>
        /// Together with _initializingDocSerial, these fields are claimed under _docLifecycleLock
        /// so that a repeated or re-entrant InitializeForDoc for the document already being set up
        /// returns immediately.
        /// </summary>
        private bool _isInitializingDoc;
        private readonly object _docLifecycleLock = new object();
        private uint _initializingDocSerial;
        private EventHandler _onDocumentUnitMonitorIdle;
        private EventHandler<UnitsChangedWithScalingEventArgs> _onUnitsChangedWithScaling;
        /// <summary>
        /// This is the baseline the Idle monitor compares against to notice a model unit change. It
        /// is reset to Unset and serial 0 when no document is bound.
        /// </summary>
        private UnitSystem _lastObservedModelUnitSystem = UnitSystem.Unset;
        private uint _lastObservedUnitDocSerial = 0;
        private readonly object _postLoadFacadeSolveLock = new object();
        /// <summary>
        /// A single pending slot. A newer request replaces an older one, and
        /// OnDocumentUnitMonitorIdle consumes it once its due time has passed.
        /// </summary>
        private PendingPostLoadFacadeSolve _pendingPostLoadFacadeSolve;
        private readonly object _pendingStartupUiRefreshLock = new object();
        /// <summary>
        /// Another single slot, filled by QueueStartupUiRefresh after initialization and consumed
        /// on Idle once due and still for the same document serial.
        /// </summary>
        private PendingStartupUiRefresh _pendingStartupUiRefresh;
        /// <summary>
        /// The disposable facade link protection that is active during a unit change. The version
        /// counter is bumped on every Begin, so a pending release task for an older protection
        /// knows to stand down.
        /// </summary>
        private IDisposable _unitChangeFacadeLinkProtection;
        private int _unitChangeFacadeLinkProtectionVersion;
        /// <summary>
        /// The plug-in loads when Rhino starts rather than on first command use, so OnLoad's
        /// subscriptions are in place before documents open.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;
        /// <summary>
        /// The order of steps matters. The action runner and queue are created before anything can
        /// run through them. The persisted license is restored before the testing bypass, so the
        /// bypass can overwrite it. The theme is started before the first icon lookup.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            WritePluginLoadBreadcrumb();
            ActionRunner = new ActionRunner();
            DocumentActionQueue = new DocumentActionQueue();
            GarriZo.Execution.GlobalExceptionHelpers.InstallGlobalExceptionHandlers();
            // Restore runs first so that, when the bypass environment variable is set, its
            // synthetic token replaces the restored one and clears the pending-validation flag.
            RestorePersistedLicenseSession();
            TryEnableLicenseBypassForTesting();

            // GetPanelIconForCurrentTheme reads UiTheme.IsDark, so the theme must be started
            // before the panel is registered with an icon.
            UiTheme.EnsureStarted();
            string panelTitle = "GarriZo " + GetPluginVersion();
            // Registering the panel type does not create a document binding. The form instance is
            // reached later through UnifiedForm.Current.
            Panels.RegisterPanel(this, typeof(UnifiedForm), panelTitle, GetPanelIconForCurrentTheme());

            // Applied once more right after registration, and again on every ThemeChanged through
            // the stored delegate.
            ApplyPanelIconForCurrentTheme();
            _onThemeChanged = (s, e) => ApplyPanelIconForCurrentTheme();
            UiTheme.ThemeChanged += _onThemeChanged;

            // Track document lifecycle so the form knows which doc it is bound to.
            RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
            // BeginOpenDocument sets IsDocumentTransitionInProgress. EndOpenDocument and
            // NewDocument clear it after binding the document, and CloseDocument tears down only
            // the bound document.
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            RhinoDoc.NewDocument += OnNewDocument;
            RhinoDoc.CloseDocument += OnCloseDocument;
            // Both handlers are stored in fields so that OnShutdown removes exactly these delegate
            // instances.
            _onUnitsChangedWithScaling = OnUnitsChangedWithScaling;
            RhinoDoc.UnitsChangedWithScaling += _onUnitsChangedWithScaling;
            _onDocumentUnitMonitorIdle = OnDocumentUnitMonitorIdle;
            RhinoApp.Idle += _onDocumentUnitMonitorIdle;

            // Removing before adding keeps CheckServer subscribed only once, even if something
            // else already added it. CheckServer unsubscribes itself on its first run, which makes
            // it a one-shot Idle callback.
            RhinoApp.Idle -= CheckServer;
            RhinoApp.Idle += CheckServer;
            return LoadReturnCode.Success;
        }

        private static void WritePluginLoadBreadcrumb()
        {
        }

        /// <summary>
        /// The order of steps matters. The shutdown flag is raised first so the Idle and unit
        /// handlers stop working. The seat is then released on the server, and only after that is
        /// per-document state torn down and the subscriptions removed.
        /// </summary>
        protected override void OnShutdown()
        {
            // Once this is set, OnDocumentUnitMonitorIdle and OnUnitsChangedWithScaling return
            // immediately for the rest of the process.
            IsRhinoShuttingDown = true;
            TryScheduleYakUpdateHandoff();
            try
            {
                ClientSessionToken token = LicenseToken;
                // No seat is suspended under the testing bypass or when signed out.
                if (!_isLicenseBypassEnabledForTesting && token != null)
                {
                    // Shutdown blocks here until the call finishes; the token is cancelled after
                    // three seconds. Any exception, including a cancellation, lands in the empty
                    // catch, so shutdown always continues.
                    using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                    {
                        _licenseAuthService.SuspendSeatAsync(token, cts.Token).GetAwaiter().GetResult();
                    }
                }
            }
            catch
            {
                // Best-effort shutdown release.
            }

            // Uses the default preserve mode None, so no save or detach happens as part of this
            // tear-down.
            TearDownDocument("Rhino shutdown");

            // Remove document lifecycle subscriptions.
            RhinoDoc.BeginOpenDocument -= OnBeginOpenDocument;
            RhinoDoc.EndOpenDocument -= OnEndOpenDocument;
            RhinoDoc.NewDocument -= OnNewDocument;
            RhinoDoc.CloseDocument -= OnCloseDocument;
            if (_onUnitsChangedWithScaling != null)
                RhinoDoc.UnitsChangedWithScaling -= _onUnitsChangedWithScaling;
            if (_onDocumentUnitMonitorIdle != null)
                RhinoApp.Idle -= _onDocumentUnitMonitorIdle;
            if (_onThemeChanged != null)
            {
                UiTheme.ThemeChanged -= _onThemeChanged;
                _onThemeChanged = null;
            }

            base.OnShutdown();
        }

        /// <summary>
        /// Returns the plug-in data directory, creating it if needed.
        /// </summary>
        public string GetDataDirectory()
        {
            // Builds the path <roaming AppData>\McNeel\Rhinoceros\7.0\Plug-ins\<Id>\Data, where Id
            // is this plug-in's Id. The version segment is the literal text 7.0.
            string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string dataDir = System.IO.Path.Combine(appData, "McNeel", "Rhinoceros", "7.0", "Plug-ins", Id.ToString(), "Data");

            // Directory.CreateDirectory also creates any missing parent folders along the path, so
            // one call builds the whole chain.
            if (!Directory.Exists(dataDir))
                Directory.CreateDirectory(dataDir);

            return dataDir;
        }

        /// <summary>
        /// Returns null when the assembly has no resource by that name, so a missing icon never
        /// throws here. The stream is disposed as soon as the Icon has been constructed.
        /// </summary>
        private static Icon LoadEmbeddedIcon(string resourceName)
        {
            using (var s = typeof(GarriZoPlugin).Assembly.GetManifestResourceStream(resourceName))
                return s != null ? new Icon(s) : null;
        }

        /// <summary>
        /// In a dark theme the dark icon is preferred, then the generic one, then the light one; a
        /// light theme mirrors that order. The result is null only when all three resources are
        /// missing.
        /// </summary>
        private static Icon GetPanelIconForCurrentTheme()
        {
            if (UiTheme.IsDark)
                return _panelIconDark ?? _panelIconFallback ?? _panelIconLight;

            return _panelIconLight ?? _panelIconFallback ?? _panelIconDark;
        }

        /// <summary>
        /// A null icon leaves the current panel icon in place, and any exception from Rhino is
        /// swallowed so a theme switch cannot fail.
        /// </summary>
        private static void ApplyPanelIconForCurrentTheme()
        {
            try
            {
                var icon = GetPanelIconForCurrentTheme();
                if (icon == null) return;

                Panels.ChangePanelIcon(typeof(UnifiedForm), icon);
            }
            catch
            {
                // Best effort only.
            }
        }
        #endregion

        #region properties

        /// <summary>
        /// The folder that contains the running plug-in assembly.
        /// </summary>
        public string Path => System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// These accessors read UnifiedForm.Current on every access, so they return null whenever
        /// no panel form exists or its tabs are not built. Nothing is cached here.
        /// </summary>
        public UnifiedForm UnifiedMassingPanel =>
            UnifiedForm.Current;
        public Facade.FacadeForm FacadeForm =>
            UnifiedForm.Current?.FacadeForm;
        public DetailedMassing.MassingForm MassingPanel =>
            UnifiedForm.Current?.MassingForm;
        /// <summary>
        /// The designers and LayerUtils are assigned by InitializeForDoc or a full history restore,
        /// and set back to null by TearDownDocument.
        /// </summary>
        public DetailedMassing.MassingDesigner MassingDesigner { get; set; }
        public Facade.FacadeDesigner FacadeDesigner { get; set; }
        public LayerUtils LayerUtils { get; set; }
        /// <summary>
        /// Each access builds a new PanelActions wrapper around the current form, so callers should
        /// not rely on keeping one instance.
        /// </summary>
        public GarriZo.Testing.PanelActions PanelActions => new GarriZo.Testing.PanelActions(UnifiedMassingPanel);
        public GarriZo.Testing.MassingActions MassingActions { get; set; }
        public GarriZo.Testing.FacadeActions FacadeActions { get; set; }
        public bool CommandActivated { get; set; }
        public bool IsInitialized { get; private set; }
        public bool IsInScriptedMode { get; set; }
        public bool IsInitializingDocument => _isInitializingDoc;
        /// <summary>
        /// The runtime serial of the bound document, or 0 when none is bound. Document handlers
        /// compare against it to ignore events for other documents.
        /// </summary>
        public uint DocumentSerialNumber { get; set; }
        public RhinoDoc CurrentDocument { get; private set; }
        public IActionRunner ActionRunner { get; private set; }
        public IDocumentActionQueue DocumentActionQueue { get; private set; }
        public string LicensedEmail { get; private set; }
        public string LicensedOrganization { get; private set; }
        public ClientSessionToken LicenseToken { get; private set; }
        public DateTime? LicenseServerUnavailableSinceUtc => _licenseServerUnavailableSinceUtc;
        public bool IsLicenseServerUnavailable => _licenseServerUnavailableSinceUtc.HasValue;
        public bool IsRestoringPersistedLicenseSession => _restoredLicensePendingValidation;
        /// <summary>
        /// Worked cases: a token that is restored but not yet confirmed gives false, even if
        /// unexpired. A token that expired while the server has been unreachable for 2 hours gives
        /// true under the default 86400-second grace. The same token with a 25-hour outage gives
        /// false.
        /// </summary>
        public bool HasValidLicenseToken =>
            LicenseToken != null && !_restoredLicensePendingValidation && (!LicenseToken.IsExpired || IsWithinOfflineGracePeriod());
        public bool IsUsingOfflineGracePeriod => IsWithinOfflineGracePeriod();
        public bool IsDocumentTransitionInProgress { get; private set; }
        public bool IsRhinoShuttingDown { get; private set; }

        /// <summary>
        /// Prefers the document the plug-in is bound to and falls back to Rhino's active document.
        /// </summary>
        private RhinoDoc ActiveOrCurrentDocument => CurrentDocument ?? RhinoDoc.ActiveDoc;

        internal bool IsTestLicenseBypassEnabledForTesting => _isLicenseBypassEnabledForTesting;
        #endregion

        #region events handler
        /// <summary>
        /// The flag stays set until the EndOpenDocument or NewDocument handler clears it. While it
        /// is set, the Idle unit monitor and the scaling handler do nothing.
        /// </summary>
        private void OnBeginOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            IsDocumentTransitionInProgress = true;
        }

        /// <summary>
        /// The open event arguments are read through DocumentEventArgs to get the document, falling
        /// back to ActiveDoc. When neither exists yet, activation is retried on the next Idle, and
        /// the transition flag stays set until that retry runs.
        /// </summary>
        private void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            RhinoDoc doc = ((DocumentEventArgs)e)?.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                // The delegate variable is declared as null first so that the lambda can refer to
                // itself and unsubscribe on its first call, which makes the retry run once.
                EventHandler retry = null;
                retry = (s, args) =>
                {
                    RhinoApp.Idle -= retry;
                    try
                    {
                        HandleDocumentActivation(RhinoDoc.ActiveDoc, "EndOpenDocument (Idle retry)");
                    }
                    finally
                    {
                        // Cleared in finally so that an exception during activation cannot leave
                        // the monitors disabled.
                        IsDocumentTransitionInProgress = false;
                    }
                };
                RhinoApp.Idle += retry;
                return;
            }

            try
            {
                HandleDocumentActivation(doc, "EndOpenDocument");
            }
            finally
            {
                // Cleared in finally, so a failing activation still re-enables the Idle unit
                // monitor.
                IsDocumentTransitionInProgress = false;
            }
        }

        private void OnNewDocument(object sender, DocumentEventArgs e)
        {
            try
            {
                // A new document is bound exactly like an opened one. Initialization itself waits
                // for the CheckServer pass that HandleDocumentActivation re-arms.
                HandleDocumentActivation(e.Document, "NewDocument");
            }
            finally
            {
                IsDocumentTransitionInProgress = false;
            }
        }

        private void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            // Only the bound, initialized document triggers a tear-down. Closing any other
            // document leaves the plug-in's state alone.
            if (_isDocInitialized && DocumentSerialNumber == e.Document.RuntimeSerialNumber)
                TearDownDocument("CloseDocument");
        }

        private void RaiseInitialized()
        {
            // Set before the event is raised, so handlers already see IsInitialized as true.
            IsInitialized = true;
            PluginInitialized?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseLicenseStateChanged()
        {
            LicenseStateChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region public methods
        /// <summary>
        /// The method exits early for a null document, an invalid license, unreadable plugin data,
        /// a duplicate request, or a panel host that is not ready; in the last case it retries on
        /// Idle. Otherwise it builds the layer helper, designers, forms and test wrappers in that
        /// order, then marks the document initialized and seeds the undo history.
        /// </summary>
        public void InitializeForDoc(RhinoDoc doc, string reason)
        {
            if (doc == null)
                return;

            // HandleLicenseInvalid clears any remaining license state and schedules the
            // license-change notification, so the panel can show the sign-in view.
            if (!HasValidLicenseToken)
            {
                HandleLicenseInvalid("Initialize blocked: " + reason);
                return;
            }

            // A document without readable plugin data is not bound at all.
            // EnsureReadablePluginData is the way to give it default data first.
            if (!TryReadPluginData(doc, out var saveData))
                return;

            uint incomingSerial = doc.RuntimeSerialNumber;
            bool shouldTearDown = false;
            // The document is checked and claimed under the lock. A call for the document already
            // being initialized, or for the one already bound and initialized, returns
            // immediately. Any other bound document is marked for tear-down. The claim is keyed by
            // serial, so a nested call for a different document takes over the slot.
            lock (_docLifecycleLock)
            {
                if (_isInitializingDoc && _initializingDocSerial == incomingSerial)
                    return;
                if (_isDocInitialized && DocumentSerialNumber == incomingSerial)
                    return;

                shouldTearDown = _isDocInitialized && DocumentSerialNumber != incomingSerial;
                _isInitializingDoc = true;
                _initializingDocSerial = incomingSerial;
            }
            try
            {
                if (shouldTearDown)
                    TearDownDocument("Switch doc: " + reason);

                // The binding is recorded before the host check. The unit baseline is reset to
                // this document so the Idle monitor does not treat its units as a change.
                DocumentSerialNumber = incomingSerial;
                CurrentDocument = doc;
                _lastObservedUnitDocSerial = incomingSerial;
                _lastObservedModelUnitSystem = doc.ModelUnitSystem;

                // Ensure panel host exists (TearDownDocument / tearing down nulls MassingPanel and FacadeForm).
                var host = UnifiedForm.Current;
                // When the form or either tab is not built yet, initialization is retried on the
                // next Idle. The finally block below releases the claim first, so the retry is not
                // rejected as a duplicate.
                if (host == null || host.IsDisposed || host.MassingForm == null || host.FacadeForm == null)
                {
                    EventHandler retry = null;
                    retry = (s, e) =>
                    {
                        RhinoApp.Idle -= retry;
                        // Use ActiveDoc in case user switched docs during wait
                        InitializeForDoc(ActiveOrCurrentDocument, "Deferred: panel host not ready");
                    };
                    RhinoApp.Idle += retry;
                    return;
                }

                // An existing LayerUtils is reused and rebound to the new document; one is created
                // only when tear-down has cleared it.
                LayerUtils ??= new LayerUtils();
                LayerUtils.InitializeForDoc(doc);

                try
                { 
                    // If creating or initializing either designer fails, the error is logged and
                    // the method returns with _isDocInitialized still false, so a later call for
                    // the same document is not treated as already done.
                    MassingDesigner = DetailedMassing.MassingDesigner.MassingDesignerFromSaveData(saveData.MassingPluginData, LayerUtils);
                    FacadeDesigner = Facade.FacadeDesigner.FacadeDesignerFromSaveData(saveData.FacadePluginData);

                    MassingDesigner.InitializeForDoc(doc);
                    FacadeDesigner.InitializeForDoc(doc);
                    QueuePostLoadFacadeSolve(doc);
                }
                catch (Exception ex)
                {
                    ReleaseConsole.WriteLine("GarriZo document initialization failed while creating designers: " + ex.Message);
                    return;
                }

                try
                {
                    // Rebuild tabs (forms were cleared in TearDownDocument via MassingPanel?.TearDown(), etc.)
                    MassingPanel?.InitializeMassingForm();
                    FacadeForm?.InitializeFacadeForm();
                }
                catch (Exception ex)
                {
                    ReleaseConsole.WriteLine("GarriZo document initialization failed while building forms: " + ex.Message);
                    return;
                }

                // These test wrappers capture the current form and designer instances, so they are
                // recreated on every initialization and torn down first in TearDownDocument.
                MassingActions = new Testing.MassingActions(this.MassingPanel, this.MassingDesigner);
                FacadeActions = new Testing.FacadeActions(this.FacadeForm, this.FacadeDesigner);

                // Each successful initialization adds this handler once. TearDownDocument removes
                // it, and the _isDocInitialized checks above keep a second add from happening for
                // the same binding.
                RhinoDoc.LayerTableEvent += OnLayerTableEvent;

                // Listeners run before _isDocInitialized becomes true on the next line, so code
                // that checks that field from inside the event still sees false.
                RaiseInitialized();

                _isDocInitialized = true;
                // Schedules ProcessPendingStartupUiRefresh to run on Idle about 600 ms from now,
                // for this document's serial only.
                QueueStartupUiRefresh(doc);

                // The last selected tab is read from plug-in settings with 0 as the default, and
                // the preview is switched to match it.
                int lastTabIndex = Settings.GetInteger("LastTabIndex", 0);
                UnifiedMassingPanel.Tabs.SelectedIndex = lastTabIndex;
                PanelActions.TogglePreview(lastTabIndex);

                // Capture an initial snapshot so the very first edit can be undone
                ResetHistoryFromCurrentState("Initial State");
            }
            finally
            {
                // The claim is cleared only if it still holds this serial. A nested initialization
                // for another document may have replaced it, and that call clears its own claim.
                lock (_docLifecycleLock)
                {
                    if (_initializingDocSerial == incomingSerial)
                    {
                        _isInitializingDoc = false;
                        _initializingDocSerial = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Detaches document events and clears all per-document state,
        /// optionally saving (and detaching) before the state is dropped.
        /// </summary>
        private void TearDownDocument(string reason, LicenseInvalidationPreserveMode preserveMode = LicenseInvalidationPreserveMode.None)
        {
            // A nested call during a tear-down returns at once, for example one triggered from a
            // form or designer while it is being dismantled.
            if (_isTearingDown)
                return;

            // When nothing is bound and no designer or layer helper exists, the method returns
            // without touching any flags or subscriptions.
            bool hasLiveState =
                _isDocInitialized ||
                this.LayerUtils != null ||
                MassingDesigner != null ||
                FacadeDesigner != null;

            if (!hasLiveState)
                return;

            _isTearingDown = true;
            try
            {
            // The previous serial is captured before the binding fields are reset, because
            // ClearFacadeStateForDoc below needs it.
            RhinoDoc previousDoc = CurrentDocument;
            uint previousSerial = DocumentSerialNumber;

            if (previousDoc != null)
            {
                // SaveAndDetach first unlinks the managed facade preview objects and then writes
                // the current state into the document. SaveOnly writes without detaching. None
                // drops state unsaved. SaveStateToDocument does not add a history entry here
                // because _isTearingDown is set.
                if (preserveMode == LicenseInvalidationPreserveMode.SaveAndDetach && FacadeDesigner != null)
                {
                    try
                    {
                        FacadeDesigner.UnlinkAllLinkedManagedPreviewObjects(200, null, true);
                        SaveStateToDocument();
                    }
                    catch
                    {
                        // Best effort save/detach before license sign-out.
                    }
                }
                else if (preserveMode == LicenseInvalidationPreserveMode.SaveOnly)
                {
                    try
                    {
                        SaveStateToDocument();
                    }
                    catch
                    {
                        // Best effort save-only before license sign-out.
                    }
                }
            }

            // Unsubscribed before the designers and layer helper are dismantled, so layer table
            // changes made during tear-down are not routed back into half-cleared objects.
            RhinoDoc.LayerTableEvent -= OnLayerTableEvent;

            // Objects are torn down from the outside in: test wrappers, then form contents, then
            // designers, then the layer helper.
            FacadeActions?.TearDown();
            MassingActions?.TearDown();
            FacadeActions = null;
            MassingActions = null;

            FacadeForm?.TearDown();
            MassingPanel?.TearDown();

            MassingDesigner?.TearDown();
            MassingDesigner = null;

            FacadeDesigner?.TearDown();
            FacadeDesigner = null;

            LayerUtils?.TearDown();
            LayerUtils = null;
            LayerUtils.ClearFacadeStateForDoc(previousSerial);
            // The binding fields return to their unbound values: serial 0, no document, and Unset
            // units.
            _isDocInitialized = false;
            DocumentSerialNumber = 0;
            CurrentDocument = null;
            IsInitialized = false;
            _lastObservedUnitDocSerial = 0;
            _lastObservedModelUnitSystem = UnitSystem.Unset;
            // The protection is taken out atomically before it is disposed, so a pending
            // ReleaseUnitChangeFacadeLinkProtectionWhenFacadeIdle task finds null and disposes
            // nothing a second time.
            Interlocked.Exchange(ref _unitChangeFacadeLinkProtection, null)?.Dispose();

            // The pending Idle work is dropped so that ProcessPendingPostLoadFacadeSolve and
            // ProcessPendingStartupUiRefresh cannot act on state that has been torn down.
            lock (_postLoadFacadeSolveLock)
            {
                _pendingPostLoadFacadeSolve = null;
            }

            lock (_pendingStartupUiRefreshLock)
            {
                _pendingStartupUiRefresh = null;
            }
            }
            finally
            {
                // Reset in finally so that an exception during tear-down does not block every
                // later tear-down.
                _isTearingDown = false;
            }

            // Do NOT call UnifiedForm.Current.Close() here — during a doc switch
            // Eto.Forms.Form.Close() on Mac runs a nested event loop and crashes.
            // The form stays open; we just clear its state above and re-initialize lazily.
        }

        /// <summary>
        /// This only records which document is current and re-arms the one-shot CheckServer. The
        /// designers are built later, when CheckServer confirms the license and calls
        /// InitializeForDoc.
        /// </summary>
        private void HandleDocumentActivation(RhinoDoc doc, string reason)
        {
            if (doc == null)
                return;

            CurrentDocument = doc;
            DocumentSerialNumber = doc.RuntimeSerialNumber;

            // License/server checks are plugin-level and shared across all docs.
            RhinoApp.Idle -= CheckServer;
            RhinoApp.Idle += CheckServer;
        }
        public bool HasReadablePluginData(RhinoDoc doc)
        {
            return TryReadPluginData(doc, out _);
        }

        /// <summary>
        /// Returns true when the document already holds readable data. Otherwise it writes a
        /// default PluginData with empty massing and facade parts and reads it back, so the result
        /// reflects what can actually be parsed. Any failure returns false.
        /// </summary>
        public bool EnsureReadablePluginData(RhinoDoc doc)
        {
            if (doc == null)
                return false;

            if (TryReadPluginData(doc, out _))
                return true;

            try
            {
                string defaultJson = Newtonsoft.Json.JsonConvert.SerializeObject(
                    new PluginData(
                        new MassingPluginData(),
                        new FacadePluginData(),
                        true,
                        0,
                        0),
                    Newtonsoft.Json.Formatting.Indented);

                // All plugin state lives in the document string table under section "GarriZo" and
                // key "PluginData", the same pair that TryReadPluginData reads.
                doc.Strings.SetString(DocSection, PluginDataKey, defaultJson);
                return TryReadPluginData(doc, out _);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A document qualifies only when it holds readable plugin data and either scripted mode is
        /// on or the panel is visible. Scripted mode lets tests initialize without the panel
        /// showing.
        /// </summary>
        public bool CanInitializeForDoc(RhinoDoc doc)
        {
            if (doc == null)
                return false;

            // Check if the document contains valid plugin data 
            if (!HasReadablePluginData(doc))
                return false;

            if (IsInScriptedMode)
                return true;

            // Check if the plugin/panel is currently active/visible
            return Panels.IsPanelVisible(typeof(UnifiedForm));
        }
        /// <summary>
        /// The snapshot is serialized once. The diff is built on a worker thread against the
        /// document's stored data, or against the live designers when the stored data is
        /// unreadable, and then applied on the UI thread. Unlike undo/redo, this path does not take
        /// the _historyRestoreInFlight slot, and it throws instead of silently skipping when a
        /// restore is already running.
        /// </summary>
        public async Task RestoreTestingSnapshotAsync(PluginData saveData, string reason, CancellationToken token = default)
        {
            if (saveData == null)
                throw new ArgumentNullException(nameof(saveData));

            RhinoDoc doc = ActiveOrCurrentDocument;
            if (doc == null)
                throw new InvalidOperationException("No active Rhino document available for testing snapshot restore.");

            string snapshotJson = JsonConvert.SerializeObject(saveData, Formatting.Indented);

            PluginData currentData = null;
            if (!TryReadPluginData(doc, out currentData) || currentData == null)
                currentData = PluginDataFactory.CreatePluginData(MassingDesigner, FacadeDesigner);

            // Task.Run with the token throws at once if the token is already cancelled before the
            // diff starts.
            PluginDataDiff diff = await Task.Run(() => PluginDataDiff.Build(currentData, saveData), token).ConfigureAwait(false);

            await FormUiHelpers.InvokeOnUiThreadAsync(async () =>
            {
                if (_isRestoringHistory)
                    throw new InvalidOperationException("A history restore is already in progress.");

                _isRestoringHistory = true;
                try
                {
                    // ConfigureAwait(true) keeps the continuation on the UI thread, so the flag is
                    // reset on the same thread that set it.
                    await ApplyHistorySnapshotOnUiAsync(doc, snapshotJson, saveData, diff, string.IsNullOrWhiteSpace(reason) ? "Testing snapshot restore" : reason, token).ConfigureAwait(true);
                }
                finally
                {
                    _isRestoringHistory = false;
                }
            }, "FormUiHelpers.InvokeOnUiThreadAsync<Task>").ConfigureAwait(false);
        }

        /// <summary>
        /// Returns false when there is no document or its stored data cannot be read. Otherwise it
        /// restores that stored data through RestoreTestingSnapshotAsync and returns true once the
        /// restore has completed.
        /// </summary>
        public async Task<bool> RestoreSavedDocumentSnapshotAsync(string reason, CancellationToken token = default)
        {
            RhinoDoc doc = ActiveOrCurrentDocument;
            if (doc == null)
                return false;

            if (!TryReadPluginData(doc, out var saveData) || saveData == null)
                return false;

            await RestoreTestingSnapshotAsync(saveData, string.IsNullOrWhiteSpace(reason) ? "Restore saved document snapshot" : reason, token).ConfigureAwait(false);
            return true;
        }
        /// <summary>
        /// Returns false for a null document, a missing or whitespace string, malformed JSON, or
        /// JSON that deserializes to null. saveData is null in every false case.
        /// </summary>
        private bool TryReadPluginData(RhinoDoc doc, out PluginData saveData)
        {
            saveData = null;
            if (doc == null) return false;

            string json = doc.Strings.GetValue(DocSection, PluginDataKey);
            if (string.IsNullOrWhiteSpace(json))
                return false;

            try
            {
                saveData = JsonConvert.DeserializeObject<PluginData>(json);
                return saveData != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks every facade building and zone, skipping null entries, and counts inputs and
        /// operations; solved outputs are counted only when asked. For example, 2 buildings with 3
        /// zones, one of which has 4 input breps, produce "buildings=2 zones=3 zonesWithInputs=1
        /// ... totalInputBreps=4 ...". Only the three zone counts are kept as fields for callers to
        /// compare.
        /// </summary>
        private FacadeLoadSnapshot BuildFacadeLoadSnapshot(bool includeSolvedOutputs = false)
        {
            var designer = FacadeDesigner;
            if (designer?.BuildingFacadeViews == null)
                return new FacadeLoadSnapshot { Text = "no-designer" };

            int buildingCount = 0;
            int zoneCount = 0;
            int zonesWithInputs = 0;
            int zonesWithInputGuids = 0;
            int totalInputBreps = 0;
            int totalOps = 0;
            int pendingOps = 0;
            int totalCurrentBreps = 0;
            int totalBlockTransforms = 0;

            for (int i = 0; i < designer.BuildingFacadeViews.Count; i++)
            {
                var building = designer.BuildingFacadeViews[i]?.Model;
                if (building?.FacadeZones == null) continue;
                buildingCount++;

                for (int j = 0; j < building.FacadeZones.Count; j++)
                {
                    var zone = building.FacadeZones[j];
                    if (zone == null) continue;
                    zoneCount++;

                    // A zone counts as having inputs when it has at least one input brep. Its brep
                    // count is also added to the running total.
                    int bc = zone.InputBreps?.Count ?? 0;
                    if (bc > 0) zonesWithInputs++;
                    totalInputBreps += bc;

                    if ((zone.InputBrepGuids?.Count ?? 0) > 0) zonesWithInputGuids++;

                    var ops = zone.GetAllOperations();
                    totalOps += ops.Count;
                    for (int k = 0; k < ops.Count; k++)
                    {
                        // Comparing with true treats a null operation as not pending.
                        if (ops[k]?.isPendingRebuild == true) pendingOps++;
                    }

                    if (includeSolvedOutputs)
                    {
                        totalCurrentBreps += zone.CurrentBreps?.Count ?? 0;
                        totalBlockTransforms += zone.BlockTransforms?.Count ?? 0;
                    }
                }
            }

            string text = includeSolvedOutputs
                ? $"buildings={buildingCount} zones={zoneCount} zonesWithInputs={zonesWithInputs} " +
                  $"zonesWithInputGuids={zonesWithInputGuids} totalInputBreps={totalInputBreps} " +
                  $"ops={totalOps} pendingOps={pendingOps} currentBreps={totalCurrentBreps} " +
                  $"blockTransforms={totalBlockTransforms}"
                : $"buildings={buildingCount} zones={zoneCount} zonesWithInputs={zonesWithInputs} " +
                  $"zonesWithInputGuids={zonesWithInputGuids} totalInputBreps={totalInputBreps} " +
                  $"ops={totalOps} pendingOps={pendingOps}";

            return new FacadeLoadSnapshot
            {
                ZoneCount = zoneCount,
                ZoneWithInputs = zonesWithInputs,
                ZoneWithInputGuids = zonesWithInputGuids,
                Text = text
            };
        }

        private string BuildFacadeLoadSummary(bool includeSolvedOutputs = false)
        {
            return BuildFacadeLoadSnapshot(includeSolvedOutputs).Text;
        }

        /// <summary>
        /// Serialization and the document write run synchronously on the Eto UI thread through
        /// Invoke. Failures are logged and never thrown, so callers cannot tell whether the save
        /// succeeded.
        /// </summary>
        public void SaveStateToDocument()
        {
            var doc = CurrentDocument;
            if (doc == null)
                return;

            // The label is read on the calling thread, before the Invoke, so it names the action
            // that was running when the save was requested.
            string historyLabel = GetHistoryLabelForCurrentAction();

            Eto.Forms.Application.Instance.Invoke(() =>
            {
                try
                {
                    // 1. Save to Rhino Document
                    var saveData = PluginDataFactory.CreatePluginData(MassingDesigner, FacadeDesigner);
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(saveData, Newtonsoft.Json.Formatting.Indented);
                    doc.Strings.SetString(DocSection, PluginDataKey, json);

                    // 2. Record to History (RAM) unless this save is happening as part of a restore.
                    if (!_isRestoringHistory && !_isInitializingDoc && !_isTearingDown)
                        _history.Record(json, historyLabel);
                }
                catch (Exception ex)
                {
                    ReleaseConsole.WriteLine("⚠ Failed to save GarriZo plugin data: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// The key constants below are the document string-table section and key, and the Rhino
        /// plug-in settings keys for the persisted license session.
        /// </summary>
        private const string DocSection = "GarriZo";
        private const string PluginDataKey = "PluginData";
        private const string LicenseEmailSettingKey = "LicenseEmail";
        private const string LicenseOrganizationSettingKey = "LicenseOrganization";
        private const string LicenseTokenSettingKey = "LicenseToken";
        private const string LicenseExpirySettingKey = "LicenseExpiryUtc";
        private const string TestingLicenseBypassEnvVar = "GARRIZO_TEST_LICENSE_BYPASS";
        /// <summary>
        /// Set only by TryEnableLicenseBypassForTesting. When set, validation scheduling, seat
        /// suspension at shutdown and server sign-out are all skipped.
        /// </summary>
        private bool _isLicenseBypassEnabledForTesting;
        /// <summary>
        /// The package name and plug-in file name that TryScheduleYakUpdateHandoff expects to find
        /// in its install path.
        /// </summary>
        private const string YakPackageName = "GarriZo";
        private const string YakPluginFileName = "GarriZo.Rh.rhp";

        // --- Undo / Redo ---

        public bool UndoHistory()
        {
            if (!HasValidLicenseToken)
                return false;

            if (!TryBeginHistoryRestore())
                return false;

            // json is the target state, and currentSnapshotHint is used as the "current" side of
            // the diff, which spares a fresh serialization of the designers.
            if (!_history.TryUndo(out string json, out string undoneLabel, out string currentSnapshotHint))
            {
                EndHistoryRestore();
                return false;
            }

            RunHistoryRestoreDocumentAction(json, "Undo: " + undoneLabel, currentSnapshotHint);
            return true;
        }

        /// <summary>
        /// The mirror of UndoHistory: same license check, same slot claim and the same release when
        /// there is nothing to redo.
        /// </summary>
        public bool RedoHistory()
        {
            if (!HasValidLicenseToken)
                return false;

            if (!TryBeginHistoryRestore())
                return false;

            if (!_history.TryRedo(out string json, out string redoneLabel, out string currentSnapshotHint))
            {
                EndHistoryRestore();
                return false;
            }

            RunHistoryRestoreDocumentAction(json, "Redo: " + redoneLabel, currentSnapshotHint);
            return true;
        }

        /// <summary>
        /// Replaces the whole history with one base entry built from the live designers. If
        /// serialization throws, the history is left exactly as it was.
        /// </summary>
        private void ResetHistoryFromCurrentState(string label)
        {
            try
            {
                var saveData = PluginDataFactory.CreatePluginData(MassingDesigner, FacadeDesigner);
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(saveData, Newtonsoft.Json.Formatting.Indented);
                _history.Reset(json, label);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Falls back to "Change" when no named action is running, so every history entry has a
        /// label.
        /// </summary>
        private string GetHistoryLabelForCurrentAction()
        {
            string actionName = GarriZo.Execution.ActionRunner.CurrentActionName;
            return string.IsNullOrWhiteSpace(actionName) ? "Change" : actionName;
        }

        /// <summary>
        /// Atomically changes 0 to 1. The result is false when another undo or redo already holds
        /// the slot.
        /// </summary>
        private bool TryBeginHistoryRestore()
        {
            return Interlocked.CompareExchange(ref _historyRestoreInFlight, 1, 0) == 0;
        }

        private void EndHistoryRestore()
        {
            Interlocked.Exchange(ref _historyRestoreInFlight, 0);
        }

        /// <summary>
        /// Fire-and-forget. The restore runs through the ActionRunner with a preset that shows no
        /// user-facing error, and the returned task is not awaited.
        /// </summary>
        private void RunHistoryRestoreDocumentAction(string snapshotJson, string reason, string currentSnapshotHint)
        {
            ForgetHelper.Forget(ActionRunner.RunAsync(
                "History.RestoreSnapshot",
                token => EnqueueHistoryRestoreDocumentActionAsync(snapshotJson, reason, currentSnapshotHint, token),
                ActionRunOptionPresets.EtoUiBackgroundNoUserError()), "History.RestoreSnapshot");
        }

        /// <summary>
        /// Without a queue the restore runs directly. With one, it is queued per document under a
        /// key such as "History.Restore:42" for serial 42, and a second restore for the same
        /// document is rejected while one is queued or running.
        /// </summary>
        private async Task EnqueueHistoryRestoreDocumentActionAsync(string snapshotJson, string reason, string currentSnapshotHint, CancellationToken token)
        {
            IDocumentActionQueue queue = DocumentActionQueue;
            if (queue == null)
            {
                await RestoreHistorySnapshotAsync(snapshotJson, reason, currentSnapshotHint, token).ConfigureAwait(false);
                return;
            }

            var result = await queue.EnqueueAsync(
                "History.RestoreSnapshot",
                new DocumentActionOptions
                {
                    Key = "History.Restore:" + DocumentSerialNumber.ToString(),
                    DisplayName = GetHistoryRestoreDisplayName(reason),
                    TargetLabel = CurrentDocument?.Name ?? string.Empty,
                    GroupLabel = "History",
                    Kind = DocumentActionKind.MutationWithCompute,
                    DuplicatePolicy = DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                    ShowInBackgroundDialog = true
                },
                queueToken => RestoreHistorySnapshotAsync(snapshotJson, reason, currentSnapshotHint, queueToken)).ConfigureAwait(false);

            // In these outcomes this method releases the slot itself. Otherwise
            // RestoreHistorySnapshotAsync releases it in its finally block.
            if (result.Rejected || result.Coalesced || result.Cancelled)
                EndHistoryRestore();
        }

        /// <summary>
        /// Deserializing and diffing happen on worker threads and applying happens on the UI
        /// thread. Any failure is reported, logged and answered by moving the history cursor back,
        /// and the restore slot is released on every path, including the early returns.
        /// </summary>
        private async Task RestoreHistorySnapshotAsync(string snapshotJson, string reason, string currentSnapshotHint, CancellationToken token)
        {
            // Computed before the try block so that the catch block still knows which way to move
            // the history cursor back.
            var rollbackDirection = GetRollbackDirection(reason);
            try
            {
                if (string.IsNullOrWhiteSpace(snapshotJson))
                    return;

                // Deserializing on the thread pool keeps large snapshots off the UI thread. A null
                // result ends the restore, and the finally block still releases the slot.
                var saveData = await Task.Run(() => JsonConvert.DeserializeObject<PluginData>(snapshotJson), token).ConfigureAwait(false);
                if (saveData == null)
                    return;

                // Build a structural diff off-UI first. For heavy undo/redo steps, this tells
                // us whether we can avoid a full plugin-data rehydration and do a selective restore.
                PluginData currentData = null;
                string currentJson = currentSnapshotHint;
                if (!string.IsNullOrWhiteSpace(currentJson))
                {
                    currentData = await Task.Run(() => JsonConvert.DeserializeObject<PluginData>(currentJson), token).ConfigureAwait(false);
                }

                if (currentData == null)
                {
                    // Used when no hint was supplied or it failed to parse. The live designers are
                    // serialized to serve as the current state.
                    currentData = await Task.Run(() => PluginDataFactory.CreatePluginData(MassingDesigner, FacadeDesigner)).ConfigureAwait(false);
                }

                var diff = await Task.Run(() => PluginDataDiff.Build(currentData, saveData), token).ConfigureAwait(false);

                await FormUiHelpers.InvokeOnUiThreadAsync(async () =>
                {
                    var doc = ActiveOrCurrentDocument;
                    if (doc == null)
                        return;

                    // Prevent nested/parallel restores causing duplicate geometry additions.
                    if (_isRestoringHistory)
                        return;

                    _isRestoringHistory = true;
                    try
                    {
                        await ApplyHistorySnapshotOnUiAsync(doc, snapshotJson, saveData, diff, reason, token).ConfigureAwait(true);
                    }
                    finally
                    {
                        _isRestoringHistory = false;
                    }
                }, "FormUiHelpers.InvokeOnUiThreadAsync<Task>").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CrashReporter.TryWriteReport("History.RestoreSnapshot", ex, ActionRunOptionPresets.EtoUiNoUserError());
                ReleaseConsole.WriteLine("Failed to " + reason + ": " + ex.Message);
                // After a failed undo the cursor is moved forward again, and after a failed redo
                // it is moved back, so the same step can be retried.
                TryRollbackHistoryTraversal(rollbackDirection);
            }
            finally
            {
                EndHistoryRestore();
            }
        }

        /// <summary>
        /// Maps a reason to the short queue display name, for example "Undo: Move zone" to "Undo".
        /// Anything else, including blank, becomes "Restore history".
        /// </summary>
        private static string GetHistoryRestoreDisplayName(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
                return "Restore history";
            if (reason.StartsWith("Undo:", StringComparison.Ordinal))
                return "Undo";
            if (reason.StartsWith("Redo:", StringComparison.Ordinal))
                return "Redo";
            return "Restore history";
        }

        private enum HistoryRollbackDirection
        {
            None,
            Undo,
            Redo
        }

        /// <summary>
        /// None signs out without saving. SaveOnly writes plugin data first. SaveAndDetach also
        /// unlinks the managed facade preview objects before writing.
        /// </summary>
        private enum LicenseInvalidationPreserveMode
        {
            None,
            SaveOnly,
            SaveAndDetach
        }

        /// <summary>
        /// Reads the direction from the same prefixes that UndoHistory and RedoHistory prepend. The
        /// check is case-sensitive, so "undo:" gives None.
        /// </summary>
        private static HistoryRollbackDirection GetRollbackDirection(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
                return HistoryRollbackDirection.None;
            if (reason.StartsWith("Undo:", StringComparison.Ordinal))
                return HistoryRollbackDirection.Undo;
            if (reason.StartsWith("Redo:", StringComparison.Ordinal))
                return HistoryRollbackDirection.Redo;
            return HistoryRollbackDirection.None;
        }

        /// <summary>
        /// The results of the opposite traversal are discarded; only the cursor position matters.
        /// For Undo, one TryRedo moves the cursor back to where it was before the failed step.
        /// </summary>
        private void TryRollbackHistoryTraversal(HistoryRollbackDirection direction)
        {
            try
            {
                // Keep history traversal stable when restore fails during Undo/Redo.
                // Move the cursor back in the opposite direction so retry remains possible.
                switch (direction)
                {
                    case HistoryRollbackDirection.Undo:
                        _history.TryRedo(out _, out _, out _);
                        break;
                    case HistoryRollbackDirection.Redo:
                        _history.TryUndo(out _, out _, out _);
                        break;
                }
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// First the selected tab is remembered. A diff with no changes only rewrites the stored
        /// JSON. Otherwise the selective restore is tried, and if it is not possible or fails,
        /// everything is rebuilt from the snapshot much as in InitializeForDoc. Every path ends in
        /// FinalizeHistoryRestoreUi.
        /// </summary>
        private async Task ApplyHistorySnapshotOnUiAsync(RhinoDoc doc, string snapshotJson, PluginData saveData, PluginDataDiff diff, string reason, CancellationToken token)
        {
            if (doc == null || saveData == null || diff == null)
                return;

            // Captured before any rebuild, so a full restore can return the user to the same tab.
            int? preferredTabIndex = null;
            var panel = UnifiedMassingPanel;
            if (panel?.Tabs != null)
                preferredTabIndex = panel.Tabs.SelectedIndex;

            if (!diff.HasAnyChanges)
            {
                // Defensive no-op guard. In practice this should be filtered before diff creation.
                doc.Strings.SetString(DocSection, PluginDataKey, snapshotJson);
                FinalizeHistoryRestoreUi(doc);
                return;
            }

            // RestorePlan decides from the diff whether the change can be applied per building and
            // zone or needs a full rebuild.
            var restorePlan = RestorePlan.FromDiff(diff);

            // Structural undo/redo steps are the common hot path.
            // Try to update only the changed building/zone subtree in place first.
            if (!restorePlan.RequiresFullRestore &&
                await TryApplySelectiveHistoryRestoreAsync(restorePlan, saveData, doc, reason, token).ConfigureAwait(true))
            {
                doc.Strings.SetString(DocSection, PluginDataKey, snapshotJson);
                FinalizeHistoryRestoreUi(doc);
                return;
            }

            // Rebind the session if the undo history crossed a .3dm save boundary.
            DocumentSerialNumber = doc.RuntimeSerialNumber;
            CurrentDocument = doc;

            // The full path mirrors InitializeForDoc but keeps the forms open. It does not
            // subscribe LayerTableEvent again, does not raise PluginInitialized and does not reset
            // the history.
            FacadeActions?.TearDown();
            MassingActions?.TearDown();
            FacadeActions = null;
            MassingActions = null;

            MassingDesigner?.TearDown();
            FacadeDesigner?.TearDown();

            MassingDesigner = null;
            FacadeDesigner = null;

            // The existing layer helper is reused and rebound; one is created only when none
            // exists.
            LayerUtils ??= new LayerUtils();
            LayerUtils.InitializeForDoc(doc);

            MassingDesigner = DetailedMassing.MassingDesigner.MassingDesignerFromSaveData(saveData.MassingPluginData, LayerUtils);
            FacadeDesigner = Facade.FacadeDesigner.FacadeDesignerFromSaveData(saveData.FacadePluginData);

            MassingDesigner.InitializeForDoc(doc);
            FacadeDesigner.InitializeForDoc(doc);
            QueuePostLoadFacadeSolve(doc);

            MassingPanel?.InitializeMassingForm();
            FacadeForm?.InitializeFacadeForm();

            MassingActions = new Testing.MassingActions(MassingPanel, MassingDesigner);
            FacadeActions = new Testing.FacadeActions(FacadeForm, FacadeDesigner);

            // The stored JSON is written only after the rebuild succeeded, so an exception above
            // leaves the previous document data in place.
            doc.Strings.SetString(DocSection, PluginDataKey, snapshotJson);

            panel = UnifiedMassingPanel;
            if (panel?.Tabs != null)
            {
                // The tab index is clamped to the range of existing pages. For example, a
                // remembered 3 with two pages becomes 1, and -1 becomes 0. With no pages the
                // second clamp yields -1.
                int targetTab = preferredTabIndex ?? Settings.GetInteger("LastTabIndex", 0);
                if (targetTab < 0)
                    targetTab = 0;
                if (targetTab >= panel.Tabs.Pages.Count)
                    targetTab = panel.Tabs.Pages.Count - 1;
                panel.Tabs.SelectedIndex = targetTab;
            }

            FinalizeHistoryRestoreUi(doc);
        }


        /// <summary>
        /// Refreshes in two passes: one immediately, and one queued behind the UI work that is
        /// already pending, so state changed by that work is also shown.
        /// </summary>
        private void FinalizeHistoryRestoreUi(RhinoDoc doc)
        {
            RhinoDoc activeDoc = doc ?? ActiveOrCurrentDocument;
            if (activeDoc == null)
                return;

            // Force one extra runtime refresh pass after a successful history restore.
            // Clearing the cached extents makes the conduits recompute their bounds
            // from the restored state on the next redraw.
            if (MassingDesigner?.Conduit != null)
                MassingDesigner.Conduit.CachedBoundingBox = null;
            if (FacadeDesigner?.Conduit != null)
                FacadeDesigner.Conduit.CachedBoundingBox = null;

            SyncPreviewVisibilityToSelectedTab();
            RefreshDisplayedParameterValuesForHistoryRestore();

            activeDoc.Views.Redraw();
            // AsyncInvoke runs after the UI events queued so far, and repeats the preview sync and
            // redraw once those have settled.
            Eto.Forms.Application.Instance?.AsyncInvoke(() =>
            {
                SyncPreviewVisibilityToSelectedTab();
                activeDoc.Views.Redraw();
            });
        }

        private void RefreshDisplayedParameterValuesForHistoryRestore()
        {
            // Undo/Redo restores persisted plugin data. That can bring back values in a different
            // document unit representation after movement between units. Refresh visible spinners
            // from the restored current unit system before redrawing so the table and inspector
            // match the restored model state.
            RefreshDisplayedParameterValuesForUnitSystemChange();
            // Whole-form updates follow the unit-aware spinner refresh, so each form reads values
            // that have already been adjusted.
            MassingPanel?.UpdateForm();
            FacadeForm?.UpdateForm();
        }




        /// <summary>
        /// The tab index comes from the panel or, without one, from the saved LastTabIndex. Index 1
        /// shows the facade preview and hides the massing conduit; every other index does the
        /// reverse. The toggle button labels are updated to match.
        /// </summary>
        private void SyncPreviewVisibilityToSelectedTab()
        {
            int tabIndex = UnifiedMassingPanel?.Tabs?.SelectedIndex ?? Settings.GetInteger("LastTabIndex", 0);
            if (tabIndex == 1)
            {
                MassingDesigner?.Conduit?.Hide();
                if (FacadeDesigner != null)
                {
                    FacadeDesigner.SetPreviewVisible(true, true);
                    if (FacadeForm?.ToggleConduitButton != null)
                        FacadeForm.ToggleConduitButton.Text = ButtonStyleHelpers.GetPreviewLabel(FacadeDesigner.IsPreviewVisible);
                }
            }
            else
            {
                if (FacadeDesigner != null)
                    FacadeDesigner.SetPreviewVisible(false, false);

                if (MassingDesigner?.Conduit != null)
                {
                    MassingDesigner.Conduit.Show();
                    if (MassingPanel?.ToggleConduitButton != null)
                        MassingPanel.ToggleConduitButton.Text = ButtonStyleHelpers.GetPreviewLabel(true);
                }
            }
        }

        /// <summary>
        /// The three zone counts let ProcessPendingPostLoadFacadeSolve compare the state before and
        /// after a solve; Text is only for logging.
        /// </summary>
        private sealed class FacadeLoadSnapshot
        {
            public int ZoneCount;
            public int ZoneWithInputs;
            public int ZoneWithInputGuids;
            public string Text;
        }

        /// <summary>
        /// An outcome that is null or not completed is returned unchanged, and license state is not
        /// touched. A completed one stores the trimmed email, organization and token, clears the
        /// pending flag, marks the server healthy, persists the session and raises
        /// LicenseStateChanged, in that order.
        /// </summary>
        public async Task<LongPollOutcome> AuthenticateLicenseAsync(string email, CancellationToken cancellationToken)
        {
            LongPollOutcome outcome = await _licenseAuthService.AuthenticateAsync(email, cancellationToken).ConfigureAwait(false);
            if (outcome == null || !outcome.IsCompleted)
                return outcome;

            ClientSessionToken token = outcome.SessionToken;
            LicensedEmail = email?.Trim();
            LicensedOrganization = _licenseAuthService.LastAuthenticatedOrganization;
            LicenseToken = token;
            _restoredLicensePendingValidation = false;
            MarkLicenseServerHealthy();
            PersistLicenseSession();
            RaiseLicenseStateChanged();

            return outcome;
        }

        public Task CancelPendingLicenseAuthenticationAsync(CancellationToken cancellationToken)
        {
            return _licenseAuthService.CancelPendingAuthenticationAsync(cancellationToken);
        }

        /// <summary>
        /// The testing bypass and a missing token only clear local state. Otherwise the server
        /// sign-out runs first, and an exception from it propagates before HandleLicenseInvalid,
        /// leaving the local session in place.
        /// </summary>
        public async Task SignOutLicenseAsync(CancellationToken cancellationToken)
        {
            if (_isLicenseBypassEnabledForTesting)
            {
                HandleLicenseInvalid("Manual sign out (testing bypass)");
                return;
            }

            ClientSessionToken token = LicenseToken;
            if (token == null)
            {
                HandleLicenseInvalid("Manual sign out");
                return;
            }

            await _licenseAuthService.SignOutAsync(token, cancellationToken).ConfigureAwait(false);
            MarkLicenseServerHealthy();
            HandleLicenseInvalid("Manual sign out");
        }

        /// <summary>
        /// Returns true only when this call invalidated the license. A missing token, an unexpired
        /// token, or an expired token still inside the offline grace window all return false and
        /// leave the state untouched.
        /// </summary>
        public bool InvalidateLicenseIfExpired()
        {
            if (LicenseToken == null)
                return false;

            if (!LicenseToken.IsExpired)
                return false;

            if (IsWithinOfflineGracePeriod())
                return false;

            HandleLicenseInvalid("Session expired");
            return true;
        }

        /// <summary>
        /// License state is cleared at once on the calling thread. The tear-down and the event run
        /// on the UI thread through AsyncInvoke, or inline when no Eto application exists. The
        /// preserve mode is resolved inside that work because it can show a dialog.
        /// </summary>
        public void HandleLicenseInvalid(string reason)
        {
            // These values are captured before the fields below are cleared. Without that, the
            // tear-down and notification decisions would always see a signed-out state.
            bool hadAuthState = LicenseToken != null || !string.IsNullOrWhiteSpace(LicensedEmail);
            bool shouldTearDown = IsInitialized || _isDocInitialized;
            bool shouldRaise = hadAuthState || IsInitialized;

            LicenseToken = null;
            LicensedEmail = null;
            LicensedOrganization = null;
            _restoredLicensePendingValidation = false;
            _licenseServerUnavailableSinceUtc = null;
            ClearPersistedLicenseSession();

                var work = new Action(() =>
                {
                    LicenseInvalidationPreserveMode preserveMode = ResolveInvalidationPreserveMode(reason);
                    if (shouldTearDown)
                        TearDownDocument(reason, preserveMode);
                    if (shouldRaise)
                        RaiseLicenseStateChanged();
                });

            if (Eto.Forms.Application.Instance == null)
            {
                work();
                return;
            }

            Eto.Forms.Application.Instance.AsyncInvoke(work);
        }

        /// <summary>
        /// The reasons are compared as exact strings, ignoring case. A manual sign-out drops state
        /// unsaved, while admin kicks and revocations ask the user. Every other reason, including
        /// "Session expired" and "License session expired", saves and detaches.
        /// </summary>
        private LicenseInvalidationPreserveMode ResolveInvalidationPreserveMode(string reason)
        {
            if (string.Equals(reason, "Manual sign out", StringComparison.OrdinalIgnoreCase))
                return LicenseInvalidationPreserveMode.None;

            if (string.Equals(reason, "Kicked by admin", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(reason, "License session revoked", StringComparison.OrdinalIgnoreCase))
            {
                return PromptKickInvalidationMode();
            }

            return LicenseInvalidationPreserveMode.SaveAndDetach;
        }

        /// <summary>
        /// In scripted mode or under the testing bypass, no dialog is shown and None is returned.
        /// Otherwise Yes maps to SaveAndDetach, No to SaveOnly, and Cancel or a closed dialog to
        /// None.
        /// </summary>
        private LicenseInvalidationPreserveMode PromptKickInvalidationMode()
        {
            if (IsInScriptedMode || _isLicenseBypassEnabledForTesting)
                return LicenseInvalidationPreserveMode.None;

            try
            {
                DialogResult result = Eto.Forms.MessageBox.Show(
                    UnifiedMassingPanel,
                    "Your GarriZo seat was revoked by an admin.\n\n" +
                    "Choose what to do before sign-out:\n" +
                    "Yes: Save and detach managed facade blocks\n" +
                    "No: Save without detaching\n" +
                    "Cancel: Sign out now without saving",
                    "Seat Revoked",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxType.Warning,
                    MessageBoxDefaultButton.Default);

                if (result == DialogResult.Yes)
                    return LicenseInvalidationPreserveMode.SaveAndDetach;
                if (result == DialogResult.No)
                    return LicenseInvalidationPreserveMode.SaveOnly;
                return LicenseInvalidationPreserveMode.None;
            }
            catch
            {
                // Default to preserving work for unexpected dialog/runtime issues.
                return LicenseInvalidationPreserveMode.SaveAndDetach;
            }
        }
        /// <summary>
        /// The grace period applies only when the token has expired and an outage is recorded. With
        /// the default 86400 seconds, an outage that began 23 hours ago still counts as within
        /// grace, and one that began 25 hours ago does not.
        /// </summary>
        private bool IsWithinOfflineGracePeriod()
        {
            if (LicenseToken == null || !LicenseToken.IsExpired || !_licenseServerUnavailableSinceUtc.HasValue)
                return false;

            return (DateTime.UtcNow - _licenseServerUnavailableSinceUtc.Value) <= TimeSpan.FromSeconds(LicenseOfflineGraceSeconds);
        }

        /// <summary>
        /// The first failure sets the outage start and later failures keep it, so the grace period
        /// is measured from the start of the outage. The license is invalidated only once the token
        /// has expired and that grace period has run out.
        /// </summary>
        private void MarkLicenseServerUnavailable()
        {
            if (!_licenseServerUnavailableSinceUtc.HasValue)
                _licenseServerUnavailableSinceUtc = DateTime.UtcNow;

            if (LicenseToken != null && LicenseToken.IsExpired && !IsWithinOfflineGracePeriod())
                HandleLicenseInvalid("License server unreachable and offline grace expired");
        }

        /// <summary>
        /// Besides clearing the outage, this records a successful check in PluginState, which
        /// CheckServer consults before contacting the server again.
        /// </summary>
        public void MarkLicenseServerHealthy()
        {
            _licenseServerUnavailableSinceUtc = null;
            PluginState.ServerChecked = true;
            PluginState.ServerResult = new HttpHelpers.HttpResult
            {
                Success = true,
                IsValidMessage = true,
                Message = "Valid"
            };
        }

        /// <summary>
        /// An incomplete session (no email, no token, or a blank token string) is erased rather
        /// than partly written. The expiry is stored as a UTC round-trip ("O") string so that
        /// RestorePersistedLicenseSession can parse it exactly.
        /// </summary>
        private void PersistLicenseSession()
        {
            if (string.IsNullOrWhiteSpace(LicensedEmail) || LicenseToken == null || string.IsNullOrWhiteSpace(LicenseToken.Token))
            {
                ClearPersistedLicenseSession();
                return;
            }

            Settings.SetString(LicenseEmailSettingKey, LicensedEmail);
            Settings.SetString(LicenseOrganizationSettingKey, LicensedOrganization);
            Settings.SetString(LicenseTokenSettingKey, LicenseToken.Token);
            Settings.SetString(LicenseExpirySettingKey, LicenseToken.ExpiresAtUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A missing email, token or expiry, an expiry that cannot be parsed, or one that is
        /// already in the past clears every stored key. A surviving session is loaded but marked as
        /// pending, so it is not treated as valid until CheckServer confirms it with the server.
        /// </summary>
        private void RestorePersistedLicenseSession()
        {
            string storedEmail = TryGetSettingString(LicenseEmailSettingKey);
            string storedOrganization = TryGetSettingString(LicenseOrganizationSettingKey);
            string storedToken = TryGetSettingString(LicenseTokenSettingKey);
            string storedExpiry = TryGetSettingString(LicenseExpirySettingKey);

            if (string.IsNullOrWhiteSpace(storedEmail) || string.IsNullOrWhiteSpace(storedToken) || string.IsNullOrWhiteSpace(storedExpiry))
            {
                ClearPersistedLicenseSession();
                return;
            }

            if (!DateTime.TryParse(storedExpiry, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime expiryUtc))
            {
                ClearPersistedLicenseSession();
                return;
            }

            // RoundtripKind keeps a trailing Z as UTC, and ToUniversalTime also normalizes values
            // that were stored with an offset, so the comparison with UtcNow is like for like.
            expiryUtc = expiryUtc.ToUniversalTime();
            if (expiryUtc <= DateTime.UtcNow)
            {
                ClearPersistedLicenseSession();
                return;
            }

            LicensedEmail = storedEmail.Trim();
            LicensedOrganization = string.IsNullOrWhiteSpace(storedOrganization) ? null : storedOrganization.Trim();
            LicenseToken = new ClientSessionToken
            {
                Token = storedToken,
                ExpiresAtUtc = expiryUtc
            };
            _restoredLicensePendingValidation = true;
        }

        /// <summary>
        /// Writing null for each key removes the stored values.
        /// </summary>
        private void ClearPersistedLicenseSession()
        {
            Settings.SetString(LicenseEmailSettingKey, null);
            Settings.SetString(LicenseOrganizationSettingKey, null);
            Settings.SetString(LicenseTokenSettingKey, null);
            Settings.SetString(LicenseExpirySettingKey, null);
        }

        /// <summary>
        /// Only a truthy GARRIZO_TEST_LICENSE_BYPASS enables the bypass. It installs a synthetic
        /// identity and a token valid for ten years, clears any pending or outage state and raises
        /// LicenseStateChanged.
        /// </summary>
        private void TryEnableLicenseBypassForTesting()
        {
            if (!IsTruthy(Environment.GetEnvironmentVariable(TestingLicenseBypassEnvVar)))
                return;

            _isLicenseBypassEnabledForTesting = true;
            _restoredLicensePendingValidation = false;
            _licenseServerUnavailableSinceUtc = null;
            LicensedEmail = "testing-bypass@GarriZo.local";
            LicensedOrganization = "Testing Bypass";
            LicenseToken = new ClientSessionToken
            {
                Token = "testing-license-bypass",
                ExpiresAtUtc = DateTime.UtcNow.AddYears(10)
            };

            ReleaseConsole.WriteLine("[GarriZo] License bypass enabled for testing via " + TestingLicenseBypassEnvVar + ".");
            RaiseLicenseStateChanged();
        }

        /// <summary>
        /// Trims the value and accepts "1", "true", "yes" or "on" in any case. For example " YES "
        /// gives true, while "0", "false" or blank give false.
        /// </summary>
        private static bool IsTruthy(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            string value = raw.Trim();
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        }

        private string TryGetSettingString(string key)
        {
            return Settings.GetString(key, null);
        }

        /// <summary>
        /// Resetting the timestamp to MinValue makes the next ScheduleLicenseValidation pass the
        /// interval check.
        /// </summary>
        internal void ForceLicenseValidationForTesting()
        {
            lock (_licenseValidationLock)
            {
                _lastLicenseValidationUtc = DateTime.MinValue;
            }

            ScheduleLicenseValidation();
        }

        internal bool IsRestoredLicensePendingValidationForTesting()
        {
            return _restoredLicensePendingValidation;
        }

        /// <summary>
        /// Under the lock, the method requires a valid token, no validation already running and the
        /// interval elapsed. With the default 60 seconds, a call 30 seconds after the last one
        /// returns. The slot and timestamp are taken before the work starts, so a failed check
        /// still counts toward the interval.
        /// </summary>
        public void ScheduleLicenseValidation()
        {
            if (_isLicenseBypassEnabledForTesting)
                return;

            ClientSessionToken tokenSnapshot = null;
            lock (_licenseValidationLock)
            {
                if (!HasValidLicenseToken)
                    return;
                if (_isLicenseValidationInFlight)
                    return;

                if (_lastLicenseValidationUtc != DateTime.MinValue &&
                    (DateTime.UtcNow - _lastLicenseValidationUtc) < TimeSpan.FromSeconds(LicenseValidationIntervalSeconds))
                {
                    return;
                }

                _isLicenseValidationInFlight = true;
                _lastLicenseValidationUtc = DateTime.UtcNow;
                tokenSnapshot = LicenseToken;
            }

            // The validation runs on the thread pool and is not awaited, so callers on the UI
            // thread never wait for the network.
            _ = Task.Run(async () =>
            {
                try
                {
                    ClientSessionToken refreshed = await _licenseAuthService.GetValidSessionTokenAsync(tokenSnapshot, CancellationToken.None).ConfigureAwait(false);
                    // A different token object means the service refreshed it. It replaces the
                    // stored token only if the stored token still has the same token string as the
                    // snapshot, so a sign-in or sign-out that happened meanwhile is not
                    // overwritten.
                    if (!ReferenceEquals(refreshed, tokenSnapshot))
                    {
                        lock (_licenseValidationLock)
                        {
                            if (LicenseToken != null && LicenseToken.Token == tokenSnapshot.Token)
                            {
                                LicenseToken = refreshed;
                                PersistLicenseSession();
                            }
                        }
                    }

                    // The result has three states: true means the server confirmed the session,
                    // null means it could not be reached, and false means it rejected the session.
                    bool? isValid = await _licenseAuthService.ValidateSessionAsync(refreshed, CancellationToken.None).ConfigureAwait(false);
                    if (isValid == true)
                        MarkLicenseServerHealthy();
                    else if (isValid == null)
                        MarkLicenseServerUnavailable();

                    if (isValid == false)
                    {
                        string errorCode = _licenseAuthService.LastValidationErrorCode;
                        // Each inactive-seat, inactive-session or revoked-token code is accepted
                        // in both spellings and leads to "Kicked by admin". Any other rejection
                        // leads to "License session revoked". ResolveInvalidationPreserveMode
                        // prompts the user for both.
                        if (string.Equals(errorCode, "Seat inactive", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(errorCode, "seat_inactive", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(errorCode, "Session inactive", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(errorCode, "session_inactive", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(errorCode, "Token revoked", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(errorCode, "token_revoked", StringComparison.OrdinalIgnoreCase))
                        {
                            HandleLicenseInvalid("Kicked by admin");
                        }
                        else
                        {
                            HandleLicenseInvalid("License session revoked");
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // The "License session expired" reason resolves to SaveAndDetach, so work is
                    // written to the document before sign-out.
                    HandleLicenseInvalid("License session expired");
                }
                catch (HttpRequestException)
                {
                    // Network failures and timeouts count as an outage, not a rejection; they
                    // start or extend the offline grace measurement.
                    MarkLicenseServerUnavailable();
                }
                catch (TaskCanceledException)
                {
                    MarkLicenseServerUnavailable();
                }
                catch
                {
                    // Best effort periodic licensing checks; avoid interrupting regular plugin use.
                }
                finally
                {
                    // Released in finally so that an unexpected exception cannot block every later
                    // validation.
                    lock (_licenseValidationLock)
                    {
                        _isLicenseValidationInFlight = false;
                    }
                }
            });
        }

        /// <summary>
        /// Returns false when either designer is missing or when either part fails, which tells the
        /// caller to do a full restore. Massing is applied before facade. A plan with changes in
        /// neither part succeeds without doing anything.
        /// </summary>
        private async Task<bool> TryApplySelectiveHistoryRestoreAsync(
            RestorePlan plan,
            PluginData target,
            RhinoDoc doc,
            string reason,
            CancellationToken token)
        {
            if (plan == null || target == null || FacadeDesigner == null || MassingDesigner == null)
                return false;

            if (!plan.HasFacadeChanges && !plan.HasMassingChanges)
                return true;

            if (plan.HasMassingChanges)
            {
                if (!await TryApplySelectiveMassingHistoryRestoreAsync(plan, target, token).ConfigureAwait(true))
                    return false;
            }

            if (plan.HasFacadeChanges)
            {
                if (!await TryApplySelectiveFacadeHistoryRestoreAsync(plan, target, reason, token).ConfigureAwait(true))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Current facade buildings are indexed by Id and the target list is walked in order. Each
        /// building is kept as is, patched zone by zone, or replaced from save data, and leftover
        /// buildings are removed. Changed zones are then solved in the background, their results
        /// applied on the UI thread, and the previews updated incrementally.
        /// </summary>
        private async Task<bool> TryApplySelectiveFacadeHistoryRestoreAsync(
            RestorePlan plan,
            PluginData target,
            string reason,
            CancellationToken token)
        {
            var targetFacade = target?.FacadePluginData;
            if (targetFacade == null || FacadeDesigner == null)
                return false;

            try
            {
                var designer = FacadeDesigner;
                var targetBuildings = targetFacade.BuildingFacades ?? new List<BuildingFacadeSaveData>();
                var currentBuildings = designer.BuildingFacadeViews ?? new List<BuildingFacadeView>();
                bool changedUi = false;
                var removedZonesForPreview = new List<Facade.FacadeZone>();
                var removedZoneKeysForPreview = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // When two current buildings share an Id, the later one wins the slot in this
                // index.
                var existingById = new Dictionary<int, BuildingFacadeView>();
                for (int i = 0; i < currentBuildings.Count; i++)
                {
                    var view = currentBuildings[i];
                    var model = view?.Model;
                    if (model != null)
                        existingById[model.Id] = view;
                }

                var matched = new HashSet<int>();
                var rebuilt = new List<BuildingFacadeView>(targetBuildings.Count);

                for (int i = 0; i < targetBuildings.Count; i++)
                {
                    var buildingSave = targetBuildings[i];
                    if (buildingSave == null)
                        continue;

                    bool structuralBuildingChange = plan.ChangedFacadeBuildingIds.Contains(buildingSave.Id);
                    bool hasZoneOnlyChanges =
                        plan.ChangedFacadeZoneIdsByBuildingId.TryGetValue(buildingSave.Id, out var changedZoneIds) &&
                        changedZoneIds != null &&
                        changedZoneIds.Count > 0;

                    // Unchanged building: its existing view object is reused in the new list
                    // without being touched.
                    if (!structuralBuildingChange && !hasZoneOnlyChanges && existingById.TryGetValue(buildingSave.Id, out var unchangedView) && unchangedView != null)
                    {
                        rebuilt.Add(unchangedView);
                        existingById.Remove(buildingSave.Id);
                        continue;
                    }

                    // Only zones changed: the existing building is patched in place, and only the
                    // listed zones are touched. This branch does not set changedUi.
                    if (!structuralBuildingChange && hasZoneOnlyChanges && existingById.TryGetValue(buildingSave.Id, out var targetView) && targetView != null)
                    {
                        ApplyFacadeZoneChangesInPlace(designer, targetView, buildingSave, changedZoneIds, removedZoneKeysForPreview);
                        rebuilt.Add(targetView);
                        existingById.Remove(buildingSave.Id);
                        continue;
                    }

                    // Structural change, or no usable existing view: every zone of the old view is
                    // queued for preview removal, its link state is removed, and the view is torn
                    // down before a replacement is built.
                    if (existingById.TryGetValue(buildingSave.Id, out var existingView) && existingView != null)
                    {
                        if (existingView.Model?.FacadeZones != null)
                        {
                            for (int zi = 0; zi < existingView.Model.FacadeZones.Count; zi++)
                            {
                                var zone = existingView.Model.FacadeZones[zi];
                                if (zone == null)
                                    continue;
                                removedZonesForPreview.Add(zone);
                                AddZonePreviewKey(removedZoneKeysForPreview, existingView.Model?.Name, zone.Id);
                            }
                        }
                        designer.RemoveBuildingLinkState(existingView.Model);
                        existingView.TearDown();
                        existingById.Remove(buildingSave.Id);
                    }

                    // Replacement buildings go into matched, so BuildChangedFacadeZoneViews solves
                    // all of their zones and not only the ones listed in the plan.
                    var model = BuildingFacade.BuildingFacadeFromSaveData(buildingSave, LayerUtils, ActiveOrCurrentDocument);
                    rebuilt.Add(new BuildingFacadeView(model));
                    matched.Add(buildingSave.Id);
                    changedUi = true;
                }

                // Any facade buildings left in the dictionary are not present in target state.
                foreach (var leftover in existingById.Values)
                {
                    if (leftover == null)
                        continue;
                    if (leftover.Model?.FacadeZones != null)
                    {
                        for (int zi = 0; zi < leftover.Model.FacadeZones.Count; zi++)
                        {
                            var zone = leftover.Model.FacadeZones[zi];
                            if (zone == null)
                                continue;
                            removedZonesForPreview.Add(zone);
                            AddZonePreviewKey(removedZoneKeysForPreview, leftover.Model?.Name, zone.Id);
                        }
                    }
                    designer.RemoveBuildingLinkState(leftover.Model);
                    leftover.TearDown();
                    changedUi = true;
                }

                // The list is replaced as a whole, so building order follows the target save data
                // and null save entries disappear.
                designer.BuildingFacadeViews = rebuilt;
                designer.SolverEnabled = targetFacade.SolverEnabled;
                // Link state is restored twice: here with false before any solving, and again with
                // true after the previews have been updated.
                designer.RestorePersistedLinkState(targetFacade, false);
                var activeDoc = ActiveOrCurrentDocument;
                designer.RebindMissingZoneInputsFromDocument(activeDoc);

                if (changedUi)
                    FacadeForm?.UpdateForm();

                // Holds all zones of replaced buildings plus the individually changed zones of
                // patched ones.
                var zonesToSolve = BuildChangedFacadeZoneViews(plan, designer, matched);
                if (zonesToSolve.Count > 0)
                {
                    List<Tuple<FacadeZoneView, FacadeZoneSolveSnapshot>> snapshots = null;
                    // A copy is made so that the background loop iterates a fixed list even if the
                    // designer's lists change meanwhile.
                    var zonesToSolveSnapshot = new List<FacadeZoneView>(zonesToSolve);

                    // Zone computation runs through the ActionRunner with a silent background
                    // preset. The loop stops when either the runner's token or the restore token
                    // is cancelled, and a zone whose compute throws is skipped so that one zone
                    // cannot fail the whole undo or redo.
                    await ActionRunner.RunAsync(
                        "History.SelectiveRestore.ComputeFacadeZones",
                        _ =>
                        {
                            var computedSnapshots = new List<Tuple<FacadeZoneView, FacadeZoneSolveSnapshot>>(zonesToSolveSnapshot.Count);
                            // Compute/link propagation below must not auto-save this partial state
                            // while zone-by-zone outputs are still being regenerated.
                            using (designer.SuppressBreakLinkEvents())
                            {
                                for (int i = 0; i < zonesToSolveSnapshot.Count; i++)
                                {
                                    if (_.IsCancellationRequested)
                                        break;
                                    if (token.IsCancellationRequested)
                                        break;

                                    var zoneView = zonesToSolveSnapshot[i];
                                    if (zoneView == null)
                                        continue;

                                    try
                                    {
                                        var snapshot = zoneView.SolveFacadeCompute(_);
                                        computedSnapshots.Add(Tuple.Create(zoneView, snapshot));
                                    }
                                    catch
                                    {
                                        // Keep restore best-effort: a single zone compute should not fail undo/redo.
                                    }
                                }
                            }

                            snapshots = computedSnapshots;
                            return Task.CompletedTask;
                        },
                        ActionRunOptionPresets.OtherBackgroundSilent()).ConfigureAwait(false);

                    // Still null when the runner did not execute the delegate; an empty list keeps
                    // the UI pass below a no-op.
                    if (snapshots == null)
                        snapshots = new List<Tuple<FacadeZoneView, FacadeZoneSolveSnapshot>>();

                    await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                    {
                        for (int i = 0; i < snapshots.Count; i++)
                        {
                            var zoneView = snapshots[i].Item1;
                            if (zoneView == null)
                                continue;

                            try
                            {
                                // Results are applied on the UI thread, separately from the
                                // background compute. The second argument is passed as false here.
                                zoneView.ApplySolveResults(snapshots[i].Item2, false);
                            }
                            catch
                            {
                                // Best effort only; targeted link reconcile below will attempt rebuild/rebinding.
                            }
                        }
                    }, "FormUiHelpers.InvokeOnUiThreadAsync").ConfigureAwait(false);
                }

                await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                {
                    // The preview delta gets the models of the solved zones and the zones of
                    // removed or replaced buildings. Zones removed inside a patched building are
                    // known only by key, which is why the key-based removal follows. persistState
                    // false keeps either call from saving a half-restored state.
                    designer.ApplyPreviewDelta(
                        zonesToSolve.Where(z => z?.Model != null).Select(z => z.Model),
                        removedZonesForPreview,
                        persistState: false);

                    if (removedZoneKeysForPreview.Count > 0)
                        designer.RemovePreviewForZoneKeys(removedZoneKeysForPreview, persistState: false);
                    designer.RestorePersistedLinkState(targetFacade, true);
                }, "FormUiHelpers.InvokeOnUiThreadAsync").ConfigureAwait(false);

                return true;
            }
            catch (Exception ex)
            {
                ReleaseConsole.WriteLine("Selective restore failed, falling back to full restore (" + reason + "): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Works like the building-level restore, one level down. Zones are kept, patched through a
        /// parameter diff, or replaced, and leftovers are removed. The rebuilt lists are written
        /// back only when some zone was replaced, added or removed, and the return value says
        /// whether that happened. Null inputs return true without doing anything.
        /// </summary>
        private bool ApplyFacadeZoneChangesInPlace(
            Facade.FacadeDesigner designer,
            BuildingFacadeView buildingView,
            BuildingFacadeSaveData targetBuildingSave,
            HashSet<int> changedZoneIds,
            HashSet<string> removedZoneKeysForPreview)
        {
            if (designer == null || buildingView?.Model == null || targetBuildingSave == null)
                return true;

            var targetZones = targetBuildingSave.FacadeZones ?? new List<FacadeZoneSaveData>();
            var currentZoneViews = buildingView.FacadeZoneViews ?? new List<FacadeZoneView>();

            var existingZoneById = new Dictionary<int, FacadeZoneView>();
            bool changedRuntime = false;
            for (int i = 0; i < currentZoneViews.Count; i++)
            {
                var view = currentZoneViews[i];
                var model = view?.Model;
                if (model != null)
                    existingZoneById[model.Id] = view;
            }

            var rebuiltViews = new List<FacadeZoneView>(targetZones.Count);
            var rebuiltModels = new List<Facade.FacadeZone>(targetZones.Count);

            for (int i = 0; i < targetZones.Count; i++)
            {
                var zoneSave = targetZones[i];
                if (zoneSave == null)
                    continue;

                int zoneId = zoneSave.Id;
                bool hasRuntimeChanges = changedZoneIds != null && changedZoneIds.Contains(zoneId);
                if (!hasRuntimeChanges && existingZoneById.TryGetValue(zoneId, out var unchangedView) && unchangedView != null)
                {
                    rebuiltViews.Add(unchangedView);
                    rebuiltModels.Add(unchangedView.Model);
                    existingZoneById.Remove(zoneId);
                    continue;
                }

                // A changed zone is patched in place only when
                // TryApplyZoneOperationParameterDiffInPlace finds the same structure. Otherwise it
                // falls through and is replaced.
                if (hasRuntimeChanges &&
                    existingZoneById.TryGetValue(zoneId, out var targetZoneView) &&
                    targetZoneView != null &&
                    TryApplyZoneOperationParameterDiffInPlace(targetZoneView, zoneSave))
                {
                    rebuiltViews.Add(targetZoneView);
                    rebuiltModels.Add(targetZoneView.Model);
                    existingZoneById.Remove(zoneId);
                    continue;
                }

                // Before a zone is replaced, its preview key is recorded and its link state
                // removed, so no stale preview or link stays attached to the torn-down view.
                if (existingZoneById.TryGetValue(zoneId, out var existingView) && existingView != null)
                {
                    AddZonePreviewKey(removedZoneKeysForPreview, buildingView.Model?.Name, zoneId);
                    designer.RemoveZoneLinkState(existingView.Model);
                    existingView.TearDown();
                    existingZoneById.Remove(zoneId);
                    changedRuntime = true;
                }

                var zoneModel = Facade.FacadeZone.FacadeZoneFromSaveData(zoneSave, buildingView.Model, LayerUtils, ActiveOrCurrentDocument);
                var zoneView = new FacadeZoneView(zoneModel, buildingView);
                rebuiltViews.Add(zoneView);
                rebuiltModels.Add(zoneModel);
                changedRuntime = true;
            }

            foreach (var leftoverView in existingZoneById.Values)
            {
                if (leftoverView == null)
                    continue;
                // A leftover view without a model uses Id -1, which AddZonePreviewKey ignores.
                AddZonePreviewKey(removedZoneKeysForPreview, buildingView.Model?.Name, leftoverView.Model?.Id ?? -1);
                designer.RemoveZoneLinkState(leftoverView.Model);
                leftoverView.TearDown();
                changedRuntime = true;
            }

            // Both the model's zone list and the view list are swapped to the rebuilt order, and
            // then the building's issue state, status, colour and section are refreshed.
            if (changedRuntime)
            {
                buildingView.Model.FacadeZones = rebuiltModels;
                buildingView.FacadeZoneViews.Clear();
                buildingView.FacadeZoneViews.AddRange(rebuiltViews);
                buildingView.Model.ComputeHasIssue();
                buildingView.Section?.UpdateStatusFromModel();
                buildingView.RefreshIssueIndicatorColor();
                buildingView.Section.MarkContentDirty();
                buildingView.Section.Rebuild();
            }
            return changedRuntime;
        }

        /// <summary>
        /// Returns false as soon as anything structural differs: the name or title, visibility, the
        /// input GUIDs in order, the number of composites, composite tags, the number of
        /// sub-operations, or their types. Only then does it copy changed parameters into each
        /// sub-operation. Sub-operations can already be patched when a later composite fails; the
        /// caller then replaces the whole zone.
        /// </summary>
        private static bool TryApplyZoneOperationParameterDiffInPlace(FacadeZoneView existingZoneView, FacadeZoneSaveData zoneSave)
        {
            var existingZone = existingZoneView?.Model;
            if (existingZone == null || zoneSave == null)
                return false;

            if (!string.Equals(existingZone.Name, zoneSave.Title, StringComparison.Ordinal))
                return false;

            if (existingZone.IsVisible != zoneSave.IsVisible)
                return false;

            if (!AreGuidListsEqual(existingZone.InputBrepGuids, zoneSave.InputBrepGuids))
                return false;

            var targetComposites = zoneSave.FacadeOperations ?? new List<FacadeOperationSaveData>();
            if (existingZone.CompositeOperations.Count != targetComposites.Count)
                return false;

            for (int i = 0; i < targetComposites.Count; i++)
            {
                var compositeSave = targetComposites[i];
                if (compositeSave == null)
                    return false;

                // Composites are matched by Tag rather than by position, and the first matching
                // composite wins.
                var existingComposite = existingZone.CompositeOperations.FirstOrDefault(c => c != null && c.Tag == compositeSave.Tag);
                if (existingComposite == null)
                    return false;

                var targetSubs = TryExtractSubOperationSaves(compositeSave);
                if (targetSubs == null)
                    return false;

                if (existingComposite.Operations.Count != targetSubs.Count)
                    return false;

                for (int subIndex = 0; subIndex < targetSubs.Count; subIndex++)
                {
                    var existingSub = existingComposite.Operations[subIndex];
                    var targetSubSave = targetSubs[subIndex];
                    if (existingSub == null || targetSubSave == null)
                        return false;

                    // The runtime class name of the existing operation must equal the saved Type
                    // string exactly.
                    if (!string.Equals(existingSub.GetType().Name, targetSubSave.Type, StringComparison.Ordinal))
                        return false;

                    // The existing operation is converted back to save data, so that both sides
                    // are compared in the same dictionary shape.
                    var currentSave = FacadeOperationFactory.OperationToSaveData(existingSub);
                    var currentParamsJson = NormalizeParamDictionary(currentSave?.Parameters);
                    var targetParamsJson = NormalizeParamDictionary(targetSubSave.Parameters);
                    if (AreParameterDictionariesEqual(currentParamsJson, targetParamsJson))
                        continue;

                    // Only sub-operations whose parameters actually differ are reloaded and marked
                    // for rebuild; identical ones are left alone.
                    existingSub.FromSaveData(targetParamsJson);
                    existingSub.EmitPendingRebuild();
                }
            }

            return true;
        }

        /// <summary>
        /// The "SubOperations" parameter can arrive as a JArray, as a List&lt;object&gt; of
        /// JObjects or other values, or as a typed list. A null item or any other shape returns
        /// null, which the caller treats as a structural difference.
        /// </summary>
        private static List<FacadeOperationSaveData> TryExtractSubOperationSaves(FacadeOperationSaveData compositeSave)
        {
            if (compositeSave?.Parameters == null)
                return null;

            if (!compositeSave.Parameters.TryGetValue("SubOperations", out var rawSubs))
                return null;
            if (rawSubs == null)
                return null;

            if (rawSubs is JArray jArray)
                return jArray.ToObject<List<FacadeOperationSaveData>>();

            if (rawSubs is List<object> list)
            {
                var parsed = new List<FacadeOperationSaveData>(list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    var item = list[i];
                    if (item == null)
                        return null;

                    if (item is JObject jObj)
                    {
                        parsed.Add(jObj.ToObject<FacadeOperationSaveData>());
                        continue;
                    }

                    // Items that are not JObjects are round-tripped through JSON to coerce them
                    // into FacadeOperationSaveData.
                    string raw = JsonConvert.SerializeObject(item);
                    parsed.Add(JsonConvert.DeserializeObject<FacadeOperationSaveData>(raw));
                }
                return parsed;
            }

            if (rawSubs is IEnumerable<FacadeOperationSaveData> strongList)
                return strongList.ToList();

            return null;
        }

        /// <summary>
        /// Builds the key in the form "{building}_Zone{id}"; for building "Tower A" and zone 3 that
        /// gives "Tower A_Zone3". A blank building name or a negative zone id adds nothing.
        /// </summary>
        private static void AddZonePreviewKey(HashSet<string> keys, string buildingName, int zoneId)
        {
            if (keys == null)
                return;
            if (string.IsNullOrWhiteSpace(buildingName))
                return;
            if (zoneId < 0)
                return;

            keys.Add($"{buildingName}_Zone{zoneId}");
        }

        /// <summary>
        /// Converts top-level JObject values into dictionaries so that nested objects from JSON
        /// serialize the same way as ones built in code. Other values, including JArray, are kept
        /// as they are, and null input gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, object> NormalizeParamDictionary(Dictionary<string, object> source)
        {
            if (source == null)
                return new Dictionary<string, object>();

            var normalized = new Dictionary<string, object>(source.Count);
            foreach (var kvp in source)
            {
                if (kvp.Value is JObject jo)
                    normalized[kvp.Key] = jo.ToObject<Dictionary<string, object>>();
                else
                    normalized[kvp.Key] = kvp.Value;
            }
            return normalized;
        }

        /// <summary>
        /// Compares compact JSON text, which makes equality depend on representation. The same
        /// entries enumerated in a different key order compare unequal, and so do 1 and 1.0, which
        /// serialize as "1" and "1.0".
        /// </summary>
        private static bool AreParameterDictionariesEqual(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            string aJson = JsonConvert.SerializeObject(a ?? new Dictionary<string, object>(), Formatting.None);
            string bJson = JsonConvert.SerializeObject(b ?? new Dictionary<string, object>(), Formatting.None);
            return string.Equals(aJson, bJson, StringComparison.Ordinal);
        }

        /// <summary>
        /// The lists must match element by element, in order. Null counts as an empty list.
        /// </summary>
        private static bool AreGuidListsEqual(List<Guid> a, List<Guid> b)
        {
            var left = a ?? new List<Guid>();
            var right = b ?? new List<Guid>();
            if (left.Count != right.Count)
                return false;

            for (int i = 0; i < left.Count; i++)
            {
                if (left[i] != right[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Every zone of a building that changed structurally or was replaced is included; other
        /// buildings contribute only the zones the plan lists. The building list is copied before
        /// the walk.
        /// </summary>
        private static List<FacadeZoneView> BuildChangedFacadeZoneViews(
            RestorePlan plan,
            Facade.FacadeDesigner designer,
            HashSet<int> replacedBuildingIds)
        {
            var zoneViews = new List<FacadeZoneView>();
            if (plan == null || designer?.BuildingFacadeViews == null)
                return zoneViews;

            var buildingViews = new List<BuildingFacadeView>(designer.BuildingFacadeViews);
            for (int i = 0; i < buildingViews.Count; i++)
            {
                var buildingView = buildingViews[i];
                if (buildingView?.Model == null || buildingView.FacadeZoneViews == null)
                    continue;

                int buildingId = buildingView.Model.Id;
                if (plan.ChangedFacadeBuildingIds.Contains(buildingId) || (replacedBuildingIds != null && replacedBuildingIds.Contains(buildingId)))
                {
                    zoneViews.AddRange(buildingView.FacadeZoneViews.Where(z => z != null));
                    continue;
                }

                if (plan.ChangedFacadeZoneIdsByBuildingId.TryGetValue(buildingId, out var changedZoneIds) &&
                    changedZoneIds != null &&
                    changedZoneIds.Count > 0)
                {
                    for (int z = 0; z < buildingView.FacadeZoneViews.Count; z++)
                    {
                        var zoneView = buildingView.FacadeZoneViews[z];
                        if (zoneView?.Model != null && changedZoneIds.Contains(zoneView.Model.Id))
                            zoneViews.Add(zoneView);
                    }
                }
            }

            return zoneViews;
        }

        /// <summary>
        /// Massing buildings are matched by Id in the same way as facade buildings. Changed ones
        /// are patched in place when TryApplyMassingBuildingChangesInPlace succeeds and replaced
        /// otherwise. The map filled along the way records which composites need recomputing and
        /// from which operation. Those composites are computed in the background, their results
        /// applied on the UI thread, and the previews updated.
        /// </summary>
        private async Task<bool> TryApplySelectiveMassingHistoryRestoreAsync(
            RestorePlan plan,
            PluginData target,
            CancellationToken token)
        {
            var targetMassing = target?.MassingPluginData;
            var designer = MassingDesigner;
            if (targetMassing == null || designer == null)
                return false;

            var targetBuildings = targetMassing.Buildings ?? new List<BuildingSaveData>();
            var currentBuildings = designer.BuildingViews ?? new List<BuildingMassingView>();
            var existingById = new Dictionary<int, BuildingMassingView>();
            for (int i = 0; i < currentBuildings.Count; i++)
            {
                var view = currentBuildings[i];
                var model = view?.Model;
                if (model != null)
                    existingById[model.Id] = view;
            }

            var matched = new HashSet<int>();
            var removedBuildingIds = new HashSet<int>();
            var rebuilt = new List<BuildingMassingView>(targetBuildings.Count);
            bool changedUi = false;
            // A composite present in this map needs recomputing. A null value means rebuild from
            // the start, and an operation means rebuild from that operation onward.
            var rebuildFromByComposite = new Dictionary<CompositeOperationView, object>();

            for (int i = 0; i < targetBuildings.Count; i++)
            {
                var buildingSave = targetBuildings[i];
                if (buildingSave == null)
                    continue;

                bool updated = plan.ChangedMassingBuildingIds.Contains(buildingSave.Id);
                if (!updated && existingById.TryGetValue(buildingSave.Id, out var unchangedView) && unchangedView != null)
                {
                    rebuilt.Add(unchangedView);
                    existingById.Remove(buildingSave.Id);
                    continue;
                }

                if (updated && existingById.TryGetValue(buildingSave.Id, out var existingView) && existingView != null)
                {
                    // The failure reason is not used. A failed patch falls through to a full
                    // replacement of this building.
                    if (TryApplyMassingBuildingChangesInPlace(existingView, buildingSave, rebuildFromByComposite, out var failureReason))
                    {
                        rebuilt.Add(existingView);
                        existingById.Remove(buildingSave.Id);
                        continue;
                    }
                }

                if (existingById.TryGetValue(buildingSave.Id, out var replacedView) && replacedView != null)
                {
                    replacedView.TearDown();
                    existingById.Remove(buildingSave.Id);
                }

                var model = BuildingMassing.BuildingFromSaveData(buildingSave);
                // During a history restore _isRestoringHistory is set by the caller, so false is
                // passed here.
                bool clearUserData = !_isRestoringHistory;
                var restoredView = new BuildingMassingView(model, clearUserData);
                rebuilt.Add(restoredView);
                matched.Add(buildingSave.Id);
                changedUi = true;
            }

            foreach (var leftover in existingById.Values)
            {
                if (leftover == null)
                    continue;
                if (leftover.Model != null)
                    removedBuildingIds.Add(leftover.Model.Id);
                leftover.TearDown();
                changedUi = true;
            }

            designer.BuildingViews = rebuilt;

            // Only the building list is rebuilt; patched buildings refresh their own sections.
            if (changedUi)
                MassingPanel?.RebuildBuildingListOnly();

            // Recomputation covers the buildings the plan lists plus the newly built ones, and the
            // newly built ones are also passed as forced, so every composite with geometry is
            // solved.
            var changedBuildingIds = new HashSet<int>(plan.ChangedMassingBuildingIds);
            changedBuildingIds.UnionWith(matched);

            var massingsToSolve = BuildChangedMassingCompositeViews(
                designer,
                changedBuildingIds,
                matched,
                rebuildFromByComposite);
            if (massingsToSolve.Count > 0)
            {
                List<Tuple<CompositeOperationView, Core.Validation.MassingRebuildResult>> snapshots = null;
                // A copy is made so that the background loop iterates a fixed list.
                var massingsToSolveSnapshot = new List<Tuple<CompositeOperationView, object>>(massingsToSolve);

                await ActionRunner.RunAsync(
                    "History.SelectiveRestore.ComputeMassing",
                    _ =>
                    {
                        var computedSnapshots = new List<Tuple<CompositeOperationView, Core.Validation.MassingRebuildResult>>(massingsToSolveSnapshot.Count);
                        for (int i = 0; i < massingsToSolveSnapshot.Count; i++)
                        {
                            if (_.IsCancellationRequested || token.IsCancellationRequested)
                                break;

                            var opView = massingsToSolveSnapshot[i].Item1;
                            object rebuildFrom = massingsToSolveSnapshot[i].Item2;
                            // Views torn down during the restore are skipped here and again when
                            // results are applied, because a tear-down can happen between the two
                            // passes.
                            if (opView == null || opView.IsTornDown)
                                continue;

                            try
                            {
                                var result = opView.ComputeRebuild(rebuildFrom);
                                computedSnapshots.Add(Tuple.Create(opView, result));
                            }
                            catch
                            {
                                // Best-effort compute; direct view-level link/output reconcile below will rebuild outputs.
                            }
                        }

                        snapshots = computedSnapshots;
                        return Task.CompletedTask;
                    },
                    ActionRunOptionPresets.OtherBackgroundSilent()).ConfigureAwait(false);

                if (snapshots != null)
                {
                    await FormUiHelpers.InvokeOnUiThreadAsync(() =>
                    {
                        for (int i = 0; i < snapshots.Count; i++)
                        {
                            var opView = snapshots[i].Item1;
                            if (opView == null || opView.IsTornDown)
                                continue;
                            opView.ApplyRebuildResult(snapshots[i].Item2, false);
                        }
                    }, "FormUiHelpers.InvokeOnUiThreadAsync").ConfigureAwait(false);
                }
            }

            await FormUiHelpers.InvokeOnUiThreadAsync(() =>
            {
                // The preview is updated only for changed and removed building ids, and is not
                // persisted.
                designer.ApplyPreviewDelta(changedBuildingIds, removedBuildingIds, persistState: false);
            }, "FormUiHelpers.InvokeOnUiThreadAsync").ConfigureAwait(false);

            return true;
        }

        /// <summary>
        /// For each changed building, the podium and each tower are considered only if they have
        /// input or current breps. A composite is included when its building is forced or the map
        /// has an entry for it; the paired value is the map's start operation, or null. For
        /// example, a patched building with only a podium entry yields just (podium, startOp).
        /// </summary>
        private static List<Tuple<CompositeOperationView, object>> BuildChangedMassingCompositeViews(
            DetailedMassing.MassingDesigner designer,
            HashSet<int> changedBuildingIds,
            HashSet<int> forceFullSolveBuildingIds,
            Dictionary<CompositeOperationView, object> rebuildFromByComposite)
        {
            var massingViews = new List<Tuple<CompositeOperationView, object>>();
            if (designer?.BuildingViews == null || changedBuildingIds == null || changedBuildingIds.Count == 0)
                return massingViews;

            var buildings = new List<BuildingMassingView>(designer.BuildingViews);
            for (int i = 0; i < buildings.Count; i++)
            {
                var buildingView = buildings[i];
                if (buildingView?.Model == null)
                    continue;
                if (!changedBuildingIds.Contains(buildingView.Model.Id))
                    continue;

                var updatedMassingOnly = forceFullSolveBuildingIds != null && forceFullSolveBuildingIds.Contains(buildingView.Model.Id);

                if (buildingView.PodiumMassingView?.CompositeOperationView != null)
                {
                    var podiumView = buildingView.PodiumMassingView.CompositeOperationView;
                    var podium = buildingView.PodiumMassingView.Model;
                    bool podiumHasInputs = (podium?.InputBreps?.Count ?? 0) > 0;
                    bool podiumHasCurrentBreps = (podium?.CurrentBreps?.Count ?? 0) > 0;
                    if (podiumHasInputs || podiumHasCurrentBreps)
                    {
                        object rebuildFrom = null;
                        bool hasRebuildFrom = rebuildFromByComposite != null &&
                                              rebuildFromByComposite.TryGetValue(podiumView, out rebuildFrom);
                        if (updatedMassingOnly || hasRebuildFrom)
                            massingViews.Add(Tuple.Create(podiumView, rebuildFrom));
                    }
                }

                if (buildingView.TowerMassingViews == null)
                    continue;

                for (int t = 0; t < buildingView.TowerMassingViews.Count; t++)
                {
                    var towerView = buildingView.TowerMassingViews[t];
                    if (towerView?.CompositeOperationView == null)
                        continue;

                    var tower = towerView.Model;
                    bool towerHasInputs = (tower?.InputBreps?.Count ?? 0) > 0;
                    bool towerHasCurrentBreps = (tower?.CurrentBreps?.Count ?? 0) > 0;
                    if (!towerHasInputs && !towerHasCurrentBreps)
                        continue;

                    var compositeView = towerView.CompositeOperationView;

                    object rebuildFrom = null;
                    bool hasRebuildFrom = rebuildFromByComposite != null &&
                                          rebuildFromByComposite.TryGetValue(compositeView, out rebuildFrom);
                    if (!updatedMassingOnly && !hasRebuildFrom)
                        continue;

                    massingViews.Add(Tuple.Create(compositeView, rebuildFrom));
                }
            }

            return massingViews;
        }

        /// <summary>
        /// Patches one building in place: the podium is removed, added or patched, and towers are
        /// matched by Id, patched, added or removed, before the building's name and floor system
        /// are set. Any failure returns false with a reason, and the caller then replaces the whole
        /// building.
        /// </summary>
        private bool TryApplyMassingBuildingChangesInPlace(
            BuildingMassingView buildingView,
            BuildingSaveData targetSave,
            Dictionary<CompositeOperationView, object> rebuildFromByComposite,
            out string failureReason)
        {
            failureReason = null;
            if (buildingView?.Model == null || targetSave == null)
            {
                failureReason = "null building view/model/target";
                return false;
            }

            var existingBuilding = buildingView.Model;
            bool changedUi = false;

            // Floor height is saved in millimetres and converted to document units before the
            // comparison; 3000 in a metres document becomes 3.0.
            double targetFloorHeight = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(targetSave.FloorHeight);
            bool floorHeightChanged = !existingBuilding.FloorHeight.Equals(targetFloorHeight);

            var sanitizedTargetFloorSystem = FloorSystemDefinition.FromSaveData(targetSave.FloorSystem, targetSave.FloorHeight);
            string currentFloorSystemJson = JsonConvert.SerializeObject(FloorSystemDefinition.ToSaveData(existingBuilding.FloorSystem), Formatting.None);
            string targetFloorSystemJson = JsonConvert.SerializeObject(FloorSystemDefinition.ToSaveData(sanitizedTargetFloorSystem), Formatting.None);
            // Floor systems are compared as compact JSON of their save data. The target is first
            // sanitized through FloorSystemDefinition.FromSaveData.
            bool floorSystemChanged = !string.Equals(currentFloorSystemJson, targetFloorSystemJson, StringComparison.Ordinal);

            // When either the floor height or the floor system changed, this value is passed on as
            // forceFullRebuild, so the podium and every tower rebuild from their first operation.
            bool updateTowerMetadataOnly = floorHeightChanged || floorSystemChanged;

            var podiumSave = targetSave.PodiumSaveData;
            // When the target has no podium, an existing podium is detached from both the model
            // and the view before its view is torn down.
            if (podiumSave == null)
            {
                if (existingBuilding.PodiumMassing != null || buildingView.PodiumMassingView != null)
                {
                    var existingPodiumView = buildingView.PodiumMassingView;
                    buildingView.PodiumMassingView = null;
                    existingBuilding.PodiumMassing = null;
                    existingPodiumView?.TearDown();
                    changedUi = true;
                }
            }
            else if (existingBuilding.PodiumMassing == null)
            {
                // A newly added podium has no prior state, so its composite is registered with
                // null and rebuilds from the start.
                var restoredPodium = PodiumMassing.PodiumFromSaveData(podiumSave, existingBuilding);
                if (restoredPodium == null)
                {
                    failureReason = "podium: failed to create podium from save";
                    return false;
                }

                existingBuilding.PodiumMassing = restoredPodium;
                buildingView.PodiumMassingView = new MassingView(restoredPodium, buildingView);
                var podiumCompositeView = buildingView.PodiumMassingView?.CompositeOperationView;
                if (podiumCompositeView != null)
                    rebuildFromByComposite[podiumCompositeView] = null;
                changedUi = true;
            }
            else if (!TryApplyMassingChangesInPlace(
                existingBuilding.PodiumMassing,
                podiumSave,
                buildingView.PodiumMassingView?.CompositeOperationView,
                rebuildFromByComposite,
                updateTowerMetadataOnly,
                out var podiumFailure))
            {
                failureReason = "podium: " + podiumFailure;
                return false;
            }

            var targetTowers = targetSave.TowerSaveData ?? new List<TowerSaveData>();
            // ToDictionary throws if two existing towers share an Id.
            var existingTowerById = (existingBuilding.TowerMassing ?? new List<TowerMassing>())
                .Where(t => t != null)
                .ToDictionary(t => t.Id, t => t);

            var existingTowerViews = buildingView.TowerMassingViews ?? new List<MassingView>();
            var existingTowerViewById = new Dictionary<int, MassingView>();
            for (int i = 0; i < existingTowerViews.Count; i++)
            {
                var tv = existingTowerViews[i];
                if (tv?.Model is TowerMassing tm)
                    existingTowerViewById[tm.Id] = tv;
            }

            var rebuiltTowerList = new List<TowerMassing>(targetTowers.Count);
            var rebuiltTowerViews = new List<MassingView>(targetTowers.Count);
            // Holds every tower Id in the target, so no tower whose Id is still wanted is torn
            // down below.
            var matchedTowerIds = new HashSet<int>(targetTowers.Where(t => t != null).Select(t => t.Id));

            for (int i = 0; i < targetTowers.Count; i++)
            {
                var towerSave = targetTowers[i];
                if (towerSave == null)
                {
                    failureReason = $"tower target null at index={i}";
                    return false;
                }

                if (existingTowerById.TryGetValue(towerSave.Id, out var existingTower))
                {
                    // An existing tower without a view gets a new view, and is then patched like
                    // any other tower.
                    if (!existingTowerViewById.TryGetValue(towerSave.Id, out var existingTowerView) || existingTowerView == null)
                    {
                        existingTowerView = new MassingView(existingTower, buildingView);
                        changedUi = true;
                    }
                    if (!TryApplyMassingChangesInPlace(
                        existingTower,
                        towerSave,
                        existingTowerView.CompositeOperationView,
                        rebuildFromByComposite,
                        updateTowerMetadataOnly,
                        out var towerFailure))
                    {
                        failureReason = $"tower {towerSave.Id}: " + towerFailure;
                        return false;
                    }
                    rebuiltTowerList.Add(existingTower);
                    rebuiltTowerViews.Add(existingTowerView);
                    existingTowerById.Remove(towerSave.Id);
                    existingTowerViewById.Remove(towerSave.Id);
                    continue;
                }

                // A tower that is new in the target is built from save data and registered for a
                // full rebuild.
                var restoredTower = TowerMassing.TowerFromSaveData(towerSave, existingBuilding);
                if (restoredTower == null)
                {
                    failureReason = $"tower {towerSave.Id}: failed to create tower from save";
                    return false;
                }

                var towerView = new MassingView(restoredTower, buildingView);
                rebuiltTowerList.Add(restoredTower);
                rebuiltTowerViews.Add(towerView);

                var towerCompositeView = towerView.CompositeOperationView;
                if (towerCompositeView != null)
                    rebuildFromByComposite[towerCompositeView] = null;
                changedUi = true;
            }

            // Views and models still left in the dictionaries are absent from the target and are
            // torn down.
            foreach (var leftoverView in existingTowerViewById.Values)
            {
                leftoverView?.TearDown();
                changedUi = true;
            }

            foreach (var leftoverTower in existingTowerById.Values)
            {
                if (leftoverTower == null)
                    continue;
                if (matchedTowerIds.Contains(leftoverTower.Id))
                    continue;
                leftoverTower.TearDown();
                changedUi = true;
            }

            // The rebuilt tower lists are committed only after every tower succeeded, so an early
            // false return leaves the building's tower list as it was.
            existingBuilding.SetTowers(rebuiltTowerList);
            buildingView.TowerMassingViews = rebuiltTowerViews;

            existingBuilding.Name = targetSave.Name;
            existingBuilding.FloorSystem = sanitizedTargetFloorSystem;
            existingBuilding.ComputeHasIssue();

            // The section is rebuilt only when its structure changed, but its status is refreshed
            // every time.
            if (changedUi)
            {
                buildingView.Section?.MarkContentDirty();
                buildingView.Section?.Rebuild();
            }
            buildingView.Section?.UpdateStatusFromModel();
            return true;
        }
        private static bool TryResolveInputBreps(List<Guid> inputGuids, out List<Brep> inputBreps)
        {
            return TryResolveInputBreps(inputGuids, RhinoDoc.ActiveDoc, out inputBreps);
        }

        /// <summary>
        /// Unknown ids are skipped. Breps are duplicated, extrusions converted, and any other
        /// geometry stands in as its accurate bounding-box brep. For example, three ids with one
        /// deleted object yield two breps and true; the result is false only when nothing resolved.
        /// </summary>
        private static bool TryResolveInputBreps(List<Guid> inputGuids, RhinoDoc doc, out List<Brep> inputBreps)
        {
            inputBreps = new List<Brep>();
            var ids = inputGuids ?? new List<Guid>();
            if (doc == null)
                return false;
            for (int i = 0; i < ids.Count; i++)
            {
                var obj = doc.Objects.FindId(ids[i]);
                if (obj == null)
                    continue;

                if (obj.Geometry is Brep brep)
                {
                    inputBreps.Add(brep.DuplicateBrep());
                    continue;
                }

                if (obj.Geometry is Extrusion ext)
                {
                    inputBreps.Add(ext.ToBrep());
                    continue;
                }

                // Some source geometry (e.g. meshes) are not guaranteed Breps.
                inputBreps.Add(obj.Geometry.GetBoundingBox(true).ToBrep());
            }
            return inputBreps.Count > 0;
        }

        /// <summary>
        /// Applies one podium's or tower's saved state to the live model and records how far back
        /// its composite must rebuild. A change to inputs, heights or floor assignments forces a
        /// rebuild from the start. Otherwise the rebuild starts at the first operation whose phase
        /// or parameters changed. A different operation structure replaces the whole operation
        /// list.
        /// </summary>
        private static bool TryApplyMassingChangesInPlace(
            Massing existing,
            MassingSaveData targetSave,
            CompositeOperationView compositeView,
            Dictionary<CompositeOperationView, object> rebuildFromByComposite,
            bool forceFullRebuild,
            out string failureReason)
        {
            failureReason = null;
            if (existing == null || targetSave == null || compositeView == null)
            {
                failureReason = "null massing/target/compositeView";
                return false;
            }

            bool changedAnything = false;
            bool changedFloorSystem = forceFullRebuild;


            // Target operations of type FloorHeightsOperation are dropped before any comparison
            // with the existing operations.
            var targetOps = (targetSave.OperationSaveData ?? new List<OperationSaveData>())
                .Where(op => op != null && !string.Equals(op.Type, "FloorHeightsOperation", StringComparison.Ordinal))
                .ToList();


            var targetFloorAssignments = Massing.FloorAssignmentsFromSaveData(targetSave.FloorAssignments);
            bool targetUseStoreyHeightOverride = targetSave.UseStoreyHeightOverride;
            // A negative storey count becomes 0. Storey heights are converted from millimetres,
            // and a non-positive height becomes 0.
            int targetOverrideStoreyCount = Math.Max(0, targetSave.OverrideStoreyCount);
            double targetStandardStoreyHeight = targetSave.StandardStoreyHeight > 0
                ? DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(targetSave.StandardStoreyHeight)
                : 0.0;
            bool targetDoubleHeightLobby = targetSave.DoubleHeightLobby;
            bool targetDoubleHeightMechanical = targetSave.DoubleHeightMechanical;
            bool targetUseInputGeometryHeightOverride = targetSave.UseInputGeometryHeightOverride;
            double targetInputGeometryHeightOverride = DocumentUnitUtils.ConvertMillimetersToActiveDocumentUnits(targetSave.InputGeometryHeightOverride);
            // A storey override implies a geometry height override of count × storey height; for
            // example 10 storeys of 3.5 give 35.
            if (targetUseStoreyHeightOverride && targetOverrideStoreyCount > 0 && targetStandardStoreyHeight > 0.0)
            {
                targetUseInputGeometryHeightOverride = true;
                targetInputGeometryHeightOverride = targetOverrideStoreyCount * targetStandardStoreyHeight;
            }
            // When the target has no storey settings at all, the existing storey fields are left
            // unchanged instead of being reset.
            bool targetUsesGeometryHeight =
                targetUseStoreyHeightOverride ||
                targetOverrideStoreyCount > 0 ||
                targetStandardStoreyHeight > 0.0;

            // Inputs are compared as sets. When they differ, the breps are resolved from the
            // active document, and finding none makes the patch fail.
            if (!AreGuidSetsEqual(existing.InputBrepGuids, targetSave.InputBrepGuids))
            {
                if (!TryResolveInputBreps(targetSave.InputBrepGuids, out var inputBreps))
                {
                    failureReason = "input guid set mismatch and could not resolve input breps";
                    return false;
                }
                existing.ConstructInputs(inputBreps, targetSave.InputBrepGuids ?? new List<Guid>());
                changedFloorSystem = true;
                changedAnything = true;
            }

            if (existing.DoubleHeightLobby != targetDoubleHeightLobby || existing.DoubleHeightMechanical != targetDoubleHeightMechanical)
            {
                existing.DoubleHeightLobby = targetDoubleHeightLobby;
                existing.DoubleHeightMechanical = targetDoubleHeightMechanical;
                changedFloorSystem = true;
                changedAnything = true;
            }

            if (targetUsesGeometryHeight)
            {
                if (existing.UseStoreyHeightOverride != targetUseStoreyHeightOverride ||
                    existing.OverrideStoreyCount != targetOverrideStoreyCount ||
                    Math.Abs(existing.StandardStoreyHeight - targetStandardStoreyHeight) > 1e-9)
                {
                    existing.UseStoreyHeightOverride = targetUseStoreyHeightOverride;
                    existing.OverrideStoreyCount = targetOverrideStoreyCount;
                    existing.StandardStoreyHeight = targetStandardStoreyHeight;
                    changedFloorSystem = true;
                    changedAnything = true;
                }
            }

            if (existing.UseInputGeometryHeightOverride != targetUseInputGeometryHeightOverride ||
                Math.Abs(existing.InputGeometryHeightOverride - targetInputGeometryHeightOverride) > 1e-9)
            {
                existing.UseInputGeometryHeightOverride = targetUseInputGeometryHeightOverride;
                existing.InputGeometryHeightOverride = targetInputGeometryHeightOverride;
                changedFloorSystem = true;
                changedAnything = true;
            }

            // Floor assignments are compared through their serialized save form, the same way the
            // floor system is compared.
            string existingFloorAssignmentsJson = JsonConvert.SerializeObject(Massing.FloorAssignmentsToSaveData(existing.FloorAssignments), Formatting.None);
            string targetFloorAssignmentsJson = JsonConvert.SerializeObject(Massing.FloorAssignmentsToSaveData(targetFloorAssignments), Formatting.None);
            if (!string.Equals(existingFloorAssignmentsJson, targetFloorAssignmentsJson, StringComparison.Ordinal))
            {
                existing.FloorAssignments = targetFloorAssignments;
                changedFloorSystem = true;
                changedAnything = true;
            }

            var existingOps = existing.MassingCompositeOperation?.Operations ?? new List<MassingOperation>();
            // A different operation count or type sequence replaces every operation and forces a
            // full rebuild. The method then returns early, skipping the per-operation parameter
            // diff.
            if (existingOps.Count != targetOps.Count || !DoMassingOperationTypesMatch(existingOps, targetOps))
            {
                if (!TryReplaceMassingOperationsInPlace(compositeView, targetOps, out var replaceFailure))
                {
                    failureReason = replaceFailure ?? $"operation structure mismatch existing={existingOps.Count} target={targetOps.Count}";
                    return false;
                }

                existing.Name = targetSave.Name;
                existing.LastSplitDirection = targetSave.LastSplitDirection;
                rebuildFromByComposite[compositeView] = null;
                return true;
            }

            // Tracks the earliest changed operation in list order. For operations [A, B, C] with
            // only B's parameters changed, the composite is later registered to rebuild from B.
            MassingOperation firstChangedOperation = null;
            for (int i = 0; i < targetOps.Count; i++)
            {
                var existingOp = existingOps[i];
                var targetOpSave = targetOps[i];
                if (existingOp == null || targetOpSave == null)
                {
                    failureReason = $"null operation at index={i}";
                    return false;
                }

                if (!string.Equals(existingOp.GetType().Name, targetOpSave.Type, StringComparison.Ordinal))
                {
                    failureReason = $"operation type mismatch at index={i} existing={existingOp.GetType().Name} target={targetOpSave.Type}";
                    return false;
                }

                var existingOpSave = OperationFactory.OperationToSaveData(existingOp);
                var targetPhase = targetOpSave?.Phase ?? string.Empty;
                // Phases are compared ignoring case and applied only when the target phase parses
                // as a MassingOperationPhase value.
                bool phaseChanged = !string.Equals(existingOpSave?.Phase ?? string.Empty, targetPhase, StringComparison.OrdinalIgnoreCase);
                if (phaseChanged && Enum.TryParse<MassingOperationPhase>(targetPhase, true, out var parsedPhase))
                {
                    existingOp.Phase = parsedPhase;
                    if (firstChangedOperation == null)
                        firstChangedOperation = existingOp;
                    changedAnything = true;
                }

                var currentParamsJson = NormalizeParamDictionary(existingOpSave?.Parameters);
                var targetParamsJson = NormalizeParamDictionary(targetOpSave.Parameters);
                if (!AreParameterDictionariesEqual(currentParamsJson, targetParamsJson))
                {
                    existingOp.FromSaveData(targetParamsJson);
                    if (firstChangedOperation == null)
                        firstChangedOperation = existingOp;
                    changedAnything = true;
                }
            }

            existing.Name = targetSave.Name;
            existing.LastSplitDirection = targetSave.LastSplitDirection;

            // Priority order: a height, input or floor change rebuilds from the start; otherwise
            // the rebuild starts at the first changed operation; any remaining change also
            // rebuilds from the start. With no change, nothing is registered and the composite is
            // not recomputed unless its building is forced.
            if (changedFloorSystem)
            {
                rebuildFromByComposite[compositeView] = null;
            }
            else if (firstChangedOperation != null)
            {
                rebuildFromByComposite[compositeView] = firstChangedOperation;
            }
            else if (changedAnything)
            {
                rebuildFromByComposite[compositeView] = null;
            }

            return true;
        }

        /// <summary>
        /// Compares types position by position, using runtime class names against the saved Type
        /// strings. Null on either side means no match.
        /// </summary>
        private static bool DoMassingOperationTypesMatch(List<MassingOperation> existingOps, List<OperationSaveData> targetOps)
        {
            if (existingOps == null || targetOps == null)
                return false;
            if (existingOps.Count != targetOps.Count)
                return false;

            for (int i = 0; i < targetOps.Count; i++)
            {
                var existingOp = existingOps[i];
                var targetOp = targetOps[i];
                if (existingOp == null || targetOp == null)
                    return false;
                if (!string.Equals(existingOp.GetType().Name, targetOp.Type, StringComparison.Ordinal))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The replacement composite is built completely before the view is touched, so a null save
        /// entry or an operation the factory cannot create aborts the replacement without changing
        /// the view.
        /// </summary>
        private static bool TryReplaceMassingOperationsInPlace(
            CompositeOperationView compositeView,
            List<OperationSaveData> targetOps,
            out string failureReason)
        {
            failureReason = null;
            if (compositeView?.CompositeOperation == null)
            {
                failureReason = "composite view missing";
                return false;
            }

            var compositeOp = new MassingCompositeOperation();
            var safeTargetOps = targetOps ?? new List<OperationSaveData>();
            for (int i = 0; i < safeTargetOps.Count; i++)
            {
                var targetOpSave = safeTargetOps[i];
                if (targetOpSave == null)
                {
                    failureReason = $"target operation null at index={i}";
                    return false;
                }

                NormalizeParamDictionary(targetOpSave.Parameters);

                var restoredOp = OperationFactory.OperationFromSaveData(targetOpSave);
                if (restoredOp == null)
                {
                    failureReason = $"failed to create operation at index={i} type={targetOpSave.Type}";
                    return false;
                }

                compositeOp.Operations.Add(restoredOp);
            }

            if (!MassingCompositeApplyHelpers.ReplaceOperations(compositeView, compositeOp))
            {
                failureReason = "failed to replace operation views";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares contents regardless of order. Duplicates are only partly seen: [a, a, b]
        /// against [a, b, b] passes the count check and has equal sets, so it returns true.
        /// </summary>
        private static bool AreGuidSetsEqual(List<Guid> a, List<Guid> b)
        {
            var left = a ?? new List<Guid>();
            var right = b ?? new List<Guid>();
            if (left.Count != right.Count)
                return false;

            var leftSet = new HashSet<Guid>(left);
            return leftSet.SetEquals(right);
        }

        /// <summary>
        /// Forwards every layer table event to both designers and then to the layer helper.
        /// </summary>
        private void OnLayerTableEvent(object sender, EventArgs e)
        {
            MassingDesigner?.OnLayerTableEvent(sender, e);
            FacadeDesigner?.OnLayerTableEvent(sender, e);
            LayerUtils?.onTableEvent(sender, e);
        }

        /// <summary>
        /// ExpectedSerial ties the work to one document, so it is discarded after a switch. DueUtc
        /// delays it, and Attempt counts re-queues, which are capped at 6.
        /// </summary>
        private sealed class PendingPostLoadFacadeSolve
        {
            public uint ExpectedSerial { get; set; }
            public DateTime DueUtc { get; set; }
            public int Attempt { get; set; }
        }

        private sealed class PendingStartupUiRefresh
        {
            public uint ExpectedSerial { get; set; }
            public DateTime DueUtc { get; set; }
        }

        private void QueuePostLoadFacadeSolve(RhinoDoc doc, int delayMs = 150, int attempt = 0)
        {
        }

        private const bool DisableAutomaticPostLoadFacadeSolve = true;

        /// <summary>
        /// The pending entry is taken under the lock only once it is due. Processing stops if the
        /// document changed or the facade designer is gone. Inputs are rebound and managed preview
        /// objects re-indexed, and if that re-index found objects while zones exist, no solve is
        /// needed. Otherwise a coalesced load solve runs, and a later check re-queues it.
        /// </summary>
        private void ProcessPendingPostLoadFacadeSolve()
        {
            PendingPostLoadFacadeSolve pending = null;
            lock (_postLoadFacadeSolveLock)
            {
                if (_pendingPostLoadFacadeSolve == null)
                    return;
                // An entry that is not yet due stays in the slot, and a later Idle pass picks it
                // up.
                if (_pendingPostLoadFacadeSolve.DueUtc > DateTime.UtcNow)
                    return;

                pending = _pendingPostLoadFacadeSolve;
                _pendingPostLoadFacadeSolve = null;
            }

            RhinoDoc current = ActiveOrCurrentDocument;
            try
            {
                if (current == null || current.RuntimeSerialNumber != pending.ExpectedSerial)
                    return;
                if (FacadeDesigner == null)
                    return;

                FacadeDesigner.RebindMissingZoneInputsFromDocument(current);
                FacadeLoadSnapshot beforeSolve = BuildFacadeLoadSnapshot(true);
                // A positive re-index count with zones present means the document already holds
                // the solved previews, so the solve is skipped.
                if (FacadeDesigner.ReindexManagedPreviewObjectsFromDocument(current, true) > 0 && beforeSolve.ZoneCount > 0)
                    return;

                // With the CoalesceLatest policy, repeated load solves collapse into the newest
                // one instead of queueing up.
                _ = ActionRunner.RunAsync(
                    "FacadeDesigner.PerformOperations.Load",
                    token => FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                        "FacadeDesigner.PerformOperations.Load.Queued",
                        FacadeActionRunHelpers.BuildFacadeDesignerActionKey("PerformOperations.Load"),
                        DocumentActionDuplicatePolicy.CoalesceLatest,
                        queueToken => FacadeDesigner.PerformOperationsAsync(true, queueToken),
                        false,
                        null),
                    ActionRunOptionPresets.OtherBackgroundSilent())
                    .ContinueWith(task =>
                    {
                        RhinoApp.InvokeOnUiThread(() =>
                        {
                            try
                            {
                                FacadeLoadSnapshot afterSolve = BuildFacadeLoadSnapshot(true);
                                // Re-queued with 350 ms delay when zones reference input GUIDs but
                                // none has resolved inputs yet. For example, attempt 5 re-queues
                                // as attempt 6, and attempt 6 stops.
                                if (afterSolve.ZoneCount > 0 && afterSolve.ZoneWithInputGuids > 0 && afterSolve.ZoneWithInputs == 0 && pending.Attempt < 6)
                                    QueuePostLoadFacadeSolve(current, 350, pending.Attempt + 1);
                            }
                            catch (Exception ex)
                            {
                                CrashReporter.TryWriteReport("RhPlugin.QueuePostLoadFacadeSolve.ContinuationUi", ex, ActionRunOptionPresets.EtoUi());
                            }
                        });
                    });
            }
            catch (Exception ex)
            {
                CrashReporter.TryWriteReport("RhPlugin.QueuePostLoadFacadeSolve.IdleDispatch", ex, ActionRunOptionPresets.EtoUi());
            }
        }

        /// <summary>
        /// Replaces any earlier request. The delay is at least 1 ms and defaults to 600, and the
        /// request is tied to this document's serial.
        /// </summary>
        private void QueueStartupUiRefresh(RhinoDoc doc, int delayMs = 600)
        {
            if (doc == null)
                return;

            lock (_pendingStartupUiRefreshLock)
            {
                _pendingStartupUiRefresh = new PendingStartupUiRefresh
                {
                    ExpectedSerial = doc.RuntimeSerialNumber,
                    DueUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(1, delayMs))
                };
            }
        }

        /// <summary>
        /// The slot is taken once due. The work runs only if the same document is still current and
        /// fully initialized, with no initialization or tear-down in progress. It then upgrades
        /// section titles, updates both forms and keeps the massing conduit hidden on tab 1.
        /// </summary>
        private void ProcessPendingStartupUiRefresh()
        {
            PendingStartupUiRefresh pending = null;
            lock (_pendingStartupUiRefreshLock)
            {
                if (_pendingStartupUiRefresh == null)
                    return;
                if (_pendingStartupUiRefresh.DueUtc > DateTime.UtcNow)
                    return;

                pending = _pendingStartupUiRefresh;
                _pendingStartupUiRefresh = null;
            }

            RhinoDoc current = ActiveOrCurrentDocument;
            try
            {
                if (current == null || current.RuntimeSerialNumber != pending.ExpectedSerial)
                    return;
                if (!_isDocInitialized || _isInitializingDoc || _isTearingDown)
                    return;

                UpgradeDynamicUiSectionTitlesAfterStartup();

                MassingPanel?.UpdateForm();
                FacadeForm?.UpdateForm();
                if (UnifiedMassingPanel?.Tabs?.SelectedIndex == 1) MassingDesigner?.Conduit?.Hide();
            }
            catch (Exception ex)
            {
                CrashReporter.TryWriteReport("RhPlugin.StartupUiRefresh", ex, ActionRunOptionPresets.EtoUi());
            }
        }

        /// <summary>
        /// Visits every massing building, podium and tower section and every facade building, zone
        /// and subview section, and returns how many title controls were upgraded. The lists are
        /// copied before walking.
        /// </summary>
        private int UpgradeDynamicUiSectionTitlesAfterStartup()
        {
            int upgraded = 0;

            var massingDesigner = MassingDesigner;
            if (massingDesigner?.BuildingViews != null)
            {
                var buildingViews = new List<BuildingMassingView>(massingDesigner.BuildingViews);
                for (int i = 0; i < buildingViews.Count; i++)
                {
                    var building = buildingViews[i];
                    upgraded += UpgradeSectionTitle(building?.Section);
                    upgraded += UpgradeSectionTitle(building?.PodiumMassingView?.Section);

                    var towers = building?.TowerMassingViews;
                    if (towers != null)
                    {
                        for (int t = 0; t < towers.Count; t++)
                            upgraded += UpgradeSectionTitle(towers[t]?.Section);
                    }
                }
            }

            var facadeDesigner = FacadeDesigner;
            if (facadeDesigner?.BuildingFacadeViews != null)
            {
                var buildingFacadeViews = new List<BuildingFacadeView>(facadeDesigner.BuildingFacadeViews);
                for (int i = 0; i < buildingFacadeViews.Count; i++)
                {
                    var building = buildingFacadeViews[i];
                    upgraded += UpgradeSectionTitle(building?.Section);

                    var zones = building?.FacadeZoneViews;
                    if (zones == null)
                        continue;

                    for (int z = 0; z < zones.Count; z++)
                    {
                        var zone = zones[z];
                        upgraded += UpgradeSectionTitle(zone?.Section);
                        upgraded += UpgradeSectionTitle(zone?.PlateSubview?.Section);
                        upgraded += UpgradeSectionTitle(zone?.GlazingSubview?.Section);
                        upgraded += UpgradeSectionTitle(zone?.OffsetSubview?.Section);
                    }
                }
            }

            return upgraded;
        }

        private static int UpgradeSectionTitle(DynamicUISection section)
        {
            if (section == null)
                return 0;
            // Counts 1 only when the section actually replaced its title control.
            return section.UpgradeTitleControlToTextBoxIfNeeded() ? 1 : 0;
        }

        private void _onDocOpen(object sender, EventArgs e)
        {
            IsInitialized = false;

            foreach (var panel in Panels.GetOpenPanelIds())
            {
                if (panel == GarriZo.Rh.Forms.UnifiedForm.Guid)
                {
                    ReleaseConsole.WriteLine(@"initializing GarriZo panel on doc open");
                    
                    RhinoApp.Idle += CheckServer;
                }
            }
        }
        /// <summary>
        /// Marked async void and driven by Idle. It unsubscribes itself first, so each subscription
        /// runs at most once. Under the bypass, or after an earlier valid server check, it goes
        /// straight to initialization. Otherwise it pings the server, confirms any restored
        /// session, and initializes the document when the token is valid. Nothing awaits it, so
        /// every exception is caught here.
        /// </summary>
        public async void CheckServer(object sender, EventArgs e)
        {
            RhinoApp.Idle -= Instance.CheckServer;

            try
            {
                RhinoDoc activeDoc = ActiveOrCurrentDocument;

                if (_isLicenseBypassEnabledForTesting)
                {
                    RaiseLicenseStateChanged();
                    if (CanInitializeForDoc(activeDoc))
                        InitializeForDoc(activeDoc, "Testing license bypass");
                    return;
                }

                if (PluginState.ServerChecked && PluginState.ServerValid)
                {
                    ReleaseConsole.WriteLine("Server already checked. GarriZo is valid.");
                    RaiseLicenseStateChanged();

                    if (CanInitializeForDoc(activeDoc))
                        InitializeForDoc(activeDoc, "ServerCheck finished");
                    return;
                }

                // Pings the license server root; the outcome is stored in PluginState whether it
                // succeeds or fails.
                var result = await HttpHelpers.TestRootAsync();

                PluginState.ServerChecked = true;
                PluginState.ServerResult = result;
                // A failed ping starts or extends the outage, but the method keeps going so that a
                // restored session can still be judged under the grace rules.
                if (!result.Success)
                    MarkLicenseServerUnavailable();

                if (LicenseToken != null && _restoredLicensePendingValidation)
                {
                    var restoreValidation = await _licenseAuthService.ValidateSessionAsync(LicenseToken, CancellationToken.None);
                    if (restoreValidation == true)
                    {
                        MarkLicenseServerHealthy();
                        _restoredLicensePendingValidation = false;
                        PersistLicenseSession();
                        RaiseLicenseStateChanged();
                    }
                    else if (restoreValidation == false)
                    {
                        // With no free seat, the restored session is kept but stays pending, so
                        // HasValidLicenseToken remains false and the panel is notified without
                        // anything being invalidated.
                        if (string.Equals(_licenseAuthService.LastValidationErrorCode, "no_seats_available", StringComparison.OrdinalIgnoreCase))
                        {
                            RaiseLicenseStateChanged();
                            return;
                        }

                        HandleLicenseInvalid("Stored license session expired");
                        return;
                    }
                    else
                    {
                        // Transient outage/timeout: keep persisted session and retry after grace-aware checks in later use.
                        return;
                    }
                }

                // A null or unconfirmed token skips initialization here, and the panel stays in
                // its signed-out state.
                if (HasValidLicenseToken)
                {
                    RaiseLicenseStateChanged();
                    if (CanInitializeForDoc(activeDoc))
                        InitializeForDoc(activeDoc, "ServerCheck finished");
                }
            }
            catch (HttpRequestException)
            {
                MarkLicenseServerUnavailable();
                RaiseLicenseStateChanged();
            }
            catch (TaskCanceledException)
            {
                MarkLicenseServerUnavailable();
                RaiseLicenseStateChanged();
            }
            catch (Exception ex)
            {
                ReleaseConsole.WriteLine("License startup check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries three sources in order: the informational version with everything from the first
        /// '+' dropped, then the file's product version, then the assembly version. "?" is returned
        /// when all are missing.
        /// </summary>
        private static string GetPluginVersion()
        {
            var asm = typeof(GarriZoPlugin).Assembly;
            string informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
                return informational.Split('+')[0];

            var fileInfo = FileVersionInfo.GetVersionInfo(asm.Location);
            if (!string.IsNullOrWhiteSpace(fileInfo.ProductVersion))
                return fileInfo.ProductVersion;

            return asm.GetName().Version?.ToString() ?? "?";
        }

        /// <summary>
        /// On each Idle pass, the method processes the pending queues and then watches the active
        /// document's model units. The first observation of a new serial only records a baseline,
        /// and a later difference for the same serial triggers the unit conversion. Nothing runs
        /// during shutdown, document transitions, initialization or tear-down.
        /// </summary>
        private void OnDocumentUnitMonitorIdle(object sender, EventArgs e)
        {
            if (IsRhinoShuttingDown || IsDocumentTransitionInProgress || _isInitializingDoc || _isTearingDown)
                return;

            ProcessPendingPostLoadFacadeSolve();
            ProcessPendingStartupUiRefresh();

            RhinoDoc activeDoc = ActiveOrCurrentDocument;
            if (activeDoc == null)
            {
                // With no document, the baseline resets, so the next document starts from a fresh
                // observation.
                _lastObservedUnitDocSerial = 0;
                _lastObservedModelUnitSystem = UnitSystem.Unset;
                return;
            }

            uint activeDocSerial = activeDoc.RuntimeSerialNumber;
            UnitSystem activeUnitSystem = activeDoc.ModelUnitSystem;
            // Switching between a millimetre document and a metre document only records the new
            // baseline, so it is not mistaken for a unit change.
            if (_lastObservedUnitDocSerial != activeDocSerial)
            {
                _lastObservedUnitDocSerial = activeDocSerial;
                _lastObservedModelUnitSystem = activeUnitSystem;
                return;
            }

            if (_lastObservedModelUnitSystem == activeUnitSystem)
                return;

            UnitSystem previousUnitSystem = _lastObservedModelUnitSystem;
            _lastObservedModelUnitSystem = activeUnitSystem;
            HandleActiveDocumentUnitSystemChanged(activeDoc, previousUnitSystem, activeUnitSystem);
        }

        /// <summary>
        /// Runs when Rhino rescales the document for new units, and only for the bound, initialized
        /// document. It starts link protection before the geometry moves. The Idle monitor later
        /// notices the changed units and does the conversion.
        /// </summary>
        private void OnUnitsChangedWithScaling(object sender, UnitsChangedWithScalingEventArgs e)
        {
            if (IsRhinoShuttingDown || IsDocumentTransitionInProgress || _isInitializingDoc || _isTearingDown)
                return;

            RhinoDoc doc = e?.Document ?? ActiveOrCurrentDocument;
            if (doc == null || !_isDocInitialized || DocumentSerialNumber != doc.RuntimeSerialNumber)
                return;

            // Protect facade links before Rhino scales the document geometry.
            BeginUnitChangeFacadeLinkProtection();
        }

        /// <summary>
        /// Any earlier protection is disposed, with errors ignored, and a new one is requested from
        /// the facade designer; it is null when no designer exists. The version bump makes any
        /// pending release task for the earlier protection stand down.
        /// </summary>
        private void BeginUnitChangeFacadeLinkProtection()
        {
            try
            {
                _unitChangeFacadeLinkProtection?.Dispose();
            }
            catch
            {
                // Best effort only.
            }

            _unitChangeFacadeLinkProtection = FacadeDesigner?.BeginTransientLinkProtection();
            Interlocked.Increment(ref _unitChangeFacadeLinkProtectionVersion);
        }

        /// <summary>
        /// The version is captured now. A background task polls every 100 ms, up to 100 times
        /// (about ten seconds), while the facade reports busy. It exits without releasing if a
        /// newer protection was started meanwhile. The final exchange keeps it from disposing twice
        /// alongside TearDownDocument.
        /// </summary>
        private void ReleaseUnitChangeFacadeLinkProtectionWhenFacadeIdle()
        {
            int version = Volatile.Read(ref _unitChangeFacadeLinkProtectionVersion);
            _ = Task.Run(async () =>
            {
                for (int i = 0; i < 100; i++)
                {
                    await Task.Delay(100).ConfigureAwait(false);
                    if (version != Volatile.Read(ref _unitChangeFacadeLinkProtectionVersion))
                        return;

                    FacadeDesigner facadeDesigner = FacadeDesigner;
                    if (facadeDesigner == null || !facadeDesigner.IsFacadeBusy)
                        break;
                }

                if (version != Volatile.Read(ref _unitChangeFacadeLinkProtectionVersion))
                    return;

                Interlocked.Exchange(ref _unitChangeFacadeLinkProtection, null)?.Dispose();
            });
        }

        /// <summary>
        /// Ignores unbound documents and an Unset previous unit system. It starts link protection,
        /// refreshes inputs and converts stored dimensions right away, then leaves the UI refresh
        /// and re-solve to a UI-thread callback. The release of the protection is scheduled at the
        /// end.
        /// </summary>
        private void HandleActiveDocumentUnitSystemChanged(RhinoDoc doc, UnitSystem previousUnitSystem, UnitSystem currentUnitSystem)
        {
            if (!_isDocInitialized || doc == null || DocumentSerialNumber != doc.RuntimeSerialNumber)
                return;

            if (previousUnitSystem == UnitSystem.Unset || previousUnitSystem == currentUnitSystem)
                return;

            BeginUnitChangeFacadeLinkProtection();

            // Refresh live inputs from the active document first so input bindings no longer
            // rely on the identity of stale cached breps/geometry instances.
            RefreshLiveInputsFromDocument(doc);

            // Convert stored numeric model dimensions BEFORE refreshing the UI, so spinner
            // values are read from already-converted model state.
            ConvertRuntimeModelDimensionsForUnitSystemChange(previousUnitSystem, currentUnitSystem);

            // Important: let Rhino finish its own unit conversion before we re-read
            // document geometry and update Mass form / configured External Geometry UI.
            RhinoApp.InvokeOnUiThread(() =>
            {
                // The callback runs later, so it checks again that the same document is still
                // bound and initialized before doing anything.
                if (!_isDocInitialized || !ReferenceEquals(doc, ActiveOrCurrentDocument))
                    return;

                // Update all visible numeric controls from model state after Rhino has finished
                // with its own unit conversion pass, but before any follow-up recomputation.
                RefreshDisplayedParameterValuesForUnitSystemChange();

                MassingPanel?.UpdateForm();
                FacadeForm?.UpdateForm();
                if (UnifiedMassingPanel?.Tabs?.SelectedIndex == 1) MassingDesigner?.Conduit?.Hide();

                // Recompute only after the conversion pass and refreshed UI state are both complete.
                MassingDesigner?.SolveMassing();
                FacadeDesigner?.PerformOperations(true);
            });

            ReleaseUnitChangeFacadeLinkProtectionWhenFacadeIdle();
        }

        /// <summary>
        /// Massing spinners are refreshed first, then the facade plate, glazing and offset
        /// spinners.
        /// </summary>
        private void RefreshDisplayedParameterValuesForUnitSystemChange()
        {
            RefreshMassingParameterDisplaysForUnitSystemChange();
            RefreshFacadeParameterDisplaysForUnitSystemChange();
        }

        /// <summary>
        /// Walks the podium and every tower composite of each massing building; null links anywhere
        /// along the chain are skipped.
        /// </summary>
        private void RefreshMassingParameterDisplaysForUnitSystemChange()
        {
            var buildingViews = MassingDesigner?.BuildingViews;
            if (buildingViews == null)
                return;

            for (int i = 0; i < buildingViews.Count; i++)
            {
                var building = buildingViews[i];
                FormUiHelpers.RefreshMassingOperationParameterDisplays(building?.PodiumMassingView?.CompositeOperationView?.OperationViews);

                var towerViews = building?.TowerMassingViews;
                if (towerViews == null)
                    continue;

                for (int j = 0; j < towerViews.Count; j++)
                    FormUiHelpers.RefreshMassingOperationParameterDisplays(towerViews[j]?.CompositeOperationView?.OperationViews);
            }
        }

        /// <summary>
        /// Refreshes the plate, glazing and offset operation views of every facade zone.
        /// </summary>
        private void RefreshFacadeParameterDisplaysForUnitSystemChange()
        {
            var buildingViews = FacadeDesigner?.BuildingFacadeViews;
            if (buildingViews == null)
                return;

            for (int i = 0; i < buildingViews.Count; i++)
            {
                var zones = buildingViews[i]?.FacadeZoneViews;
                if (zones == null)
                    continue;

                for (int j = 0; j < zones.Count; j++)
                {
                    var zone = zones[j];
                    FormUiHelpers.RefreshFacadeOperationParameterDisplays(zone?.PlateSubview?.CompositeOperationView?.OperationViews);
                    FormUiHelpers.RefreshFacadeOperationParameterDisplays(zone?.GlazingSubview?.CompositeOperationView?.OperationViews);
                    FormUiHelpers.RefreshFacadeOperationParameterDisplays(zone?.OffsetSubview?.CompositeOperationView?.OperationViews);
                }
            }
        }

        /// <summary>
        /// Massing inputs are rebuilt from the document GUIDs, and facade zone inputs are rebound
        /// with a forced refresh.
        /// </summary>
        private void RefreshLiveInputsFromDocument(RhinoDoc doc)
        {
            if (doc == null)
                return;

            RefreshMassingInputsFromDocument(doc);
            FacadeDesigner?.RebindZoneInputsFromDocument(doc, forceRefresh: true);
        }

        private void RefreshMassingInputsFromDocument(RhinoDoc doc)
        {
            var designer = MassingDesigner;
            if (designer?.BuildingViews == null || doc == null)
                return;

            var buildings = new List<BuildingMassingView>(designer.BuildingViews);
            for (int i = 0; i < buildings.Count; i++)
            {
                var building = buildings[i];
                if (building == null)
                    continue;

                RefreshMassingViewInputsFromDocument(building.PodiumMassingView?.Model, doc);

                var towers = building.TowerMassingViews;
                if (towers == null)
                    continue;

                for (int j = 0; j < towers.Count; j++)
                    RefreshMassingViewInputsFromDocument(towers[j]?.Model, doc);
            }
        }

        /// <summary>
        /// Keeps the stored GUIDs and rebuilds only the breps. When none of them resolve, the model
        /// is left unchanged.
        /// </summary>
        private static void RefreshMassingViewInputsFromDocument(Massing model, RhinoDoc doc)
        {
            if (model?.InputBrepGuids == null || model.InputBrepGuids.Count == 0 || doc == null)
                return;

            if (!TryResolveInputBreps(model.InputBrepGuids, doc, out var inputBreps))
                return;

            model.ConstructInputs(inputBreps, model.InputBrepGuids);
        }

        /// <summary>
        /// Converts every stored length held in document units from the old system to the new one.
        /// That covers building floor heights, floor-system tag heights, podium and tower storey
        /// heights when positive, geometry overrides only when enabled, shared floor tags and
        /// facade building floor heights. For example, 3000 in millimetres becomes 3 in metres.
        /// </summary>
        private void ConvertRuntimeModelDimensionsForUnitSystemChange(UnitSystem previousUnitSystem, UnitSystem currentUnitSystem)
        {
            var designer = MassingDesigner;
            if (designer?.BuildingViews == null)
                return;

            var buildings = new List<BuildingMassingView>(designer.BuildingViews);
            for (int i = 0; i < buildings.Count; i++)
            {
                var building = buildings[i]?.Model;
                if (building == null)
                    continue;

                building.FloorHeight = DocumentUnitUtils.ConvertUnitToUnit(building.FloorHeight, previousUnitSystem, currentUnitSystem);

                if (building.FloorSystem?.Tags != null)
                {
                    for (int t = 0; t < building.FloorSystem.Tags.Count; t++)
                    {
                        var tag = building.FloorSystem.Tags[t];
                        if (tag == null)
                            continue;
                        tag.Height = DocumentUnitUtils.ConvertUnitToUnit(tag.Height, previousUnitSystem, currentUnitSystem);
                    }
                }

                if (building.PodiumMassing != null && building.PodiumMassing.UseInputGeometryHeightOverride)
                {
                    building.PodiumMassing.InputGeometryHeightOverride = DocumentUnitUtils.ConvertUnitToUnit(
                        building.PodiumMassing.InputGeometryHeightOverride,
                        previousUnitSystem,
                        currentUnitSystem);
                }

                if (building.PodiumMassing != null && building.PodiumMassing.StandardStoreyHeight > 0.0)
                {
                    building.PodiumMassing.StandardStoreyHeight = DocumentUnitUtils.ConvertUnitToUnit(
                        building.PodiumMassing.StandardStoreyHeight,
                        previousUnitSystem,
                        currentUnitSystem);
                }

                for (int t = 0; t < building.TowerMassing.Count; t++)
                {
                    var tower = building.TowerMassing[t];
                    if (tower == null)
                        continue;

                    if (tower.StandardStoreyHeight > 0.0)
                    {
                        tower.StandardStoreyHeight = DocumentUnitUtils.ConvertUnitToUnit(
                            tower.StandardStoreyHeight,
                            previousUnitSystem,
                            currentUnitSystem);
                    }

                    if (tower.UseInputGeometryHeightOverride)
                    {
                        tower.InputGeometryHeightOverride = DocumentUnitUtils.ConvertUnitToUnit(
                            tower.InputGeometryHeightOverride,
                            previousUnitSystem,
                            currentUnitSystem);
                    }
                }
            }

            if (designer.SharedFloorTags != null)
            {
                for (int i = 0; i < designer.SharedFloorTags.Count; i++)
                {
                    var tag = designer.SharedFloorTags[i];
                    if (tag == null)
                        continue;
                    tag.Height = DocumentUnitUtils.ConvertUnitToUnit(tag.Height, previousUnitSystem, currentUnitSystem);
                }
            }

            var facadeDesigner = FacadeDesigner;
            if (facadeDesigner?.BuildingFacadeViews == null)
                return;

            for (int i = 0; i < facadeDesigner.BuildingFacadeViews.Count; i++)
            {
                var building = facadeDesigner.BuildingFacadeViews[i]?.Model;
                if (building == null)
                    continue;

                building.FloorHeight = DocumentUnitUtils.ConvertUnitToUnit(building.FloorHeight, previousUnitSystem, currentUnitSystem);
            }
        }

    /// <summary>
    /// Expects the running plug-in at &lt;Rhino version&gt;\GarriZo\&lt;version
    /// folder&gt;\GarriZo.Rh.rhp, with the Rhino version folder ending in ".0". When manifest.txt
    /// in the package folder names a different version folder that contains the plug-in file, a
    /// handoff script is launched. For example, running from folder A with a manifest naming B
    /// points the registry at B. Any failure is only logged.
    /// </summary>
    private void TryScheduleYakUpdateHandoff()
    {
        try
        {
            string assemblyPath = typeof(GarriZoPlugin).Assembly.Location;
            if (string.IsNullOrWhiteSpace(assemblyPath) ||
                !string.Equals(System.IO.Path.GetFileName(assemblyPath), YakPluginFileName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            DirectoryInfo activeVersionDirectory = Directory.GetParent(assemblyPath);
            DirectoryInfo packageRoot = activeVersionDirectory?.Parent;
            DirectoryInfo yakRoot = packageRoot?.Parent;
            if (activeVersionDirectory == null || packageRoot == null || yakRoot == null)
                return;

            if (!string.Equals(packageRoot.Name, YakPackageName, StringComparison.OrdinalIgnoreCase))
                return;

            string manifestPath = System.IO.Path.Combine(packageRoot.FullName, "manifest.txt");
            if (!File.Exists(manifestPath))
                return;

            // The manifest's trimmed text is used as a version folder name. A blank value, or the
            // folder already running, means there is nothing to hand off.
            string approvedVersion = File.ReadAllText(manifestPath).Trim();
            if (string.IsNullOrWhiteSpace(approvedVersion) ||
                string.Equals(approvedVersion, activeVersionDirectory.Name, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string approvedPluginPath = System.IO.Path.Combine(packageRoot.FullName, approvedVersion, YakPluginFileName);
            if (!File.Exists(approvedPluginPath))
                return;

            string rhinoVersion = yakRoot.Name;
            if (string.IsNullOrWhiteSpace(rhinoVersion) || !rhinoVersion.EndsWith(".0", StringComparison.OrdinalIgnoreCase))
                return;

            WriteAndLaunchYakUpdateHandoffScript(
                packageRoot.FullName,
                approvedVersion,
                approvedPluginPath,
                rhinoVersion,
                GetPluginRegistryIds(),
                Process.GetCurrentProcess().Id);
        }
        catch (Exception ex)
        {
            ReleaseConsole.WriteLine("GarriZo Yak update handoff scheduling skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the script to LocalAppData\GarriZo\YakUpdateHandoff under a UTC timestamped name, as
    /// UTF-8 without a BOM. It then starts a hidden powershell.exe without a profile and with the
    /// execution policy bypassed for that process only. Rhino does not wait for it. The approved
    /// version arrives here as activeVersion.
    /// </summary>
    private static void WriteAndLaunchYakUpdateHandoffScript(
        string packageRoot,
        string activeVersion,
        string activePluginPath,
        string rhinoVersion,
        string[] pluginIds,
        int rhinoProcessId)
    {
        string scriptDirectory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GarriZo",
            "YakUpdateHandoff");
        Directory.CreateDirectory(scriptDirectory);

        string scriptPath = System.IO.Path.Combine(
            scriptDirectory,
            "GarriZo.YakUpdateHandoff." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".ps1");

        string script = BuildYakUpdateHandoffScript(
            packageRoot,
            activeVersion,
            activePluginPath,
            rhinoVersion,
            pluginIds,
            rhinoProcessId);
        File.WriteAllText(scriptPath, script, new UTF8Encoding(false));

        ProcessStartInfo startInfo = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoLogo -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File " +
                QuoteForCommandLine(scriptPath),
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        Process.Start(startInfo);
    }

    /// <summary>
    /// The script waits up to 120 seconds for the Rhino process to exit, checking once a second. It
    /// then sets FileName in each existing HKCU plug-in key to the new path. After that it makes up
    /// to 20 passes deleting sibling version folders that hold both manifest.yml and
    /// GarriZo.Rh.rhp, and logs each step to handoff.log.
    /// </summary>
    private static string BuildYakUpdateHandoffScript(
        string packageRoot,
        string activeVersion,
        string activePluginPath,
        string rhinoVersion,
        string[] pluginIds,
        int rhinoProcessId)
    {
        // Every string is inserted as a single-quoted PowerShell literal through
        // EscapePowerShellSingleQuotedString, and the process id as a plain integer, so paths are
        // not interpreted by PowerShell.
        string pluginIdArrayLiteral = BuildPowerShellStringArray(pluginIds);

        return
            "\n" +
            "$ErrorActionPreference = 'SilentlyContinue'\n" +
            "$packageRoot = '" + EscapePowerShellSingleQuotedString(packageRoot) + "'\n" +
            "$activeVersion = '" + EscapePowerShellSingleQuotedString(activeVersion) + "'\n" +
            "$activePluginPath = '" + EscapePowerShellSingleQuotedString(activePluginPath) + "'\n" +
            "$rhinoVersion = '" + EscapePowerShellSingleQuotedString(rhinoVersion) + "'\n" +
            "$pluginIds = " + pluginIdArrayLiteral + "\n" +
            "$rhinoProcessId = " + rhinoProcessId.ToString() + "\n" +
            "$logRoot = Join-Path $env:LOCALAPPDATA 'GarriZo\\YakUpdateHandoff'\n" +
            "$logPath = Join-Path $logRoot 'handoff.log'\n" +
            "New-Item -ItemType Directory -Path $logRoot -Force | Out-Null\n" +
            "\n" +
            "function Write-HandoffLog([string]$message) {\n" +
            "    try {\n" +
            "        $stamp = (Get-Date).ToString('s')\n" +
            "        Add-Content -Path $logPath -Value ($stamp + ' ' + $message)\n" +
            "    } catch { }\n" +
            "}\n" +
            "\n" +
            "Write-HandoffLog ('start active=' + $activeVersion + ' packageRoot=' + $packageRoot)\n" +
            "\n" +
            "for ($i = 0; $i -lt 120; $i++) {\n" +
            "    $p = Get-Process -Id $rhinoProcessId -ErrorAction SilentlyContinue\n" +
            "    if ($null -eq $p) { break }\n" +
            "    Start-Sleep -Seconds 1\n" +
            "}\n" +
            "\n" +
            "try {\n" +
            "    foreach ($pluginId in $pluginIds) {\n" +
            "        $regPath = 'HKCU:\\Software\\McNeel\\Rhinoceros\\' + $rhinoVersion + '\\Plug-Ins\\' + $pluginId + '\\PlugIn'\n" +
            "        if (Test-Path $regPath) {\n" +
            "            Set-ItemProperty -Path $regPath -Name 'FileName' -Value $activePluginPath -Force\n" +
            "            Write-HandoffLog ('registry ' + $pluginId + ' FileName -> ' + $activePluginPath)\n" +
            "        }\n" +
            "    }\n" +
            "} catch {\n" +
            "    Write-HandoffLog ('registry update failed: ' + $_.Exception.Message)\n" +
            "}\n" +
            "\n" +
            "for ($attempt = 0; $attempt -lt 20; $attempt++) {\n" +
            "    $deletedAny = $false\n" +
            "    $remainingInactive = @()\n" +
            "\n" +
            "    Get-ChildItem -LiteralPath $packageRoot -Directory -ErrorAction SilentlyContinue | ForEach-Object {\n" +
            "        if ($_.Name -ine $activeVersion) {\n" +
            "            $candidateManifest = Join-Path $_.FullName 'manifest.yml'\n" +
            "            $candidatePlugin = Join-Path $_.FullName 'GarriZo.Rh.rhp'\n" +
            "            if ((Test-Path $candidateManifest) -and (Test-Path $candidatePlugin)) {\n" +
            "                try {\n" +
            "                    Remove-Item -LiteralPath $_.FullName -Recurse -Force -ErrorAction Stop\n" +
            "                    $script:deletedAny = $true\n" +
            "                    Write-HandoffLog ('deleted inactive package folder ' + $_.FullName)\n" +
            "                } catch {\n" +
            "                    $script:remainingInactive += $_.FullName\n" +
            "                }\n" +
            "            }\n" +
            "        }\n" +
            "    }\n" +
            "\n" +
            "    if ($remainingInactive.Count -eq 0) { break }\n" +
            "    Start-Sleep -Seconds 1\n" +
            "}\n" +
            "\n" +
            "Write-HandoffLog 'done'\n";
    }

    /// <summary>
    /// Doubles each single quote, which is how a single-quoted PowerShell literal escapes it;
    /// "it's" becomes "it''s". Null becomes an empty string.
    /// </summary>
    private static string EscapePowerShellSingleQuotedString(string value)
    {
        return (value ?? string.Empty).Replace("'", "''");
    }

    /// <summary>
    /// Combines this plug-in's Id with the assembly-level Guid attribute. They are compared
    /// ignoring case because Guid.ToString is lowercase while the attribute text keeps its own
    /// casing, so the same GUID in both forms yields a single entry.
    /// </summary>
    private string[] GetPluginRegistryIds()
    {
        var ids = new List<string>();
        AddDistinctId(ids, Id.ToString());
        string attributeGuid = typeof(GarriZoPlugin).Assembly.GetCustomAttribute<GuidAttribute>()?.Value;
        AddDistinctId(ids, attributeGuid);
        return ids.ToArray();
    }

    /// <summary>
    /// A linear scan ignoring case; blank values are never added.
    /// </summary>
    private static void AddDistinctId(ICollection<string> ids, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        foreach (string existing in ids)
        {
            if (string.Equals(existing, value, StringComparison.OrdinalIgnoreCase))
                return;
        }

        ids.Add(value);
    }

    /// <summary>
    /// For example, ["a", "b"] becomes @('a', 'b'), while null or an empty array becomes @().
    /// </summary>
    private static string BuildPowerShellStringArray(string[] values)
    {
        if (values == null || values.Length == 0)
            return "@()";

        var builder = new System.Text.StringBuilder();
        builder.Append("@(");
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0)
                builder.Append(", ");
            builder.Append("'");
            builder.Append(EscapePowerShellSingleQuotedString(values[i]));
            builder.Append("'");
        }
        builder.Append(")");
        return builder.ToString();
    }

    /// <summary>
    /// Wraps the value in double quotes and escapes inner double quotes with a backslash, so a path
    /// with spaces stays a single -File argument.
    /// </summary>
    private static string QuoteForCommandLine(string value)
    {
        return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
    }
    #endregion
    }
}
