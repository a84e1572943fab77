/*
 * Hosts a Rhino side panel, built with Eto, that picks one of three views: an email sign-in prompt
 * when there is no valid license token, an initialize prompt when licensed but the plugin is not
 * initialized for the current document, and otherwise the Massing and Facade tabs. The last two
 * are wrapped in a licensed header with a sign-out button. Above the tabs sit a queue status
 * strip, fed by snapshots from the document action queue and the action runner, and undo and redo
 * buttons that lock while a history restore is queued or running. A 0.2 s timer and the plugin,
 * document, queue and theme events all lead into RefreshDocumentQueueStatus and RefreshUiState,
 * and events that arrive off the UI thread are posted to it first. The constructor builds the
 * child views before hooking events and starting the timer; Dispose reverses this by detaching
 * every stored handler before dropping its controls, and a lock-guarded static weak reference
 * exposes the first live instance as Current.
 */
using System;
using System.Collections.Generic;
using GarriZo.Execution;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GarriZo.DetailedMassing;
using GarriZo.Facade;
using GarriZo.Shared_Elements;
using Eto.Drawing;
using Eto.Forms;
using GarriZo.UI;
using Rhino;
using Rhino.UI;

namespace GarriZo.Rh.Forms
{
    /// <summary>
    /// Type.GUID reads this attribute, so the static Guid property and anything keyed on it change
    /// together if this value is edited.
    /// </summary>
    [Guid("C2B2B9F9-0B2D-4B64-9C21-0B79C7A0D0AA")]
    public sealed class UnifiedForm : Panel, IPanel, IDisposable
    {
        /// <summary>
        /// Derived from the Guid attribute on the class rather than from a separate constant, so
        /// the identifier has a single source.
        /// </summary>
        public static Guid Guid => typeof (UnifiedForm).GUID;
        /// <summary>
        /// Guards the check-then-set on Current in the constructor and the compare-then-clear in
        /// Dispose, so two panels created or disposed at the same moment cannot both claim the slot
        /// or both clear it.
        /// </summary>
        private static readonly object _currentLock = new object();
        /// <summary>
        /// Starts with a null target rather than a null field, so the setter normally takes the
        /// SetTarget branch.
        /// </summary>
        private static WeakReference<UnifiedForm> _current = new WeakReference<UnifiedForm>(null);
        public static UnifiedForm Current
        {
            get
            {
                // WeakReference lets a closed panel be collected even if nothing calls Dispose; a
                // dead target reads as null, so callers must always handle a missing panel.
                return _current != null && _current.TryGetTarget(out var form) ? form : null;
            }
            private set
            {
                // The field is only null if something cleared it; otherwise SetTarget reuses the
                // one weak reference so readers under _currentLock see a single object.
                if (_current == null) _current = new WeakReference<UnifiedForm>(value);
                else _current.SetTarget(value);
            }
        }

        /// <summary>
        /// Event handlers and refresh paths read Tabs long after construction; Dispose sets it to
        /// null, and IsShowingInitializedUi and TearDownEvents check for that before using it.
        /// </summary>
        public TabControl Tabs { get; set; }
        /// <summary>
        /// The child forms are created once in InitializeChildPanelsAndTabs and become the tab page
        /// contents; Dispose only drops these references.
        /// </summary>
        public MassingForm MassingForm { get; set; }
        public FacadeForm FacadeForm { get; set; }
        /// <summary>
        /// Holds the main layout built by InitializeMainView; RefreshUiState treats a null value as
        /// not built yet or already disposed, and returns early.
        /// </summary>
        private Control _initializedView;
        /// <summary>
        /// These three views are built on first use by GetLicenseRequiredView, GetUninitializedView
        /// and GetLicensedView and then cached, so a reference comparison with Content tells which
        /// view is showing.
        /// </summary>
        private Control _licenseRequiredView;
        private Control _uninitializedView;
        private Control _licensedView;
        /// <summary>
        /// Inner panel of the licensed view; its content switches between the main layout and the
        /// initialize prompt, so both states share one licensed header.
        /// </summary>
        private Panel _licensedContentHost;
        private Panel _tabsHost;
        private StackLayout _tabsRow;
        private StackLayout _historyButtonsRow;
        private Button _undoButton;
        private Button _redoButton;
        private Button _initializeButton;
        private TextBox _licenseEmailTextBox;
        private Button _licenseSignInButton;
        private Button _licenseCancelButton;
        private Button _licenseSignOutButton;
        private Label _licenseStatusLabel;
        private StackLayout _licensePromptContent;
        private StackLayout _licenseAuthActionsRow;
        private ErrorBanner _licenseRestoreBanner;
        private ErrorBanner _licenseServerWarningBanner;
        /// <summary>
        /// Kept in a field only so TearDownEvents can remove the exact lambda that
        /// GetLicenseRequiredView attached.
        /// </summary>
        private EventHandler<EventArgs> _onLicenseRequiredViewSizeChanged;
        private Label _licenseSummaryLabel;
        private Label _licenseConnectionStatusLabel;
        /// <summary>
        /// Drives the 0.2 s refresh loop started in StartUiTimers; TearDownEvents stops and unhooks
        /// it before Dispose clears the reference.
        /// </summary>
        private UITimer _loadingIndicatorTimer;
        private StackLayout _documentQueueSurface;
        private Panel _documentQueueBannerPanel;
        private Label _documentQueueBannerTextLabel;
        private Label _documentQueueBannerHintLabel;
        private Button _documentQueueCancelButton;
        private UITooltip _documentQueueTipMgr;
        private Panel _documentQueueDetailsPanel;
        private ErrorBanner _documentQueueFailureBanner;
        private Label _documentQueueDetailsLabel;
        /// <summary>
        /// Id of the newest failure that has already forced the details panel open; -1 is below any
        /// non-negative id, so the first such failure seen expands the panel.
        /// </summary>
        private long _documentQueueLastAutoExpandedFailureId = -1;
        /// <summary>
        /// Failures whose id is at or below this value are hidden from the strip; -1 hides no
        /// failure with a non-negative id. The value only grows, through Math.Max in
        /// DismissDocumentQueueFailures.
        /// </summary>
        private long _documentQueueDismissedFailureId = -1;
        private Expander _backgroundTasksExpander;
        private Label _backgroundTasksSummaryLabel;
        private ListBox _backgroundTasksList;
        private Label _recentTasksSummaryLabel;
        private ListBox _recentTasksList;
        /// <summary>
        /// Stopped and unhooked in TearDownEvents alongside the loading timer; StopAndDetachTimer
        /// skips it while it is null.
        /// </summary>
        private UITimer _backgroundTasksRefreshTimer;
        /// <summary>
        /// Set at the start of Dispose(bool), so a second call, whether explicit or from the
        /// finalizer, returns at once.
        /// </summary>
        private bool _disposed;
        private EventHandler<EventArgs> _onTabsSelectedIndexChanged;
        private EventHandler<MouseEventArgs> _onDocumentQueueBannerMouseDown;
        private EventHandler<EventArgs> _onDocumentQueueCancelClick;
        private EventHandler<EventArgs> _onUndoClick;
        private EventHandler<EventArgs> _onRedoClick;
        private EventHandler _onPluginInitialized;
        private EventHandler _onLicenseStateChanged;
        private EventHandler<DocumentOpenEventArgs> _onEndOpenDocument;
        private EventHandler _onRunningTasksChanged;
        private EventHandler _onDocumentActionQueueChanged;
        private EventHandler _onThemeChanged;
        /// <summary>
        /// Token source for the pending email sign-in; a new one replaces it on every attempt, and
        /// TearDownEvents cancels it.
        /// </summary>
        private CancellationTokenSource _licenseAuthCts;
        /// <summary>
        /// True from the start of a sign-in's polling until its finally block runs. It blocks
        /// repeat clicks, lets the Cancel handler act, disables sign-out, and decides which banners
        /// and prompt rows are visible.
        /// </summary>
        private bool _isAuthenticatingLicense;

        /// <summary>
        /// Refilled from the action runner on every RefreshBackgroundTasks call; starting with
        /// empty lists means a read before the first refresh never sees null.
        /// </summary>
        private List<ActionTaskInfo> _backgroundTasks = new List<ActionTaskInfo>();
        private List<ActionTaskHistoryInfo> _recentTasks = new List<ActionTaskHistoryInfo>();
        /// <summary>
        /// Retention windows, in seconds, used by ShouldShowRecentQueueItem: finished items stay
        /// for 8 s, coalesced and rejected-duplicate notices for 4 s.
        /// </summary>
        private const int QueueRecentSeconds = 8;
        private const int QueueRecentPolicySeconds = 4;
        /// <summary>
        /// One cap serves both the details line and the visible recent items; AddQueueRows and
        /// AddBackgroundRows count against the same list, so later sections only get the rows that
        /// earlier ones leave free.
        /// </summary>
        private const int QueuePanelMaxRows = 8;
        /// <summary>
        /// Idle arrow glyphs for the history buttons; SetHistoryButtonsEnabled puts them back on
        /// every call and swaps one for HistoryBusyText while its restore is active.
        /// </summary>
        private const string UndoHistoryIdleText = "↶";
        private const string RedoHistoryIdleText = "↷";
        private const string HistoryBusyText = "…";

        /// <summary>
        /// Builds the collapsible background tasks section that shows queued and running background actions
        /// and a recent tasks history.
        /// </summary>
        private void BuildBackgroundTasksSection()
        {
            // The initial texts match the idle strings that RefreshBackgroundTasks writes, so the
            // section reads the same before and after its first refresh.
            _backgroundTasksSummaryLabel = new Label { Text = "No queued document actions." };
            _backgroundTasksList = new ListBox { Height = 120 };
            _recentTasksSummaryLabel = new Label { Text = "No recent background tasks." };
            _recentTasksList = new ListBox { Height = 120 };

            var cancelInfoLabel = new Label { Text = "Cancellation controls are temporarily disabled." };

            var content = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Items =
                {
                    _backgroundTasksSummaryLabel,
                    _backgroundTasksList,
                    _recentTasksSummaryLabel,
                    _recentTasksList,
                    cancelInfoLabel
                }
            };

            // Starts collapsed; RefreshBackgroundTasks fills the lists inside whether or not the
            // expander is open.
            _backgroundTasksExpander = new Expander
            {
                Header = "Queued Work",
                Expanded = false,
                Content = content
            };
        }

        /// <summary>
        /// Queue and runner events can arrive off the UI thread, so the refresh is posted to the UI
        /// thread with AsyncInvoke.
        /// </summary>
        private void OnRunningTasksChanged(object sender, EventArgs e)
        {
            // Each event posts its own callback, so a burst of queue changes becomes several
            // separate refreshes, and each one reads a fresh snapshot.
            Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    // Queue status is refreshed before the view, the same order used by the timer
                    // tick and the constructor.
                    RefreshDocumentQueueStatus();
                    RefreshUiState();
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Exceptions inside the posted callback are reported here instead of
                        // escaping on the UI thread; the inner try keeps a failing report from
                        // throwing in turn.
                        GarriZo.Execution.CrashReporter.TryWriteReport(
                            "UnifiedForm.OnRunningTasksChanged",
                            ex,
                            ActionRunOptionPresets.OtherNoUserError());
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Every 0.2 s tick checks license expiry, schedules validation and redraws the queue
        /// strip, so the license state and elapsed times stay current without events.
        /// </summary>
        private void OnLoadingIndicatorTimerElapsed(object sender, EventArgs e)
        {
            // The null-conditional calls let the timer keep ticking without effect if the plugin
            // instance is gone.
            GarriZoPlugin.Instance?.InvalidateLicenseIfExpired();
            GarriZoPlugin.Instance?.ScheduleLicenseValidation();
            RefreshDocumentQueueStatus();
            RefreshUiState();
        }

        /// <summary>
        /// Timer tick for background tasks refresh.
        /// </summary>
        private void OnBackgroundTasksTimerElapsed(object sender, EventArgs e)
        {
            RefreshBackgroundTasks();
        }

        /// <summary>
        /// Does nothing until the background tasks section has been built, since its list is still
        /// null.
        /// </summary>
        private void RefreshBackgroundTasks()
        {
            if (_backgroundTasksList == null) return;

            // One snapshot is taken per refresh, so the summary counts and the listed rows come
            // from the same moment.
            var queueSnapshot = GarriZoPlugin.Instance?.DocumentActionQueue?.GetSnapshot();
            _backgroundTasks = GarriZoPlugin.Instance?.ActionRunner?.GetRunningTasks()?.ToList() ?? new List<ActionTaskInfo>();
            // Only the newest 10 runner history rows are kept, which caps the recent list at 10
            // runner rows plus 10 queue rows.
            _recentTasks = GarriZoPlugin.Instance?.ActionRunner?.GetRecentTasks()?.Take(10).ToList() ?? new List<ActionTaskHistoryInfo>();

            // Both lists are cleared and refilled from scratch on each call; no rows are reused
            // between refreshes.
            _backgroundTasksList.Items.Clear();
            _recentTasksList.Items.Clear();

            int queuedRunningCount = queueSnapshot?.Running?.Count ?? 0;
            int queuedQueuedCount = queueSnapshot?.Queued?.Count ?? 0;
            // Example: 1 running and 3 queued gives "1 running, 3 queued document action(s).";
            // runner tasks are listed below but are not counted here.
            _backgroundTasksSummaryLabel.Text = (queuedRunningCount == 0 && queuedQueuedCount == 0)
                ? "No queued document actions."
                : $"{queuedRunningCount} running, {queuedQueuedCount} queued document action(s).";

            if (queueSnapshot != null)
            {
                // Queue rows are added running first, then queued, and the runner tasks from the
                // next loop follow them.
                foreach (var task in queueSnapshot.Running)
                {
                    _backgroundTasksList.Items.Add(FormatDocumentActionRow(task));
                }

                foreach (var task in queueSnapshot.Queued)
                {
                    _backgroundTasksList.Items.Add(FormatDocumentActionRow(task));
                }
            }

            foreach (var task in _backgroundTasks)
            {
                // Elapsed time is measured against UtcNow, so StartedUtc has to be in UTC; for
                // example, a start 3.24 s ago prints "running 3.2s".
                var elapsed = DateTime.UtcNow - task.StartedUtc;
                _backgroundTasksList.Items.Add($"{FriendlyActionName(task.Name)} [{task.Source}] - running {elapsed.TotalSeconds:0.0}s");
            }

            // Queue history is capped at 10 rows separately from the runner's 10, and queue rows
            // are listed before runner rows.
            var queueRows = queueSnapshot?.Recent?.Take(10).ToList() ?? new List<DocumentActionStatusItem>();
            _recentTasksSummaryLabel.Text = queueRows.Count == 0 && _recentTasks.Count == 0
                ? "No recent background tasks."
                : "Recent queued/background work:";

            foreach (var task in queueRows)
            {
                _recentTasksList.Items.Add(FormatDocumentActionRow(task));
            }

            foreach (var task in _recentTasks)
            {
                // Cancelled is checked before Ok, so a cancelled task shows "Canceled" even when
                // Ok is also set.
                var status = task.Cancelled ? "Canceled" : task.Ok ? "Success" : "Failed";
                _recentTasksList.Items.Add($"{FriendlyActionName(task.Name)} [{task.Source}] - {status} ({task.ElapsedMs}ms)");
            }
        }

        /// <summary>
        /// Returns an empty string for null so a null snapshot entry still adds a blank row instead
        /// of throwing.
        /// </summary>
        private static string FormatDocumentActionRow(DocumentActionStatusItem task)
        {
            if (task == null) return string.Empty;

            var name = FriendlyDocumentActionName(task);
            // Example: a Running item named "Solve massing" with target "Zone 2" and ElapsedMs
            // 1200 formats as "Running: Solve massing - Zone 2 (1200ms)". Unlike
            // FormatDocumentQueueRow, this method does not filter the target for paths.
            var target = string.IsNullOrWhiteSpace(task.TargetLabel) ? string.Empty : " - " + task.TargetLabel;
            var elapsed = task.ElapsedMs.HasValue ? $" ({task.ElapsedMs.Value}ms)" : string.Empty;
            var state = FriendlyState(task);

            return $"{state}: {name}{target}{elapsed}";
        }

        /// <summary>
        /// Maps each queue state to the wording used in rows and as the fallback of
        /// BuildRecentQueueHeader; a state without a case here prints its enum name.
        /// </summary>
        private static string FriendlyState(DocumentActionStatusItem task)
        {
            switch (task.State)
            {
                case DocumentActionUiState.Queued:
                    return "Queued";
                case DocumentActionUiState.Running:
                    return "Running";
                case DocumentActionUiState.Coalesced:
                    return "Updated queued action";
                case DocumentActionUiState.RejectedDuplicate:
                    return "Already queued";
                case DocumentActionUiState.Canceled:
                    return "Canceled";
                case DocumentActionUiState.Completed:
                    return "Completed";
                case DocumentActionUiState.Failed:
                    // Failed is the only state whose text includes item data, for example "Failed:
                    // Out of memory", and it falls back to plain "Failed" when the message is
                    // blank.
                    return !string.IsNullOrWhiteSpace(task.FailureMessage) ? $"Failed: {task.FailureMessage}" : "Failed";
                default:
                    return task.State.ToString();
            }
        }

        /// <summary>
        /// A non-blank DisplayName from the queue item wins; otherwise the raw Name is mapped
        /// through FriendlyActionName.
        /// </summary>
        private static string FriendlyDocumentActionName(DocumentActionStatusItem task)
        {
            return !string.IsNullOrWhiteSpace(task.DisplayName) ? task.DisplayName : FriendlyActionName(task.Name);
        }

        /// <summary>
        /// Order matters: the first match wins. For example "RebuildFacadeZone" contains
        /// "RebuildFacade" and maps to "Rebuild facade zone", but a name with both "Delete" and
        /// "RebuildFacade" maps to "Delete".
        /// </summary>
        private static string FriendlyActionName(string name)
        {
            // A blank name reads as a generic label rather than producing an empty row.
            if (string.IsNullOrWhiteSpace(name)) return "Queued action";

            if (name.IndexOf("ApplySavedMassing", StringComparison.OrdinalIgnoreCase) >= 0) return "Apply massing style";
            if (name.IndexOf("ApplyCompositeFacade", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("ApplyStyle", StringComparison.OrdinalIgnoreCase) >= 0) return "Apply facade style";
            // "Remove" is grouped with "Delete", so a name such as "RemoveZone" also shows
            // "Delete".
            if (name.IndexOf("Delete", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Remove", StringComparison.OrdinalIgnoreCase) >= 0) return "Delete";
            if (name.IndexOf("PerformOperations", StringComparison.OrdinalIgnoreCase) >= 0) return "Rebuild facade preview";
            if (name.IndexOf("RebuildFacade", StringComparison.OrdinalIgnoreCase) >= 0) return "Rebuild facade zone";
            if (name.IndexOf("RebuildMassing", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("SolveMassing", StringComparison.OrdinalIgnoreCase) >= 0) return "Solve massing";
            if (name.IndexOf("Unlink", StringComparison.OrdinalIgnoreCase) >= 0) return "Unlink facade blocks";
            if (name.IndexOf("Relink", StringComparison.OrdinalIgnoreCase) >= 0) return "Relink facade blocks";
            // Undo and Redo are tested last, so a name like "RedoRebuildFacade" matches the
            // earlier RebuildFacade rule and shows "Rebuild facade zone".
            if (name.IndexOf("Undo", StringComparison.OrdinalIgnoreCase) >= 0) return "Undo";
            if (name.IndexOf("Redo", StringComparison.OrdinalIgnoreCase) >= 0) return "Redo";

            // Falls back to the text after the last dot, so "Ns.Type.Method" shows "Method"; a
            // trailing dot such as "Ns.Type." keeps the whole name, so the result is never empty.
            var dotIndex = name.LastIndexOf('.');
            return dotIndex >= 0 && dotIndex < name.Length - 1
                ? name.Substring(dotIndex + 1)
                : name;
        }

        /// <summary>
        /// Page order fixes the indices: 0 is Massing and 1 is Facade. The constructor checks the
        /// LastTabIndex setting against these indices, and TogglePreview receives them.
        /// </summary>
        private void InitializeChildPanelsAndTabs()
        {
            MassingForm = new MassingForm();
            FacadeForm = new FacadeForm();

            Tabs = new TabControl();
            Tabs.Pages.Add(
                new TabPage
                {
                    Text = "Massing",
                    Content = MassingForm,
                    BackgroundColor = UiTheme.TabBackground
                });

            Tabs.Pages.Add(
                new TabPage
                {
                    Text = "Facade",
                    Content = FacadeForm,
                    BackgroundColor = UiTheme.TabBackground
                });
        }

        private void InitializeMainView()
        {
            // The minimum size keeps the tab area from collapsing when the dock is narrow; the
            // host also carries the tab background that ApplyTheme updates.
            _tabsHost = new Panel
            {
                MinimumSize = new Size(420, 240),
                Content = Tabs
            };

            // Wrapping the host in a stretching StackLayoutItem lets the tabs fill the row's
            // width.
            _tabsRow = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Padding = Padding.Empty,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(_tabsHost, HorizontalAlignment.Stretch, true)
                }
            };

            // Rows are added top to bottom: queue strip, history buttons, then the tabs, which are
            // the only row given extra height through yscale.
            var mainLayout = new DynamicLayout
            {
                Padding = new Padding(8),
                Spacing = new Size(6, 6)
            };

            // Both builders must run before the Add calls, because they create the fields being
            // added.
            BuildHistoryButtons();
            BuildDocumentQueueStatusSection();
            mainLayout.Add(_documentQueueSurface, xscale: true);
            mainLayout.Add(_historyButtonsRow);
            mainLayout.Add(_tabsRow, yscale: true);

            // RefreshUiState later moves this layout inside the licensed view; assigning it to
            // Content here only sets the first state.
            _initializedView = mainLayout;
            Content = _initializedView;
        }

        /// <summary>
        /// Each handler is stored in a field so TearDownEvents can remove the same delegate
        /// instance later.
        /// </summary>
        private void HookGlobalEvents()
        {
            _onTabsSelectedIndexChanged = OnTabsSelectedIndexChanged;
            Tabs.SelectedIndexChanged += _onTabsSelectedIndexChanged;
            // The plugin-initialized, license-changed and document-opened events all go to
            // InitializeWhenReady, each through its own field so each one can be detached on its
            // own.
            _onPluginInitialized = InitializeWhenReady;
            GarriZoPlugin.Instance.PluginInitialized += _onPluginInitialized;
            _onLicenseStateChanged = InitializeWhenReady;
            GarriZoPlugin.Instance.LicenseStateChanged += _onLicenseStateChanged;
            _onEndOpenDocument = InitializeWhenReady;
            RhinoDoc.EndOpenDocument += _onEndOpenDocument;
            _onRunningTasksChanged = OnRunningTasksChanged;
            GarriZoPlugin.Instance.ActionRunner.RunningTasksChanged += _onRunningTasksChanged;
            // Queue changes reuse the runner handler, so both sources trigger the same posted
            // refresh.
            _onDocumentActionQueueChanged = OnRunningTasksChanged;
            // The queue may be absent; later code reads it with null checks for the same reason.
            if (GarriZoPlugin.Instance.DocumentActionQueue != null)
            {
                GarriZoPlugin.Instance.DocumentActionQueue.Changed += _onDocumentActionQueueChanged;
            }

            // Wrapped in a lambda because ThemeChanged passes sender and args, which ApplyTheme
            // does not take.
            _onThemeChanged = (s, e) => ApplyTheme();
            UiTheme.ThemeChanged += _onThemeChanged;
        }

        /// <summary>
        /// Runs after HookGlobalEvents in the constructor, so the first tick finds every handler
        /// and label already in place.
        /// </summary>
        private void StartUiTimers()
        {
            // The interval is in seconds, so this fires five times a second.
            _loadingIndicatorTimer = new UITimer { Interval = 0.2 };
            // Attached as a method group; StopAndDetachTimer later passes the same method group,
            // and delegates for the same method and target compare equal, so the removal matches.
            _loadingIndicatorTimer.Elapsed += OnLoadingIndicatorTimerElapsed;
            _loadingIndicatorTimer.Start();
        }

        /// <summary>
        /// The constructor runs in a fixed order: claim Current, apply the theme, build the tabs
        /// and main view, restore the last tab, hook events, start the timer, then refresh once.
        /// </summary>
        public UnifiedForm()
        {
            // Only the first live panel becomes Current; a second instance made while the first is
            // still alive leaves Current pointing at the first.
            lock (_currentLock)
            {
                var current = Current;
                if (current == null || current.IsDisposed)
                {
                    Current = this;
                }
            }

            // Theming runs before any child control exists, so ApplyTheme's null checks skip every
            // field that is not built yet and it only colors the panel itself at this point.
            UiTheme.EnsureStarted();
            ApplyTheme();

            InitializeChildPanelsAndTabs();
            InitializeMainView();

            // A stored index outside the page range, for example from a settings file written with
            // more tabs, is ignored and the first tab stays selected.
            var lastTabIndex = GarriZoPlugin.Instance.Settings.GetInteger("LastTabIndex", 0);
            if (lastTabIndex >= 0 && lastTabIndex < Tabs.Pages.Count)
            {
                Tabs.SelectedIndex = lastTabIndex;
            }

            // Events are hooked only after Tabs and the main view exist, because the handlers read
            // Tabs and the queue labels.
            HookGlobalEvents();
            StartUiTimers();
            // Both refreshes run once here so the panel shows the right view before the first
            // timer tick or plugin event arrives.
            RefreshDocumentQueueStatus();
            RefreshUiState();
        }

        /// <summary>
        /// Explicit disposal; finalization is suppressed afterwards, so the finalizer never runs
        /// for a panel disposed this way.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer path: passes false, so only event teardown and the Current clear run, not the
        /// release of managed controls.
        /// </summary>
        ~UnifiedForm()
        {
            Dispose(false);
        }

        /// <summary>
        /// Runs once; _disposed is set before teardown so a finalizer pass after an explicit
        /// Dispose does nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed) return;
            _disposed = true;

            // Event teardown runs on both paths, because static and plugin events would otherwise
            // keep handlers pointing at this panel.
            TearDownEvents();

            if (disposing)
            {
                // Managed controls are released only when disposing; from the finalizer other
                // managed objects may already be finalized.
                Tabs?.Pages.Clear();
                // Clearing Content detaches whichever view is hosted at the moment, after the tab
                // pages have been removed.
                Content = null;

                FacadeForm = null;
                MassingForm = null;
                Tabs = null;
                _initializedView = null;
                _licenseRequiredView = null;
                _uninitializedView = null;
                _licensedView = null;
                _licensedContentHost = null;
                _tabsHost = null;
                _tabsRow = null;
                _historyButtonsRow = null;
                _undoButton = null;
                _redoButton = null;
                _initializeButton = null;
                _licenseEmailTextBox = null;
                _licenseSignInButton = null;
                _licenseCancelButton = null;
                _licenseSignOutButton = null;
                _licenseStatusLabel = null;
                _licensePromptContent = null;
                _licenseAuthActionsRow = null;
                // Banners are released through the helper, which calls TearDown and also nulls the
                // field through its ref parameter.
                TearDownBanner(ref _licenseRestoreBanner);
                TearDownBanner(ref _licenseServerWarningBanner);
                _licenseSummaryLabel = null;
                _licenseConnectionStatusLabel = null;
                _loadingIndicatorTimer = null;
                _documentQueueSurface = null;
                _documentQueueBannerPanel = null;
                _documentQueueBannerTextLabel = null;
                _documentQueueBannerHintLabel = null;
                _documentQueueCancelButton = null;
                // The tooltip manager is disposed through the teardown helper before its field is
                // cleared.
                UiTeardownHelpers.TryDispose(_documentQueueTipMgr);
                _documentQueueTipMgr = null;
                _documentQueueDetailsPanel = null;
                TearDownBanner(ref _documentQueueFailureBanner);
                _documentQueueDetailsLabel = null;
                _backgroundTasksExpander = null;
                _backgroundTasksSummaryLabel = null;
                _backgroundTasksList = null;
                _recentTasksSummaryLabel = null;
                _recentTasksList = null;
            }

            // Clear Current only when it still points at this panel, so disposing a second
            // instance leaves the first one registered.
            lock (_currentLock)
            {
                if (Current == this) Current = null;
            }

            // The base Panel disposal runs last, after this class has detached its handlers and
            // dropped its own references.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Every detach runs in its own TryDetach, so one failure does not stop the later handlers
        /// from being removed.
        /// </summary>
        private void TearDownEvents()
        {
            TryDetach(() =>
            {
                if (_documentQueueBannerPanel != null && _onDocumentQueueBannerMouseDown != null)
                {
                    _documentQueueBannerPanel.MouseDown -= _onDocumentQueueBannerMouseDown;
                }
            });
            TryDetach(() =>
            {
                if (_documentQueueCancelButton != null && _onDocumentQueueCancelClick != null)
                {
                    _documentQueueCancelButton.Click -= _onDocumentQueueCancelClick;
                }
            });
            TryDetach(() =>
            {
                if (_undoButton != null && _onUndoClick != null)
                {
                    _undoButton.Click -= _onUndoClick;
                }
            });
            TryDetach(() =>
            {
                if (_redoButton != null && _onRedoClick != null)
                {
                    _redoButton.Click -= _onRedoClick;
                }
            });
            TryDetach(() =>
            {
                if (Tabs != null && _onTabsSelectedIndexChanged != null)
                {
                    Tabs.SelectedIndexChanged -= _onTabsSelectedIndexChanged;
                }
            });
            TryDetach(() =>
            {
                // The plugin instance is checked before each plugin-event detach, because teardown
                // can run after the plugin is gone.
                if (_onPluginInitialized != null && GarriZoPlugin.Instance != null)
                {
                    GarriZoPlugin.Instance.PluginInitialized -= _onPluginInitialized;
                }
            });
            TryDetach(() =>
            {
                if (_onLicenseStateChanged != null && GarriZoPlugin.Instance != null)
                {
                    GarriZoPlugin.Instance.LicenseStateChanged -= _onLicenseStateChanged;
                }
            });
            TryDetach(() =>
            {
                if (_onEndOpenDocument != null)
                {
                    RhinoDoc.EndOpenDocument -= _onEndOpenDocument;
                }
            });
            TryDetach(() =>
            {
                if (_onRunningTasksChanged != null)
                {
                    if (GarriZoPlugin.Instance?.ActionRunner != null)
                    {
                        GarriZoPlugin.Instance.ActionRunner.RunningTasksChanged -= _onRunningTasksChanged;
                    }
                }
            });
            TryDetach(() =>
            {
                if (_onDocumentActionQueueChanged != null)
                {
                    if (GarriZoPlugin.Instance?.DocumentActionQueue != null)
                    {
                        GarriZoPlugin.Instance.DocumentActionQueue.Changed -= _onDocumentActionQueueChanged;
                    }
                }
            });
            TryDetach(() =>
            {
                if (_onThemeChanged != null)
                {
                    UiTheme.ThemeChanged -= _onThemeChanged;
                }
            });
            TryDetach(() =>
            {
                if (_licenseRequiredView != null && _onLicenseRequiredViewSizeChanged != null)
                {
                    _licenseRequiredView.SizeChanged -= _onLicenseRequiredViewSizeChanged;
                }
            });
            // Timers are stopped and then unhooked; a timer that was never created is skipped.
            StopAndDetachTimer(_loadingIndicatorTimer, OnLoadingIndicatorTimerElapsed);
            StopAndDetachTimer(_backgroundTasksRefreshTimer, OnBackgroundTasksTimerElapsed);

            // Stored delegates are cleared after detaching so a second teardown pass finds nothing
            // to remove.
            _onTabsSelectedIndexChanged = null;
            _onDocumentQueueBannerMouseDown = null;
            _onDocumentQueueCancelClick = null;
            _onUndoClick = null;
            _onRedoClick = null;
            _onPluginInitialized = null;
            _onLicenseStateChanged = null;
            _onEndOpenDocument = null;
            _onRunningTasksChanged = null;
            _onDocumentActionQueueChanged = null;
            _onThemeChanged = null;
            _onLicenseRequiredViewSizeChanged = null;

            // Cancelling the token ends a pending email sign-in, so it does not finish and touch
            // controls after the panel is gone.
            _licenseAuthCts?.Cancel();
            _licenseAuthCts = null;
        }

        /// <summary>
        /// Takes the field by ref, so the caller's field is cleared in the same step as the
        /// banner's TearDown.
        /// </summary>
        private static void TearDownBanner(ref ErrorBanner banner)
        {
            banner?.TearDown();
            banner = null;
        }

        /// <summary>
        /// Exceptions are swallowed on purpose; teardown must keep going even if a control or the
        /// plugin is half torn down.
        /// </summary>
        private static void TryDetach(Action detach)
        {
            try
            {
                detach?.Invoke();
            }
            catch { }
        }

        /// <summary>
        /// Runs inside TryDetach, so an exception from Stop or from the unhook is swallowed and
        /// teardown continues with the next timer.
        /// </summary>
        private static void StopAndDetachTimer(UITimer timer, EventHandler<EventArgs> onElapsed)
        {
            TryDetach(() =>
            {
                if (timer == null)
                    return;
                timer.Stop();
                timer.Elapsed -= onElapsed;
            });
        }

        /// <summary>
        /// Builds the strip above the history buttons: a clickable banner row with status text, a
        /// Cancel Queue button and a Details/Hide hint, over a collapsible details panel that holds
        /// a failure banner and a single details line.
        /// </summary>
        private void BuildDocumentQueueStatusSection()
        {
            // Dismissing this banner hides every failure up to the newest failed id, not only the
            // one shown.
            _documentQueueFailureBanner = new ErrorBanner(DismissDocumentQueueFailures, null, isDismissable: true, isActionButton: true);

            _documentQueueDetailsLabel = new Label
            {
                Text = "No queued document actions.",
                VerticalAlignment = VerticalAlignment.Top,
                TextColor = UiTheme.MutedText
            };

            _documentQueueBannerTextLabel = new Label
            {
                Text = "Queue: Ready",
                VerticalAlignment = VerticalAlignment.Top,
                TextColor = UiTheme.ButtonTextOnNeutral
            };
            _documentQueueBannerHintLabel = new Label
            {
                Text = "Details",
                VerticalAlignment = VerticalAlignment.Top,
                TextColor = UiTheme.MutedText
            };
            // Hidden and disabled until RefreshDocumentQueueCancelButton sees work that can be
            // cancelled.
            _documentQueueCancelButton = new Button { Text = "Cancel Queue" }
                .Describe("Cancels running and queued document actions.");
            _documentQueueCancelButton.Visible = false;
            _documentQueueCancelButton.Enabled = false;
            // Tooltip manager for the cancel button; Dispose releases it through
            // UiTeardownHelpers.
            _documentQueueTipMgr = new UITooltip(0.1);
            TooltipAttachHelpers.AttachDescribedTrees(_documentQueueTipMgr, _documentQueueCancelButton, true);
            // Stored so TearDownEvents can remove the same handler instance.
            _onDocumentQueueCancelClick = OnDocumentQueueCancelClick;
            _documentQueueCancelButton.Click += _onDocumentQueueCancelClick;

            // The status text stretches to take the spare width, which pushes the hint to the
            // right edge.
            var bannerRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = new Padding(8, 4),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(_documentQueueBannerTextLabel, HorizontalAlignment.Stretch, true),
                    _documentQueueCancelButton,
                    new StackLayoutItem(_documentQueueBannerHintLabel, HorizontalAlignment.Right, false)
                }
            };

            // The panel takes mouse-down, so a click anywhere on the strip toggles the details;
            // RefreshDocumentQueueBannerStyle resets its color on every refresh.
            _documentQueueBannerPanel = new Panel
            {
                Content = bannerRow,
                BackgroundColor = UiTheme.ButtonNeutralBackground
                }.Describe("Shows running, queued, recent, and failed document actions.");
            _onDocumentQueueBannerMouseDown = OnDocumentQueueBannerMouseDown;
            _documentQueueBannerPanel.MouseDown += _onDocumentQueueBannerMouseDown;

            // The failure banner sits above the details text, so a visible failure is the first
            // thing shown when the panel opens.
            var detailsContent = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 2,
                Padding = new Padding(8, 0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    _documentQueueFailureBanner,
                    _documentQueueDetailsLabel
                }
            };

            _documentQueueDetailsPanel = new Panel
            {
                Content = detailsContent
            };
            // Details start collapsed; clicking the banner or a new failure expands them.
            _documentQueueDetailsPanel.Visible = false;

            // The surface is the single control that InitializeMainView adds; the banner and the
            // details stack vertically inside it.
            _documentQueueSurface = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    _documentQueueBannerPanel,
                    _documentQueueDetailsPanel
                }
            };
        }

        /// <summary>
        /// Returns early until BuildDocumentQueueStatusSection has created the labels, which also
        /// covers calls after Dispose.
        /// </summary>
        private void RefreshDocumentQueueStatus()
        {
            if (_documentQueueBannerTextLabel == null || _documentQueueDetailsLabel == null)
                return;

            // One snapshot feeds every part of this refresh, so the header, colors, cancel button
            // and details line agree with each other.
            var snapshot = GarriZoPlugin.Instance?.DocumentActionQueue?.GetSnapshot();
            var running = snapshot?.Running?.ToList() ?? new List<DocumentActionStatusItem>();
            var queued = snapshot?.Queued?.ToList() ?? new List<DocumentActionStatusItem>();
            // Recent items are filtered first for dismissal, age and the row cap; everything below
            // works from this filtered list.
            var recent = GetVisibleRecentQueueItems(snapshot?.Recent);
            var backgroundTasks = GarriZoPlugin.Instance?.ActionRunner?.GetRunningTasks()?.ToList() ?? new List<ActionTaskInfo>();
            // Runner tasks count only when they report CanCancel, while any running or queued
            // document action always shows the button.
            var canCancelQueue = running.Count > 0 ||
                queued.Count > 0 ||
                backgroundTasks.Any(x => x?.CanCancel == true);

            // Failures at or below the dismissed id stay hidden, so dismissing once hides older
            // failures for good while newer ones still appear.
            var failedRows = recent
                .Where(x => x.State == DocumentActionUiState.Failed && x.Id > _documentQueueDismissedFailureId)
                .ToList();
            var visibleFailedCount = failedRows.Count;
            // Only filtered recent items count as activity, so once they all age out and no queue
            // or runner work remains, the banner drops to the idle background.
            var hasAnyActivity = running.Count > 0 || queued.Count > 0 || recent.Count > 0 || backgroundTasks.Count > 0;

            // The header, style, cancel button and failure banner are all updated before the
            // details text is rebuilt.
            _documentQueueBannerTextLabel.Text = BuildDocumentQueueHeader(running, queued, visibleFailedCount, recent, backgroundTasks);
            RefreshDocumentQueueBannerStyle(visibleFailedCount, hasAnyActivity);
            RefreshDocumentQueueCancelButton(canCancelQueue);
            RefreshDocumentQueueFailureBanner(failedRows);

            var rows = new List<string>();
            // Coalesced and rejected-duplicate notices are removed from the recent rows here,
            // because the header shows them.
            var detailRecent = GetVisibleRecentDetailQueueItems(recent);
            AddQueueRows(rows, "Running", running);
            AddQueueRows(rows, "Queued", queued);
            AddQueueRows(rows, "Recent", detailRecent);
            // Runner rows are listed only when the queue is idle, which avoids showing the same
            // work twice.
            if (running.Count == 0 && queued.Count == 0)
            {
                AddBackgroundRows(rows, backgroundTasks);
            }

            // Rows are joined on one line, for example "Running: Delete  |  Queued: Solve
            // massing".
            _documentQueueDetailsLabel.Text = rows.Count == 0
                ? "No queued document actions."
                : string.Join("  |  ", rows);
            // Runs last so the newest failure id is compared after the banner and text already
            // reflect it.
            AutoExpandForNewFailure(failedRows);
        }

        /// <summary>
        /// Toggles the details panel when the banner panel is clicked anywhere.
        /// </summary>
        private void OnDocumentQueueBannerMouseDown(object sender, MouseEventArgs e)
        {
            // Keeps a click on the Cancel button from also toggling the details panel.
            if (sender == _documentQueueCancelButton) return;
            // Null after Dispose, so a late mouse event does nothing.
            if (_documentQueueDetailsPanel == null) return;
            _documentQueueDetailsPanel.Visible = !_documentQueueDetailsPanel.Visible;
            RefreshDocumentQueueBannerHint();
            // Requests a repaint of the details panel after its visibility changes.
            _documentQueueDetailsPanel.Invalidate();
        }

        /// <summary>
        /// Errors from either cancel call are swallowed so the strip is still refreshed after a
        /// partial cancel.
        /// </summary>
        private void OnDocumentQueueCancelClick(object sender, EventArgs e)
        {
            try
            {
                // Both the queue and the runner are cancelled, matching canCancelQueue, which
                // counts work from either source.
                GarriZoPlugin.Instance?.DocumentActionQueue?.CancelAll("Queue canceled by user.");
                GarriZoPlugin.Instance?.ActionRunner?.CancelAllTasks();
            }
            catch { }

            // Refreshes at once, so the strip shows the cancel without waiting for the next tick
            // or queue event.
            RefreshDocumentQueueStatus();
        }

        /// <summary>
        /// Visible and Enabled move together, so the button is never shown while disabled.
        /// </summary>
        private void RefreshDocumentQueueCancelButton(bool canCancelQueue)
        {
            if (_documentQueueCancelButton == null)
                return;

            _documentQueueCancelButton.Visible = canCancelQueue;
            _documentQueueCancelButton.Enabled = canCancelQueue;
        }

        /// <summary>
        /// Three looks: any visible failure gives the danger background with fill-contrast text,
        /// activity without failures gives the neutral background, and an idle queue gives the
        /// section background.
        /// </summary>
        private void RefreshDocumentQueueBannerStyle(int failedCount, bool hasActivity)
        {
            if (_documentQueueBannerPanel == null || _documentQueueBannerTextLabel == null)
                return;

            if (failedCount > 0)
            {
                _documentQueueBannerPanel.BackgroundColor = UiTheme.ButtonDangerBackground;
                _documentQueueBannerTextLabel.TextColor = UiTheme.ButtonTextOnFill;

                if (_documentQueueBannerHintLabel != null)
                {
                    _documentQueueBannerHintLabel.TextColor = UiTheme.ButtonTextOnFill;
                }
            }
            else
            {
                _documentQueueBannerPanel.BackgroundColor = hasActivity
                    ? UiTheme.ButtonNeutralBackground
                    : UiTheme.SectionBackground;
                _documentQueueBannerTextLabel.TextColor = UiTheme.ButtonTextOnNeutral;
                if (_documentQueueBannerHintLabel != null)
                {
                    _documentQueueBannerHintLabel.TextColor = UiTheme.MutedText;
                }
            }

            // The hint is refreshed as part of restyling, so Details/Hide stays in step with the
            // panel's visibility.
            RefreshDocumentQueueBannerHint();
        }

        private void RefreshDocumentQueueBannerHint()
        {
            if (_documentQueueBannerHintLabel == null)
                return;

            // A missing details panel counts as collapsed, so the hint shows "Details".
            var expanded = _documentQueueDetailsPanel?.Visible ?? false;
            _documentQueueBannerHintLabel.Text = expanded ? "Hide" : "Details";
        }

        private static void AddQueueRows(List<string> rows, string section, IReadOnlyList<DocumentActionStatusItem> items)
        {
            if (rows == null || items == null || items.Count == 0)
                return;

            // Rows are capped across all sections: with 8 running items, queued and recent rows
            // add nothing.
            for (int i = 0; i < items.Count && rows.Count < QueuePanelMaxRows; i++)
            {
                rows.Add(FormatDocumentQueueRow(section, items[i]));
            }
        }

        private static void AddBackgroundRows(List<string> rows, IReadOnlyList<ActionTaskInfo> items)
        {
            // Shares the row cap with the queue rows; runner rows only fill the space the Running,
            // Queued and Recent sections left.
            if (rows == null || items == null || items.Count == 0)
                return;

            for (int i = 0; i < items.Count && rows.Count < QueuePanelMaxRows; i++)
            {
                rows.Add(FormatBackgroundQueueRow(items[i]));
            }
        }

        /// <summary>
        /// Shows failed[0] as the newest failure; this relies on the snapshot listing Recent newest
        /// first.
        /// </summary>
        private void RefreshDocumentQueueFailureBanner(IReadOnlyList<DocumentActionStatusItem> failed)
        {
            if (_documentQueueFailureBanner == null)
                return;

            if (failed == null || failed.Count == 0)
            {
                _documentQueueFailureBanner.HideErrorBanner();
                return;
            }

            // The banner shows only one failure even when several are visible; the header carries
            // the total count.
            var newest = failed[0];
            var message = string.IsNullOrWhiteSpace(newest.FailureMessage)
                ? FriendlyDocumentActionName(newest)
                : $"{FriendlyDocumentActionName(newest)}: {newest.FailureMessage}";
            // Example: a Solve massing failure with the message "Timed out" shows "Solve massing:
            // Timed out" under the fixed title.
            _documentQueueFailureBanner.ShowMessage("Queued document action failed.", message);
        }

        /// <summary>
        /// Reads a fresh snapshot, so the dismissal covers failures that arrived since the last
        /// refresh. Math.Max keeps the id from moving backwards.
        /// </summary>
        private void DismissDocumentQueueFailures()
        {
            // The newest failure is picked by highest Id rather than by list position, and the
            // snapshot's Recent is read without the on-screen row cap, so a failure beyond the
            // eight visible rows is covered too.
            var newestFailed = GarriZoPlugin.Instance?.DocumentActionQueue?.GetSnapshot()?.Recent
                ?.Where(x => x?.State == DocumentActionUiState.Failed)
                .OrderByDescending(x => x.Id)
                .FirstOrDefault();

            if (newestFailed != null)
            {
                _documentQueueDismissedFailureId = Math.Max(_documentQueueDismissedFailureId, newestFailed.Id);
            }

            // Refreshing at once hides the banner and restores the header without waiting for the
            // timer.
            RefreshDocumentQueueStatus();
        }

        /// <summary>
        /// Expands at most once per failure id, so a user who collapses the panel is not forced
        /// open again by the same failure on the next tick.
        /// </summary>
        private void AutoExpandForNewFailure(IReadOnlyList<DocumentActionStatusItem> failed)
        {
            if (failed == null || failed.Count == 0)
                return;

            // failed[0] is taken as the newest, the same assumption
            // RefreshDocumentQueueFailureBanner makes. Example: if id 5 has already been expanded,
            // a newest id of 5 returns here, while a newest id of 7 opens the panel and records 7.
            long newestFailedId = failed[0].Id;
            if (newestFailedId <= _documentQueueLastAutoExpandedFailureId)
                return;

            _documentQueueLastAutoExpandedFailureId = newestFailedId;

            // This only expands the panel and never collapses it, so closing it stays with the
            // user.
            if (_documentQueueDetailsPanel != null)
            {
                _documentQueueDetailsPanel.Visible = true;
                RefreshDocumentQueueBannerHint();
            }
        }

        /// <summary>
        /// Formats one details row. Example: a Recent Failed "Solve massing" item with ElapsedMs
        /// 900 and message "Timed out" gives "Recent: Solve massing (900ms): Timed out"; other
        /// states add no state text, since the section name carries it.
        /// </summary>
        private static string FormatDocumentQueueRow(string section, DocumentActionStatusItem task)
        {
            if (task == null)
                return string.Empty;

            var name = FriendlyDocumentActionName(task);
            var target = FriendlyDocumentActionTarget(task);
            var targetText = string.IsNullOrWhiteSpace(target) ? string.Empty : $" - {target}";
            var elapsed = task.ElapsedMs.HasValue ? $" ({task.ElapsedMs.Value}ms)" : string.Empty;
            var state = task.State == DocumentActionUiState.Failed && !string.IsNullOrWhiteSpace(task.FailureMessage)
                ? $": {task.FailureMessage}"
                : string.Empty;

            return $"{section}: {name}{targetText}{elapsed}{state}";
        }

        /// <summary>
        /// A target that looks like a file path or ends in .3dm is dropped, so a document path
        /// never shows up in the strip.
        /// </summary>
        private static string FriendlyDocumentActionTarget(DocumentActionStatusItem task)
        {
            if (task == null || string.IsNullOrWhiteSpace(task.TargetLabel))
                return string.Empty;

            // The label is trimmed before the checks, so " plan.3dm " is still caught by the
            // extension test.
            var target = task.TargetLabel.Trim();
            if (target.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            // A slash of either kind drops the target, so "Levels/3" is hidden even though it is
            // not a path.
            if (target.IndexOf('\\') >= 0 || target.IndexOf('/') >= 0)
                return string.Empty;

            return target;
        }

        /// <summary>
        /// Example: a running "SolveMassing" task started 4.21 s ago gives "Running: Solve massing
        /// (4.2s)".
        /// </summary>
        private static string FormatBackgroundQueueRow(ActionTaskInfo task)
        {
            if (task == null)
                return string.Empty;

            var elapsed = DateTime.UtcNow - task.StartedUtc;
            return $"Running: {FriendlyActionName(task.Name)} ({elapsed.TotalSeconds:0.0}s)";
        }

        /// <summary>
        /// Header priority: failures, then merge or duplicate notices, then running, queued, latest
        /// recent item, runner tasks, and finally "Ready".
        /// </summary>
        private static string BuildDocumentQueueHeader(
            IReadOnlyList<DocumentActionStatusItem> running,
            IReadOnlyList<DocumentActionStatusItem> queued,
            int failedCount,
            IReadOnlyList<DocumentActionStatusItem> recent,
            IReadOnlyList<ActionTaskInfo> backgroundRunning)
        {
            int runningCount = running?.Count ?? 0;
            int queuedCount = queued?.Count ?? 0;
            int backgroundRunningCount = backgroundRunning?.Count ?? 0;
            // Visible failures outrank everything else, so the header reads, for example, "Queue:
            // 2 failed" even while other work runs.
            if (failedCount > 0)
                return $"Queue: {failedCount} failed";

            var recentPolicyNotice = BuildRecentPolicyNotice(recent, runningCount, queuedCount);
            if (!string.IsNullOrWhiteSpace(recentPolicyNotice))
                return $"Queue: {recentPolicyNotice}";

            if (runningCount > 0)
            {
                // Only the first running item is named; queued items are shown as a count.
                var runningName = FriendlyDocumentActionName(running[0]);
                return queuedCount > 0
                    ? $"Queue: {runningName}... {queuedCount} queued"
                    : $"Queue: {runningName}...";
            }

            if (queuedCount > 0)
            {
                var queuedName = FriendlyDocumentActionName(queued[0]);
                // A single queued item is named and more are counted: one item gives "Queue:
                // Delete queued", three give "Queue: 3 queued".
                return queuedCount == 1
                    ? $"Queue: {queuedName} queued"
                    : $"Queue: {queuedCount} queued";
            }

            // recent is already filtered and capped, so its first entry is the latest item still
            // inside its retention window.
            var recentItem = recent?.FirstOrDefault();
            if (recentItem != null)
            {
                return $"Queue: {BuildRecentQueueHeader(recentItem)}";
            }

            if (backgroundRunningCount > 0)
            {
                // Example: three runner tasks whose first is named "Delete" give "Queue: Delete...
                // 2 more".
                var actionName = FriendlyActionName(backgroundRunning[0]?.Name);
                return backgroundRunningCount == 1
                    ? $"Queue: {actionName}..."
                    : $"Queue: {actionName}... {backgroundRunningCount - 1} more";
            }

            return "Queue: Ready";
        }

        /// <summary>
        /// Builds the header text for the latest recent item when nothing is failed, running or
        /// queued; Completed and Canceled include the action name, notices use fixed text, and
        /// other states use the FriendlyState wording.
        /// </summary>
        private static string BuildRecentQueueHeader(DocumentActionStatusItem latest)
        {
            if (latest == null)
                return "Ready";

            var name = FriendlyDocumentActionName(latest);
            switch (latest.State)
            {
                case DocumentActionUiState.Coalesced:
                    return "Updated queued action";
                case DocumentActionUiState.RejectedDuplicate:
                    return "Already queued";
                case DocumentActionUiState.Completed:
                    return $"{name} completed";
                case DocumentActionUiState.Canceled:
                    return $"{name} canceled";
                default:
                    return FriendlyState(latest);
            }
        }

        private static string BuildRecentPolicyNotice(
            IReadOnlyList<DocumentActionStatusItem> recent,
            int runningCount,
            int queuedCount)
        {
            // Only the first coalesced or rejected-duplicate item in Recent gives a notice; other
            // states are ignored here.
            var policyItem = recent?.FirstOrDefault(IsPolicyNoticeItem);
            // Without a notice item, the caller moves on to the running, queued and recent checks.
            if (policyItem == null)
                return null;

            string noticeText = BuildPolicyNoticeText(policyItem);
            string countsText = BuildCompactQueueCounts(runningCount, queuedCount);

            // Example: a rejected duplicate of "Solve massing" with one running item gives "Solve
            // massing already queued - 1 running".
            return string.IsNullOrWhiteSpace(countsText)
                ? noticeText
                : $"{noticeText} - {countsText}";
        }

        private static bool IsPolicyNoticeItem(DocumentActionStatusItem item)
        {
            return item != null &&
                (item.State == DocumentActionUiState.Coalesced ||
                 item.State == DocumentActionUiState.RejectedDuplicate);
        }

        private static string BuildPolicyNoticeText(DocumentActionStatusItem item)
        {
            var name = FriendlyDocumentActionName(item);
            if (item.State == DocumentActionUiState.RejectedDuplicate)
                return $"{name} already queued";

            // Coalesced items read "Updated queued" plus a short subject, for example "Updated
            // queued massing style" for "Apply massing style".
            return $"Updated queued {FriendlyQueuedUpdateSubject(name)}";
        }

        /// <summary>
        /// Example: "Apply facade style" becomes "facade style", giving "Updated queued facade
        /// style". "Rebuild facade zone" gives "rebuild".
        /// </summary>
        private static string FriendlyQueuedUpdateSubject(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "action";

            // Removes the leading "Apply " and lowercases the first letter of what remains.
            if (name.StartsWith("Apply ", StringComparison.OrdinalIgnoreCase))
                return LowerFirst(name.Substring("Apply ".Length));

            if (name.StartsWith("Rebuild ", StringComparison.OrdinalIgnoreCase))
                return "rebuild";

            if (name.StartsWith("Solve ", StringComparison.OrdinalIgnoreCase))
                return "solve";

            // Any other name only has its first letter lowercased, so "Delete" gives "delete".
            return LowerFirst(name);
        }

        private static string BuildCompactQueueCounts(int runningCount, int queuedCount)
        {
            if (runningCount <= 0 && queuedCount <= 0)
                return string.Empty;

            // Example: 2 running and 1 queued gives "2 running, 1 queued"; when only one kind is
            // present, the branches below name just that count.
            if (runningCount > 0 && queuedCount > 0)
                return $"{runningCount} running, {queuedCount} queued";

            if (runningCount > 0)
            {
                return runningCount == 1
                    ? "1 running"
                    : $"{runningCount} running";
            }

            // Reached only when queuedCount is positive and nothing is running.
            return queuedCount == 1
                ? "1 queued"
                : $"{queuedCount} queued";
        }

        /// <summary>
        /// Lowercases only the first character, using the invariant culture; blank input returns
        /// "action", so a notice never ends on an empty subject.
        /// </summary>
        private static string LowerFirst(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "action";

            // Trims before indexing, so leading spaces do not hide the first letter.
            text = text.Trim();
            if (text.Length == 1)
                return text.ToLowerInvariant();

            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Notice items are left out of the details because the header already shows them.
        /// </summary>
        private static List<DocumentActionStatusItem> GetVisibleRecentDetailQueueItems(IReadOnlyList<DocumentActionStatusItem> recent)
        {
            // Drops null and notice items but applies no age or row filter of its own; the caller
            // passes in the already filtered list.
            var result = new List<DocumentActionStatusItem>();
            if (recent == null)
                return result;

            for (int i = 0; i < recent.Count; i++)
            {
                var item = recent[i];
                if (item == null)
                    continue;

                if (IsPolicyNoticeItem(item))
                    continue;

                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Keeps failures not yet dismissed and items still inside their retention window, capped
        /// at QueuePanelMaxRows.
        /// </summary>
        private List<DocumentActionStatusItem> GetVisibleRecentQueueItems(IEnumerable<DocumentActionStatusItem> recent)
        {
            var result = new List<DocumentActionStatusItem>();
            if (recent == null)
                return result;

            // now is read once, so every item in this pass is aged against the same instant.
            var now = DateTimeOffset.UtcNow;
            foreach (var item in recent)
            {
                if (item == null)
                    continue;
                // Dismissed failures are dropped here too, so they neither show as rows nor count
                // as activity.
                if (item.State == DocumentActionUiState.Failed && item.Id <= _documentQueueDismissedFailureId)
                    continue;
                if (!ShouldShowRecentQueueItem(item, now))
                    continue;

                result.Add(item);
                // The scan stops after eight kept items, so later entries in Recent are not looked
                // at, even if some of them are failures.
                if (result.Count >= QueuePanelMaxRows)
                    break;
            }

            return result;
        }

        /// <summary>
        /// Failures never age out here; only a dismissal hides them.
        /// </summary>
        private static bool ShouldShowRecentQueueItem(DocumentActionStatusItem item, DateTimeOffset now)
        {
            if (item.State == DocumentActionUiState.Failed)
                return true;

            // Falls back from completion to start to acceptance time, so an item that never ran is
            // aged from when it was accepted.
            var finishedAt = item.CompletedAt ?? item.StartedAt ?? item.AcceptedAt;
            var age = (now - finishedAt).TotalSeconds;
            // Notice states age out after 4 s, all other non-failed states after 8 s.
            var retentionSeconds =
                item.State == DocumentActionUiState.Coalesced ||
                item.State == DocumentActionUiState.RejectedDuplicate
                    ? QueueRecentPolicySeconds
                    : QueueRecentSeconds;

            // A negative age, such as a timestamp slightly ahead of this clock, hides the item.
            // Example: a Completed item 9 s old is past the 8 s limit and hidden; a coalesced item
            // is kept for only 4 s.
            return age >= 0 &&
                age <= retentionSeconds;
        }

        /// <summary>
        /// Called from the constructor, before most controls exist, and again on every ThemeChanged
        /// event; every explicit color is guarded by a null check.
        /// </summary>
        private void ApplyTheme()
        {
            BackgroundColor = UiTheme.PanelBackground;
            if (_undoButton != null)
            {
                _undoButton.ApplyNeutralStyle();
            }
            if (_redoButton != null)
            {
                _redoButton.ApplyNeutralStyle();
            }

            if (Tabs?.Pages != null)
            {
                for (int i = 0; i < Tabs.Pages.Count; i++)
                {
                    if (Tabs.Pages[i] == null) continue;
                    Tabs.Pages[i].BackgroundColor = UiTheme.TabBackground;
                }
            }

            if (_tabsHost != null)
            {
                _tabsHost.BackgroundColor = UiTheme.TabBackground;
            }

            // Views built lazily may still be null here, and the is-Panel checks skip them.
            if (_licenseRequiredView is Panel licensePanel)
            {
                licensePanel.BackgroundColor = UiTheme.PanelBackground;
            }

            if (_uninitializedView is Panel initializePanel)
            {
                initializePanel.BackgroundColor = UiTheme.PanelBackground;
            }

            if (_licensedContentHost != null)
            {
                _licensedContentHost.BackgroundColor = UiTheme.PanelBackground;
            }

            if (_licenseConnectionStatusLabel != null)
            {
                _licenseConnectionStatusLabel.TextColor = UiTheme.MutedText;
            }

            // Runs last so the recursive pass can style children inside the containers colored
            // above.
            UiTheme.ApplyThemeRecursive(this);
        }

        /// <summary>
        /// Passes the new tab index straight to the plugin: 0 for Massing, 1 for Facade, following
        /// the page order. Tabs is read without a null check; TearDownEvents removes this handler
        /// before Dispose clears Tabs.
        /// </summary>
        private void OnTabsSelectedIndexChanged(object sender, EventArgs e)
        {
            GarriZoPlugin.Instance.PanelActions.TogglePreview(Tabs.SelectedIndex);
        }

        /// <summary>
        /// Builds the undo and redo buttons; they start enabled here, and SetHistoryButtonsEnabled
        /// sets their state on every refresh.
        /// </summary>
        private void BuildHistoryButtons()
        {
            _undoButton = new Button { Text = UndoHistoryIdleText }
                .Describe("Undo the last GarriZo history step.");
            _redoButton = new Button { Text = RedoHistoryIdleText }
                .Describe("Redo the last undone GarriZo history step.");

            _undoButton.ApplyIconButtonStyle(38, 25, 11f);
            _undoButton.ApplyNeutralStyle();

            _redoButton.ApplyIconButtonStyle(38, 25, 11f);
            _redoButton.ApplyNeutralStyle();

            // Horizontal row that InitializeMainView places between the queue strip and the tabs.
            _historyButtonsRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Items =
                {
                    _undoButton,
                    _redoButton
                }
            };

            // Handlers are stored so TearDownEvents can remove these exact instances.
            _onUndoClick = OnUndoClick;
            _onRedoClick = OnRedoClick;

            _undoButton.Click += _onUndoClick;
            _redoButton.Click += _onRedoClick;
        }

        private void OnUndoClick(object sender, EventArgs e)
        {
            // The enabled state set by SetHistoryButtonsEnabled is the only gate shown here; the
            // click goes straight to the plugin.
            GarriZoPlugin.Instance?.UndoHistory();
        }

        private void OnRedoClick(object sender, EventArgs e)
        {
            GarriZoPlugin.Instance?.RedoHistory();
        }

        /// <summary>
        /// Plugin, license and document-open events may come off the UI thread; without an Eto
        /// application the refresh runs inline.
        /// </summary>
        private void InitializeWhenReady(object sender, EventArgs e)
        {
            if (Application.Instance == null)
            {
                RefreshUiStateAndTogglePreview();
                return;
            }
            Application.Instance.AsyncInvoke(() => RefreshUiStateAndTogglePreview());
        }

        private void RefreshUiStateAndTogglePreview()
        {
            // The view refresh runs first, so the initialized check below sees the same state the
            // user now sees.
            RefreshUiState();

            // Preview toggling runs only once the document is fully initialized, since Tabs and
            // the plugin state are ready then.
            if (IsShowingInitializedUi())
            {
                GarriZoPlugin.Instance.PanelActions.TogglePreview(Tabs.SelectedIndex);
            }
        }

        private void RefreshUiState()
        {
            // _initializedView is null before InitializeMainView and after Dispose, so this also
            // makes the refresh a no-op on a disposed panel.
            if (_initializedView == null) return;

            // Three outcomes: initialized shows the tabs inside the licensed view; licensed but
            // not initialized shows the initialize prompt inside the same licensed view; anything
            // else shows the sign-in prompt.
            bool isInitialized = IsShowingInitializedUi();
            Control targetContent;
            if (isInitialized)
            {
                targetContent = GetLicensedView(_initializedView);
            }
            else if (GarriZoPlugin.Instance != null && GarriZoPlugin.Instance.HasValidLicenseToken)
            {
                targetContent = GetLicensedView(GetUninitializedView());
            }
            else
            {
                targetContent = GetLicenseRequiredView();
                // The warning banner is refreshed only on this path, because the sign-in view is
                // the one that contains it.
                RefreshLicenseServerWarningBanner();

                // The prompt resets only on entering the license view, so status text typed or
                // shown during a sign-in survives repeated refreshes.
                if (!ReferenceEquals(Content, targetContent))
                {
                    ResetLicensePrompt();
                }
            }

            Content = targetContent;
            // The history buttons follow the initialized state, so they are disabled on both
            // prompt views.
            SetHistoryButtonsEnabled(isInitialized);
        }

        private void SetHistoryButtonsEnabled(bool enabled)
        {
            if (_undoButton == null || _redoButton == null)
                return;

            // Labels return to idle on every call, so a busy "…" from an earlier restore never
            // sticks.
            _undoButton.Text = UndoHistoryIdleText;
            _redoButton.Text = RedoHistoryIdleText;

            if (!enabled)
            {
                _undoButton.Enabled = false;
                _redoButton.Enabled = false;
                return;
            }

            // While an undo or redo restore for this document is queued or running, both buttons
            // stay disabled so a second restore cannot be stacked on it.
            if (TryGetActiveHistoryRestore(out var activeRestore))
            {
                // The busy glyph goes on the button that matches the restore's DisplayName; any
                // other name leaves both glyphs idle but still disables both buttons.
                if (string.Equals(activeRestore.DisplayName, "Undo", StringComparison.Ordinal))
                    _undoButton.Text = HistoryBusyText;
                else if (string.Equals(activeRestore.DisplayName, "Redo", StringComparison.Ordinal))
                    _redoButton.Text = HistoryBusyText;

                _undoButton.Enabled = false;
                _redoButton.Enabled = false;
                return;
            }

            _undoButton.Enabled = true;
            _redoButton.Enabled = true;
        }

        /// <summary>
        /// Running items are searched before queued ones, so when both exist the running restore is
        /// the one reported.
        /// </summary>
        private static bool TryGetActiveHistoryRestore(out DocumentActionStatusItem activeRestore)
        {
            activeRestore = null;

            var plugin = GarriZoPlugin.Instance;
            var snapshot = plugin?.DocumentActionQueue?.GetSnapshot();
            if (plugin == null || snapshot == null)
                return false;

            // The key must match the one used when a history restore is enqueued; a different
            // format would leave the buttons always enabled.
            string historyKey = $"History.Restore:{plugin.DocumentSerialNumber}";

            if (snapshot.Running != null)
            {
                foreach (var item in snapshot.Running)
                {
                    if (IsHistoryRestoreItem(item, historyKey))
                    {
                        activeRestore = item;
                        return true;
                    }
                }
            }

            if (snapshot.Queued != null)
            {
                foreach (var item in snapshot.Queued)
                {
                    if (IsHistoryRestoreItem(item, historyKey))
                    {
                        activeRestore = item;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Ordinal, case-sensitive key comparison; a null item never matches.
        /// </summary>
        private static bool IsHistoryRestoreItem(DocumentActionStatusItem item, string key)
        {
            return item != null && string.Equals(item.Key, key, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false at the first failed check, in this order: plugin and tabs present, valid
        /// license token, a document, readable plugin data, then initialization for that exact
        /// document.
        /// </summary>
        private bool IsShowingInitializedUi()
        {
            var plugin = GarriZoPlugin.Instance;
            if (plugin == null || Tabs == null)
                return false;

            if (!plugin.HasValidLicenseToken)
                return false;

            // The plugin's own document takes precedence over the active one, so while the plugin
            // has a document, switching the active document does not change the result.
            var currentDocument = plugin.CurrentDocument ?? RhinoDoc.ActiveDoc;
            if (currentDocument == null)
                return false;

            if (!plugin.HasReadablePluginData(currentDocument))
                return false;

            // The plugin must be initialized for this exact document; a different active document
            // shows the initialize prompt.
            return plugin.IsInitialized && plugin.DocumentSerialNumber == currentDocument.RuntimeSerialNumber;
        }

        private void OnInitializeButtonClick(object sender, EventArgs e)
        {
            var plugin = GarriZoPlugin.Instance;
            var currentDocument = RhinoDoc.ActiveDoc;
            // Acts on the active document, not the plugin's stored one, and does nothing without a
            // valid token.
            if (plugin == null || currentDocument == null || !plugin.HasValidLicenseToken)
                return;

            // Initialization happens only if the plugin data could be made readable; otherwise the
            // view stays unchanged.
            if (plugin.EnsureReadablePluginData(currentDocument))
            {
                // The serial number is set before InitializeForDoc, so the IsShowingInitializedUi
                // check matches when RefreshUiState runs.
                plugin.DocumentSerialNumber = currentDocument.RuntimeSerialNumber;
                plugin.InitializeForDoc(currentDocument, "UnifiedForm.InitializeButton");
                RefreshUiState();
            }
        }

        /// <summary>
        /// An async void event handler: all work after the dialog sits inside try/catch/finally, so
        /// a failure surfaces in a message box and the view is refreshed either way.
        /// </summary>
        private async void OnLicenseSignOutClick(object sender, EventArgs e)
        {
            var plugin = GarriZoPlugin.Instance;
            if (plugin == null)
                return;

            // In scripted or test bypass mode the dialog is skipped and "No" is used, meaning
            // sign-out without detaching.
            DialogResult result = plugin.IsInScriptedMode || plugin.IsTestLicenseBypassEnabledForTesting
                ? DialogResult.No
                : MessageBox.Show(
                    this,
                    "Choose sign-out behavior:\n\n" +
                    "Yes: Save state and detach all managed facade blocks for offline work.\n" +
                    "No: Sign out immediately.\n" +
                    "Cancel: Keep current state.",
                    "Sign Out",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxType.Question,
                    MessageBoxDefaultButton.Default);

            // Cancel leaves everything untouched, including the sign-out button's enabled state.
            if (result == DialogResult.Cancel)
                return;

            // The button stays disabled until RefreshUiState rebuilds the licensed view, which
            // sets Enabled again.
            if (_licenseSignOutButton != null)
            {
                _licenseSignOutButton.Enabled = false;
            }

            try
            {
                if (result == DialogResult.Yes)
                {
                    SetLicenseStatus("Saving and detaching facade blocks before sign-out...", UiTheme.MutedText);
                    // Detaching runs before sign-out while the license is still valid; a failure
                    // skips sign-out and shows the message.
                    await DetachAllManagedFacadeBlocksForSignOutAsync(plugin);
                }

                // Sign-out uses CancellationToken.None, so panel teardown does not stop it.
                await plugin.SignOutLicenseAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                // The exception message is shown as it is, including the rejected-duplicate
                // message thrown by the detach path.
                MessageBox.Show(this, ex.Message, "GarriZo License", MessageBoxButtons.OK, MessageBoxType.Error);
            }
            finally
            {
                // The refresh normally switches to the sign-in view; if sign-out failed, it
                // rebuilds the licensed header, which enables the sign-out button again.
                RefreshUiState();
            }
        }

        /// <summary>
        /// Runs the detach through the document action queue when one exists, and calls the core
        /// method directly when it does not.
        /// </summary>
        private async Task DetachAllManagedFacadeBlocksForSignOutAsync(GarriZoPlugin plugin)
        {
            if (plugin == null)
                return;

            var queue = plugin.DocumentActionQueue;
            if (queue == null)
            {
                await DetachAllManagedFacadeBlocksForSignOutCoreAsync(plugin).ConfigureAwait(false);
                return;
            }

            // Going through the queue keeps the detach in order with other document mutations; a
            // rejected duplicate becomes an error so sign-out does not go ahead half-detached.
            var result = await queue.EnqueueAsync(
                "License.SignOutDetachManagedFacadeBlocks",
                new DocumentActionOptions
                {
                    Key = $"License.SignOutDetachManagedFacadeBlocks:{plugin.DocumentSerialNumber}",
                    Kind = DocumentActionKind.MutationWithCompute,
                    DuplicatePolicy = DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
                    ShowInBackgroundDialog = true
                },
                _ => DetachAllManagedFacadeBlocksForSignOutCoreAsync(plugin)).ConfigureAwait(false);

            // A rejected result means another detach already holds this key for the document.
            if (result.Rejected)
                throw new InvalidOperationException("A facade detach action is already running. Please try again after it finishes.");
        }

        /// <summary>
        /// Detaches the linked managed preview objects, reports progress on the command prompt,
        /// then saves and refreshes on the UI thread.
        /// </summary>
        private async Task DetachAllManagedFacadeBlocksForSignOutCoreAsync(GarriZoPlugin plugin)
        {
            var facadeDesigner = plugin?.FacadeDesigner;
            if (facadeDesigner == null)
                return;

            int detachedCount = await facadeDesigner.UnlinkAllLinkedManagedPreviewObjectsAsync(
                200,
                (done, total) =>
                {
                    // Progress example: after 40 of 120 objects the prompt reads "Detaching facade
                    // blocks... 40/120".
                    RhinoApp.SetCommandPrompt($"Detaching facade blocks... {done}/{total}");
                },
                /*allowExactGeometryCheckForDoubtful*/ true).ConfigureAwait(false);

            // Resets the prompt changed by the progress callback.
            RhinoApp.SetCommandPrompt("Command");

            // Saving, redrawing and label updates must run on the UI thread, since the awaits
            // above used ConfigureAwait(false).
            await FormUiHelpers.InvokeOnUiThreadAsync(() =>
            {
                // State is saved after detaching, so the saved document reflects the unlinked
                // blocks.
                plugin.SaveStateToDocument();
                plugin.FacadeForm?.RefreshRelinkButtonText();
                plugin.CurrentDocument?.Views.Redraw();
                // Example status: "Detached 12 managed facade block(s)."; a count of zero gives
                // the line saying none were found.
                SetLicenseStatus(
                    detachedCount > 0
                        ? $"Detached {detachedCount} managed facade block(s)."
                        : "No linked managed facade blocks were found to detach.",
                    UiTheme.MutedText);
            }, "UnifiedForm.InvokeOnUiThreadAsync").ConfigureAwait(false);
        }

        /// <summary>
        /// Flow: reject repeat clicks and a blank email, re-test the server if it was last seen
        /// down, then set the busy flag, create a fresh token and await the verification outcome.
        /// Every path after the busy flag is set ends in the finally block that clears it.
        /// </summary>
        private async void OnLicenseSignInClick(object sender, EventArgs e)
        {
            var plugin = GarriZoPlugin.Instance;
            // The active document is captured at click time and passed on, so initialization after
            // verification targets that document even if another one becomes active while waiting.
            var doc = RhinoDoc.ActiveDoc;
            if (plugin == null) return;

            // Ignores repeated clicks while a sign-in is already waiting for email verification.
            if (_isAuthenticatingLicense)
            {
                return;
            }

            var email = _licenseEmailTextBox?.Text;
            // Only blank input is rejected here; the address format is not checked.
            if (string.IsNullOrWhiteSpace(email))
            {
                SetLicenseStatus("Enter a valid email address.", UiTheme.ErrorText);
                return;
            }

            // No need to test for server connection every time.
            if (plugin.IsLicenseServerUnavailable || (PluginState.ServerChecked && PluginState.ServerResult != null && !PluginState.ServerResult.Success))
            {
                SetLicenseStatus("Checking license server connection...", UiTheme.MutedText);

                // The connection test is awaited without a token, and the Cancel button is still
                // hidden at this point, so nothing in the panel stops it.
                var connectionResult = await HttpHelpers.TestRootAsync();

                // The result is stored in the shared PluginState, where
                // RefreshLicenseServerWarningBanner and the next click read it.
                PluginState.ServerChecked = true;
                PluginState.ServerResult = connectionResult;

                // A reachable server must also return a valid message; anything else keeps the
                // warning and ends the attempt before the busy flag is set.
                if (connectionResult != null && connectionResult.Success && connectionResult.IsValidMessage)
                {
                    plugin.MarkLicenseServerHealthy();
                    RefreshLicenseServerWarningBanner();
                }
                else
                {
                    RefreshLicenseServerWarningBanner();
                    SetLicenseStatus("The license server is unavailable right now. Please try again.", UiTheme.ErrorText);
                    return;
                }
            }

            _isAuthenticatingLicense = true;
            // Any earlier token is cancelled before a new one is made, so only one pending sign-in
            // can finish.
            _licenseAuthCts?.Cancel();
            _licenseAuthCts = new CancellationTokenSource();
            // Switches the buttons and banners into sign-in mode before the await, so the Cancel
            // row is shown while polling.
            RefreshLicenseAuthUi(isAuthenticating: true);
            SetLicenseStatus("Check your email and click the verification link to continue.", UiTheme.MutedText);

            try
            {
                // The outcome is checked here only for failure states; a completed outcome has
                // already been handled inside SignInInternalAsync.
                TrySetSignInOutcomeStatus(await SignInInternalAsync(plugin, doc, email.Trim(), _licenseAuthCts.Token));
            }
            catch (OperationCanceledException)
            {
                SetLicenseStatus("License sign-in cancelled.", UiTheme.MutedText);
            }
            catch (InvalidOperationException ex) when (string.Equals(ex.Message, "The license server is unavailable right now. Please try again.", StringComparison.Ordinal))
            {
                PluginState.ServerChecked = true;
                PluginState.ServerResult = new HttpHelpers.HttpResult
                {
                    Success = false,
                    Error = ex.Message
                };
                RefreshLicenseServerWarningBanner();
                // Every sign-in failure other than cancellation tells the plugin that the license
                // is invalid.
                plugin.HandleLicenseInvalid("License sign-in failed");
                SetLicenseStatus(ex.Message, UiTheme.ErrorText);
            }
            catch (Exception ex)
            {
                plugin.HandleLicenseInvalid("License sign-in failed");
                SetLicenseStatus(ex.Message, UiTheme.ErrorText);
            }
            finally
            {
                // Always clears the busy flag so the Sign In button comes back after success,
                // failure or cancel.
                _isAuthenticatingLicense = false;
                RefreshLicenseAuthUi(isAuthenticating: false);
            }
        }

        /// <summary>
        /// Cancel only asks the plugin to stop the pending sign-in; the sign-in handler's own catch
        /// or outcome handling then shows the final status.
        /// </summary>
        private async void OnLicenseCancelClick(object sender, EventArgs e)
        {
            // Only acts while a sign-in is polling; otherwise the click is ignored.
            if (!_isAuthenticatingLicense)
            {
                return;
            }

            var plugin = GarriZoPlugin.Instance;
            if (_licenseCancelButton != null)
            {
                // Disabled at once, so repeated clicks cannot send more cancel requests while one
                // is in flight.
                _licenseCancelButton.Enabled = false;
            }

            try
            {
                SetLicenseStatus("Cancelling license sign-in...", UiTheme.MutedText);
                // Cancellation goes through the plugin rather than through _licenseAuthCts, which
                // this handler does not touch.
                if (plugin != null)
                    await plugin.CancelPendingLicenseAuthenticationAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                ReleaseConsole.WriteLine("License cancel failed: " + ex.Message);
                // The button is enabled again only on failure, so the user can retry the cancel.
                if (_licenseCancelButton != null)
                {
                    _licenseCancelButton.Enabled = true;
                }
            }
        }

        private async Task<AuthClient.LongPollOutcome> SignInInternalAsync(
            GarriZoPlugin plugin,
            RhinoDoc doc,
            string email,
            CancellationToken cancellationToken)
        {
            // Awaits the plugin's authentication with the caller's token; SignInForTestingAsync
            // passes CancellationToken.None here.
            var outcome = await plugin.AuthenticateLicenseAsync(email, cancellationToken);
            // A missing or unfinished outcome is returned unchanged for TrySetSignInOutcomeStatus
            // to explain.
            if (outcome == null || !outcome.IsCompleted)
            {
                return outcome;
            }

            // This label lives in the sign-in view, which RefreshUiState below leaves once the
            // plugin reports a valid token.
            SetLicenseStatus("License verified. Initializing GarriZo...", UiTheme.SuccessText);

            // Without an active document, or if plugin data cannot be made readable, sign-in still
            // succeeds and the panel shows the initialize prompt.
            if (doc != null && plugin.EnsureReadablePluginData(doc))
            {
                plugin.DocumentSerialNumber = doc.RuntimeSerialNumber;
                plugin.InitializeForDoc(doc, "UnifiedForm.LicenseSignIn");
            }

            // The refresh runs here, inside the awaited call, so the test helper gets the switched
            // view as well as the click handler.
            RefreshUiState();
            return outcome;
        }

        private void RefreshLicenseServerWarningBanner()
        {
            if (_licenseRestoreBanner == null || _licenseServerWarningBanner == null)
                return;

            // Width is synced first, so any banner shown below already has the current width.
            UpdateLicenseServerWarningBannerWidth();

            var plugin = GarriZoPlugin.Instance;
            // The sign-in and session-restore notices take priority and hide the server warning.
            if (_isAuthenticatingLicense)
            {
                _licenseRestoreBanner.ShowMessage(
                    "Signing in",
                    "Check your email and complete verification to continue.");
                _licenseServerWarningBanner.HideErrorBanner();
            }
            else if (plugin != null && plugin.IsRestoringPersistedLicenseSession)
            {
                _licenseRestoreBanner.ShowMessage(
                    "Signing in",
                    "Restoring your saved GarriZo license session. Please wait.");
                _licenseServerWarningBanner.HideErrorBanner();
            }
            else
            {
                _licenseRestoreBanner.HideErrorBanner();

                // The same condition that makes the sign-in handler re-test the server: the
                // plugin's flag or a stored failed check.
                if ((plugin != null && plugin.IsLicenseServerUnavailable) ||
                    (PluginState.ServerChecked && PluginState.ServerResult != null && !PluginState.ServerResult.Success))
                {
                    _licenseServerWarningBanner.ShowMessage(
                        "License server unavailable",
                        "Cannot reach the licensing server right now. Check your connection and try again.");
                }
                else
                {
                    _licenseServerWarningBanner.HideErrorBanner();
                }
            }

            // Prompt and Cancel row visibility depend on the same sign-in and restore flags as the
            // banners.
            UpdateLicensePromptVisibility();
        }

        private void UpdateLicenseServerWarningBannerWidth()
        {
            if (_licenseRestoreBanner == null || _licenseServerWarningBanner == null)
                return;

            // Falls back to this panel's width until the sign-in view exists.
            int availableWidth = _licenseRequiredView != null
                ? _licenseRequiredView.Width
                : Width;

            // The width is 0 before the first layout; skipping then keeps the banners from being
            // forced to the 260 minimum too early.
            if (availableWidth <= 0)
                return;

            // Example: a 400 px view gives 376 px banners; anything below 284 px still gives 260
            // px.
            int bannerWidth = Math.Max(260, availableWidth - 24);

            if (_licenseRestoreBanner.Width != bannerWidth)
                _licenseRestoreBanner.Width = bannerWidth;

            if (_licenseServerWarningBanner.Width != bannerWidth)
                _licenseServerWarningBanner.Width = bannerWidth;
        }

        /// <summary>
        /// The licensed header is built once; later calls only refresh its text and swap the hosted
        /// content.
        /// </summary>
        private Control GetLicensedView(Control mainContent)
        {
            if (_licensedView == null)
            {
                // The header controls are created here, on the first licensed display, not in the
                // constructor.
                _licenseSummaryLabel = new Label { VerticalAlignment = VerticalAlignment.Top };
                _licenseConnectionStatusLabel = new Label();
                _licenseSignOutButton = new Button { Text = "Sign Out" };
                _licenseSignOutButton.Click += OnLicenseSignOutClick;

                // Starts empty; the assignment at the end of this method places the given content.
                _licensedContentHost = new Panel
                {
                    Content = null
                };

                _licensedView = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 8,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new StackLayout
                        {
                            BackgroundColor = UiTheme.SectionBackground,
                            Padding = new Padding(8),
                            Orientation = Orientation.Vertical,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            Items =
                            {
                                new StackLayout
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 8,
                                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                                    VerticalContentAlignment = VerticalAlignment.Top,
                                    Items =
                                    {
                                        new StackLayoutItem(_licenseSummaryLabel, true),
                                        _licenseSignOutButton
                                    }
                                },
                                _licenseConnectionStatusLabel
                            }
                        },
                        new StackLayoutItem(_licensedContentHost, HorizontalAlignment.Stretch, true)
                    }
                };
            }

            var plugin = GarriZoPlugin.Instance;
            // A blank organization or email falls back to placeholder text, so the summary has
            // both parts, for example "Licensed: Unknown organization | Unknown user".
            var organizationText = plugin != null && !string.IsNullOrWhiteSpace(plugin.LicensedOrganization)
                ? plugin.LicensedOrganization
                : "Unknown organization";
            var emailText = plugin != null && !string.IsNullOrWhiteSpace(plugin.LicensedEmail)
                ? plugin.LicensedEmail
                : "Unknown user";

            if (_licenseSummaryLabel != null)
            {
                _licenseSummaryLabel.Text = $"Licensed: {organizationText} | {emailText}";
            }

            if (_licenseConnectionStatusLabel != null)
            {
                // Offline grace mode is checked before plain unavailability, so it wins when both
                // are true.
                if (plugin != null && plugin.IsUsingOfflineGracePeriod)
                {
                    var unavailableSinceText = GetUnavailableSinceText(plugin);
                    _licenseConnectionStatusLabel.Text =
                        $"License server unreachable since {unavailableSinceText}. Running in offline grace mode.";
                    _licenseConnectionStatusLabel.TextColor = UiTheme.WarningText;
                }
                else if (plugin != null && plugin.IsLicenseServerUnavailable)
                {
                    var unavailableSinceText = GetUnavailableSinceText(plugin);
                    _licenseConnectionStatusLabel.Text =
                        $"License server unreachable since {unavailableSinceText}. Reconnect pending.";
                    _licenseConnectionStatusLabel.TextColor = UiTheme.WarningText;
                }
                else
                {
                    _licenseConnectionStatusLabel.Text = "License server connected.";
                    _licenseConnectionStatusLabel.TextColor = UiTheme.MutedText;
                }
            }

            if (_licenseSignOutButton != null)
            {
                // Sign-out is blocked while a sign-in is polling.
                _licenseSignOutButton.Enabled = !_isAuthenticatingLicense;
            }

            // Content is assigned only when it changes, which avoids re-parenting the same control
            // on every 0.2 s refresh.
            if (_licensedContentHost != null && !ReferenceEquals(_licensedContentHost.Content, mainContent))
            {
                _licensedContentHost.Content = mainContent;
            }

            return _licensedView;
        }

        /// <summary>
        /// Testing helpers follow. GetLicenseRequiredView builds and caches the sign-in view if it
        /// is missing, which the comparison with Content needs.
        /// </summary>
        internal bool IsLicenseRequiredForTesting()
        {
            return ReferenceEquals(Content, GetLicenseRequiredView());
        }

        /// <summary>
        /// Returns "license_required", "licensed_initialized", "licensed_uninitialized" or
        /// "unknown" by comparing Content with the cached views.
        /// </summary>
        internal string GetUiStateForTesting()
        {
            if (ReferenceEquals(Content, GetLicenseRequiredView()))
                return "license_required";

            if (ReferenceEquals(Content, _licensedView))
                return IsShowingInitializedUi() ? "licensed_initialized" : "licensed_uninitialized";

            return "unknown";
        }

        internal string GetLicenseSummaryTextForTesting()
        {
            return _licenseSummaryLabel?.Text ?? string.Empty;
        }

        internal string GetLicensePromptTextForTesting()
        {
            return _licenseStatusLabel?.Text ?? string.Empty;
        }

        internal string GetLicenseConnectionStatusTextForTesting()
        {
            return _licenseConnectionStatusLabel?.Text ?? string.Empty;
        }

        internal void RefreshForTesting()
        {
            RefreshUiState();
        }

        /// <summary>
        /// Finishes at once when a valid token already exists; otherwise it follows the Sign In
        /// button's path without the busy flag, the server check or the outcome messages.
        /// </summary>
        internal Task SignInForTestingAsync(string email)
        {
            var plugin = GarriZoPlugin.Instance;
            var doc = RhinoDoc.ActiveDoc;

            if (plugin == null)
                throw new InvalidOperationException("GarriZo plugin instance was null.");

            if (plugin.HasValidLicenseToken)
                return Task.CompletedTask;

            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Email cannot be empty.", nameof(email));

            return SignInInternalAsync(plugin, doc, email.Trim(), CancellationToken.None);
        }

        /// <summary>
        /// Fills the email box and fires the real click handler; because that handler is async
        /// void, this returns once the handler reaches its first await.
        /// </summary>
        internal void BeginSignInForTesting(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                throw new ArgumentException("Email cannot be empty.", nameof(email));

            // Makes sure the license view and its text box exist before filling in the email.
            GetLicenseRequiredView();
            if (_licenseEmailTextBox != null)
            {
                _licenseEmailTextBox.Text = email.Trim();
            }

            OnLicenseSignInClick(this, EventArgs.Empty);
        }

        /// <summary>
        /// Skips the dialog and detach path of the Sign Out button; when already signed out it only
        /// refreshes.
        /// </summary>
        internal async Task SignOutForTestingAsync()
        {
            var plugin = GarriZoPlugin.Instance;
            if (plugin == null)
                throw new InvalidOperationException("GarriZo plugin instance was null.");

            if (!plugin.HasValidLicenseToken)
            {
                RefreshUiState();
                return;
            }

            await plugin.SignOutLicenseAsync(CancellationToken.None);
            RefreshUiState();
        }

        /// <summary>
        /// Runs the real handler; in scripted or test bypass mode it takes the "No" branch without
        /// showing a dialog.
        /// </summary>
        internal void BeginSignOutForTesting()
        {
            OnLicenseSignOutClick(this, EventArgs.Empty);
        }

        /// <summary>
        /// The license view is built once and cached; its identity is what the testing helpers
        /// compare with Content.
        /// </summary>
        private Control GetLicenseRequiredView()
        {
            if (_licenseRequiredView != null)
            {
                return _licenseRequiredView;
            }

            // The email box has a fixed width of 260.
            _licenseEmailTextBox = new TextBox
            {
                PlaceholderText = "Enter your license email",
                Width = 260
            };

            _licenseSignInButton = new Button { Text = "Sign In" };
            // Sign In and Cancel live for as long as the cached view; Cancel starts hidden, and
            // SetLicenseAuthButtonsState shows it during a sign-in.
            _licenseSignInButton.Click += OnLicenseSignInClick;

            _licenseCancelButton = new Button { Text = "Cancel", Visible = false };
            _licenseCancelButton.Click += OnLicenseCancelClick;

            // Default prompt text; ResetLicensePrompt restores the same string.
            _licenseStatusLabel = new Label
            {
                Text = "Enter your email to verify this device."
            };

            // Grouped so UpdateLicensePromptVisibility can hide the explanation, email box, Sign
            // In button and status label in one step while signing in or restoring.
            _licensePromptContent = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Spacing = 10,
                Items =
                {
                    new Label
                    {
                        Text = "GarriZo requires an active license before this document can be initialized."
                    },
                    _licenseEmailTextBox,
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Items =
                        {
                            _licenseSignInButton
                        }
                    },
                    _licenseStatusLabel
                }
            };

            // Holds the Cancel button in a row of its own, outside the prompt, so it can stay
            // visible while the prompt is hidden during sign-in.
            _licenseAuthActionsRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Visible = false,
                Items =
                {
                    _licenseCancelButton
                }
            };

            // Color.FromArgb here takes the channels in the order red, green, blue, alpha.
            _licenseRestoreBanner = new ErrorBanner(
                null,
                Color.FromArgb(107, 169, 214, 255),
                isDismissable: false,
                isActionButton: false);

            _licenseServerWarningBanner = new ErrorBanner(
                null,
                Color.FromArgb(194, 128, 0, 255),
                isDismissable: false,
                isActionButton: false);

            // Top to bottom: restore banner, server warning, Cancel row, then the prompt.
            _licenseRequiredView = new Panel
            {
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Padding = new Padding(12, 16, 12, 12),
                    Spacing = 10,
                    Items =
                    {
                        new StackLayoutItem(_licenseRestoreBanner, HorizontalAlignment.Stretch, false),
                        new StackLayoutItem(_licenseServerWarningBanner, HorizontalAlignment.Stretch, false),
                        _licenseAuthActionsRow,
                        _licensePromptContent
                    }
                }
            };

            // A lambda kept in a field so teardown can remove it; the banner widths follow the
            // view's width on every resize.
            _onLicenseRequiredViewSizeChanged = (sender, args) =>
            {
                UpdateLicenseServerWarningBannerWidth();
            };
            _licenseRequiredView.SizeChanged += _onLicenseRequiredViewSizeChanged;

            // Sets the banners and prompt visibility for the current state before the view is
            // first shown.
            RefreshLicenseServerWarningBanner();
            UpdateLicensePromptVisibility();

            return _licenseRequiredView;
        }

        /// <summary>
        /// Built once and cached; the Initialize button's handler acts on the active document.
        /// </summary>
        private Control GetUninitializedView()
        {
            if (_uninitializedView != null)
            {
                return _uninitializedView;
            }

            _initializeButton = new Button { Text = "Initialize GarriZo" };
            _initializeButton.Click += OnInitializeButtonClick;

            _uninitializedView = new Panel
            {
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Top,
                    Spacing = 10,
                    Items =
                    {
                        new Label { Text = "GarriZo is not initialized for this document." },
                        _initializeButton
                    }
                }
            };

            return _uninitializedView;
        }
        /// <summary>
        /// Formats, in local time, when the server became unreachable, or returns "unknown" when no
        /// time is recorded.
        /// </summary>
        private static string GetUnavailableSinceText(GarriZoPlugin plugin)
        {
            if (plugin == null || !plugin.LicenseServerUnavailableSinceUtc.HasValue)
                return "unknown";

            var value = plugin.LicenseServerUnavailableSinceUtc.Value;
            value = value.ToLocalTime();

            // "g" gives the short date and time in the current culture.
            return value.ToString("g");
        }

        private void RefreshLicenseAuthUi(bool isAuthenticating)
        {
            // Buttons, banners and prompt visibility are updated together in one call.
            SetLicenseAuthButtonsState(isAuthenticating);
            RefreshLicenseServerWarningBanner();
            UpdateLicensePromptVisibility();
        }

        /// <summary>
        /// Returns false for null or completed outcomes, leaving the status the caller set earlier
        /// in place.
        /// </summary>
        private bool TrySetSignInOutcomeStatus(AuthClient.LongPollOutcome outcome)
        {
            if (outcome == null || outcome.IsCompleted)
                return false;

            // Each known failure state gets its own message; any other state returns false and
            // leaves the "Check your email" text in place.
            switch (outcome.State)
            {
                case AuthClient.LongPollOutcomeState.Cancelled:
                    SetLicenseStatus("License sign-in cancelled.", UiTheme.MutedText);
                    return true;
                case AuthClient.LongPollOutcomeState.Expired:
                    SetLicenseStatus("License confirmation expired. Please try again.", UiTheme.ErrorText);
                    return true;
                case AuthClient.LongPollOutcomeState.Failed:
                    SetLicenseStatus("License verification failed.", UiTheme.ErrorText);
                    return true;
                case AuthClient.LongPollOutcomeState.NotFound:
                    SetLicenseStatus("License verification session was not found.", UiTheme.ErrorText);
                    return true;
                case AuthClient.LongPollOutcomeState.TimedOut:
                    SetLicenseStatus("License verification timed out. Please try again.", UiTheme.ErrorText);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Does nothing until the sign-in view has been built.
        /// </summary>
        private void SetLicenseStatus(string text, Color color)
        {
            if (_licenseStatusLabel == null)
                return;

            _licenseStatusLabel.Text = text;
            _licenseStatusLabel.TextColor = color;
        }

        private void UpdateLicensePromptVisibility()
        {
            if (_licensePromptContent == null)
                return;

            var plugin = GarriZoPlugin.Instance;
            var isRestoringSession = plugin != null && plugin.IsRestoringPersistedLicenseSession;
            // The prompt is hidden while signing in or restoring; only an active sign-in shows the
            // Cancel row.
            var shouldHidePrompt = _isAuthenticatingLicense || isRestoringSession;

            _licensePromptContent.Visible = !shouldHidePrompt;

            if (_licenseAuthActionsRow != null)
            {
                // During a session restore the Cancel row stays hidden, even if the sign-in flag
                // is set.
                _licenseAuthActionsRow.Visible = _isAuthenticatingLicense && !isRestoringSession;
            }
        }

        /// <summary>
        /// Clears the licensed header texts and restores the default prompt; RefreshUiState calls
        /// it only when switching into the sign-in view.
        /// </summary>
        private void ResetLicensePrompt()
        {
            SetLicenseAuthButtonsState(_isAuthenticatingLicense);
            UpdateLicensePromptVisibility();

            if (_licenseSummaryLabel != null)
            {
                _licenseSummaryLabel.Text = string.Empty;
            }

            if (_licenseConnectionStatusLabel != null)
            {
                _licenseConnectionStatusLabel.Text = string.Empty;
                _licenseConnectionStatusLabel.TextColor = UiTheme.MutedText;
            }

            SetLicenseStatus("Enter your email to verify this device.", UiTheme.MutedText);
        }

        /// <summary>
        /// Sign In and Cancel are opposites: Sign In is enabled exactly when Cancel is not.
        /// </summary>
        private void SetLicenseAuthButtonsState(bool isAuthenticating)
        {
            if (_licenseSignInButton != null)
            {
                _licenseSignInButton.Enabled = !isAuthenticating;
            }

            if (_licenseCancelButton != null)
            {
                _licenseCancelButton.Visible = isAuthenticating;
                _licenseCancelButton.Enabled = isAuthenticating;
            }
        }

        // IPanel implementation for Rhino windows
        void IPanel.PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            var plugin = GarriZoPlugin.Instance;
            if (plugin == null) return;

            // The panel's document becomes the plugin's document before initializing, which
            // IsShowingInitializedUi checks against.
            plugin.DocumentSerialNumber = documentSerialNumber;
            // Marked active while the panel is shown; PanelHidden and PanelClosing clear the flag.
            plugin.CommandActivated = true;
            // Document lookup order: the serial number Rhino passed in, then the plugin's
            // document, then the active one.
            var currentDocument = Rhino.RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber) ?? plugin.CurrentDocument ?? Rhino.RhinoDoc.ActiveDoc;
            // Initializes only with a valid token and readable data; otherwise RefreshUiState
            // shows one of the prompts.
            if (currentDocument != null && plugin.HasValidLicenseToken && plugin.HasReadablePluginData(currentDocument))
            {
                plugin.InitializeForDoc(currentDocument, "UnifiedForm.PanelShown");
            }

            RefreshUiState();

            // Removing before adding keeps CheckServer attached only once when the panel is shown
            // many times.
            Rhino.RhinoApp.Idle -= plugin.CheckServer;
            Rhino.RhinoApp.Idle += plugin.CheckServer;
        }

        void IPanel.PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
            var plugin = GarriZoPlugin.Instance;
            if (plugin == null) return;
            plugin.CommandActivated = false;
        }

        /// <summary>
        /// Closing only clears the active flag; releasing the panel is left to Dispose.
        /// </summary>
        void IPanel.PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            var plugin = GarriZoPlugin.Instance;
            if (plugin == null) return;

            plugin.CommandActivated = false;
        }
    }
}
