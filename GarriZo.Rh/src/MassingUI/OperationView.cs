/*
 * Builds the collapsible row for one massing operation in the Eto massing panel: a header with a
 * conduit color swatch, and an expanded area that holds the operation's parameter widgets. A
 * second constructor builds a placeholder row for one that is drawn inside another view; this row
 * has no MassingOperation and no parameters. Colors are read from and written back to the owning
 * CompositeOperationView. Color edits are queued as massing UI mutations. When the operation
 * raises ParametersChanged, the parameter widgets are rebuilt after a debounce. TearDown must be
 * called to cancel pending work and detach the event handlers, and later callbacks check
 * _isTornDown before they touch the view.
 */
using System;
using System.Drawing;
using System.Threading;
using GarriZo.DetailedMassing.Operation_Interfaces;
using GarriZo.Parameter_Interfaces;
using Eto.Forms;
using Rhino.DocObjects;
using GarriZo.Execution;
using GarriZo.Rh;
using GarriZo.Rh.MassingUI;
using GarriZo.UI;
using EtoColor = Eto.Drawing.Color;
using EtoButton = Eto.Forms.Button;

namespace GarriZo.MassingUI
{
    public class OperationView : OperationViewBase
    {
        public MassingOperation MassingOperation { get; set; }
        public CompositeOperationView CompositeOperationView { get; set; }

        Command _toggleCommand;
        Control _headerSpacer;
        EtoButton _dimensionColorSwatch;
        /// <summary>
        /// The expanded area is built when the field is initialised, so both constructors share it.
        /// The real constructor fills it with parameter widgets, while the placeholder constructor
        /// leaves it empty.
        /// </summary>
        readonly StackLayout _expandedStack = new StackLayout { Visible = true, Orientation = global::Eto.Forms.Orientation.Vertical, Spacing = 1, BackgroundColor = UiTheme.SectionBackground };
        EventHandler<EventArgs> _toggleHandler;
        EventHandler<EventArgs> _dimensionColorSwatchClickHandler;
        /// <summary>
        /// When this is true, MassingOperation stays null and colors come from the parent's floor
        /// split boundary color, so every member that reads MassingOperation branches on it first.
        /// </summary>
        bool _isPlaceholder;
        Action _placeholderMoveUp;
        Action _placeholderMoveDown;
        readonly ActionRunOptions _options;
        EventHandler<MassingOperation> _onParametersChanged;
        /// <summary>
        /// Only the most recent debounce request may fire. The callback compares its own token
        /// source against this field by reference to tell whether it is still the latest.
        /// </summary>
        CancellationTokenSource _parameterUiRefreshDebounceCts;

        public OperationView(CompositeOperationView parent, MassingOperation operation, ActionRunOptions options = null)
        {
            MassingOperation = operation;
            CompositeOperationView = parent;
            _options = options;
            // Parameter views must exist before the chrome and BuildContent lay out
            // _parameterStack.
            InitializeParameterViews(MassingOperation.GetParameters());
            _toggleHandler = OnToggleExpandedClicked;
            _toggleCommand = new Command(_toggleHandler);
            _dimensionColorSwatchClickHandler = OnDimensionColorSwatchClicked;
            _dimensionColorSwatch = CreateDimensionColorSwatch();
            _headerSpacer = new global::Eto.Forms.Label { Text = string.Empty, Width = 0, Height = 0, Visible = false };
            // An empty, hidden Panel is placed first and _parameterStack second in the expanded
            // area.
            _expandedStack.Items.Clear();
            _expandedStack.Items.Add(new Panel { Visible = false });
            _expandedStack.Items.Add(_parameterStack);
            InitializeOperationChrome(
                MassingOperation.Name,
                _toggleCommand,
                new Control[] { _dimensionColorSwatch, _headerSpacer },
                _expandedStack,
                MassingOperation.Description);
            // If the parameter UI build fails with an exception whose message mentions NoGCRegion,
            // the error is logged and construction goes on, so the swatch state is still applied
            // and the event is still subscribed. Any other exception leaves the constructor.
            try
            {
                BuildContent();
            }
            catch (Exception ex) when (IsNoGcRegionException(ex))
            {
                ReleaseConsole.WriteLine("[GarriZo] Skipping operation parameter UI build due to transient NoGCRegion exception.");
            }
            ApplyDimensionSwatchState();
            // The delegate is kept in a field so that TearDown can unsubscribe the same instance.
            _onParametersChanged = OnParametersChanged;
            MassingOperation.ParametersChanged += _onParametersChanged;
        }

        /// <summary>
        /// Matches on the message alone, ignoring case. Any exception whose message contains
        /// "NoGCRegion" counts, whatever its type, and a null exception or a null message returns
        /// false.
        /// </summary>
        private static bool IsNoGcRegionException(Exception ex)
        {
            if (ex == null)
                return false;
            if (ex is InvalidOperationException && ex.Message?.IndexOf("NoGCRegion", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return ex.Message?.IndexOf("NoGCRegion", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Placeholder constructor for operation rows that render as part of another
        /// OperationView (e.g. floor-split) and therefore don't have a real
        /// MassingOperation of their own.
        /// </summary>
        public OperationView(CompositeOperationView parent, string title, string description, Action moveUp, Action moveDown)
        {
            CompositeOperationView = parent;
            _isPlaceholder = true;
            _placeholderMoveUp = moveUp;
            _placeholderMoveDown = moveDown;
            // The placeholder has no caller-supplied options, so toggles on it run with the EtoUI
            // call source.
            _options = new ActionRunOptions { Source = ActionCallSource.EtoUI };
            _toggleHandler = OnToggleExpandedClicked;
            _toggleCommand = new Command(_toggleHandler);
            _dimensionColorSwatchClickHandler = OnDimensionColorSwatchClicked;
            _dimensionColorSwatch = CreateDimensionColorSwatch();
            _headerSpacer = new global::Eto.Forms.Label { Text = string.Empty, Width = 0, Height = 0, Visible = false };
            _expandedStack.Items.Clear();
            InitializeOperationChrome(
                title,
                _toggleCommand,
                new Control[] { _dimensionColorSwatch, _headerSpacer },
                _expandedStack,
                description);
            ApplyDimensionSwatchState();
        }

        /// <summary>
        /// Both branches ask the parent composite to refresh its stack-scoped dimension preview. If
        /// there is no parent, nothing happens.
        /// </summary>
        void RefreshDimensionPreviewVisibility()
        {
            if (_isTornDown || _isPlaceholder)
            {
                CompositeOperationView?.RefreshDimensionPreviewForStackScope();
                return;
            }
            CompositeOperationView?.RefreshDimensionPreviewForStackScope();
        }

        EtoButton CreateDimensionColorSwatch()
        {
            var swatch = new EtoButton
            {
                Text = string.Empty,
                Width = 18,
                Height = 18,
                ToolTip = "Conduit color",
            };
            TooltipDescriptions.Describe(swatch, "Color used for this operation's conduit preview.");
            ButtonStyleHelpers.ApplyIconButtonStyle(
                swatch,
                18,
                18,
                8f);
            swatch.Click += _dimensionColorSwatchClickHandler;
            return swatch;
        }

        void ApplyDimensionSwatchState()
        {
            if (_dimensionColorSwatch == null)
                return;

            var parent = CompositeOperationView;
            bool visible;
            Color color;
            if (_isPlaceholder)
            {
                // Without a parent the swatch is hidden and disabled. DodgerBlue is only a
                // fallback value and is never painted, because the method returns before it sets
                // the background.
                visible = parent != null;
                // The placeholder mirrors the parent composite's floor split boundary color.
                color = visible ? parent.GetFloorSplitBoundaryColor() : Color.DodgerBlue;
            }
            else
            {
                // Conduit color swatch only shows for operations whose conduit
                // supports a user-picked color.
                visible = parent != null && parent.SupportsConduitColor(MassingOperation);
                color = visible ? parent.GetDimensionColor(MassingOperation) : Color.DodgerBlue;
            }

            _dimensionColorSwatch.Visible = visible;
            _dimensionColorSwatch.Enabled = visible;
            if (!visible)
                return;

            _dimensionColorSwatch.BackgroundColor = ToEtoColor(color);
        }

        /// <summary>
        /// The support check runs again at click time, because the parent's answer may have changed
        /// since the swatch state was last applied.
        /// </summary>
        void OnDimensionColorSwatchClicked(object sender, EventArgs e)
        {
            if (_isTornDown)
                return;

            var parent = CompositeOperationView;
            if (parent == null)
                return;

            bool supported;
            Color current;
            if (_isPlaceholder)
            {
                supported = true;
                current = parent.GetFloorSplitBoundaryColor();
            }
            else
            {
                supported = parent.SupportsConduitColor(MassingOperation);
                current = parent.GetDimensionColor(MassingOperation);
            }
            if (!supported)
                return;

            var dialog = new ColorDialog
            {
                Color = ToEtoColor(current)
            };

            // Only an OK result goes on. Cancelling the dialog leaves the color unchanged.
            var result = dialog.ShowDialog(null);
            if (result != global::Eto.Forms.DialogResult.Ok)
                return;

            Color picked = ToDrawingColor(dialog.Color);
            // This name becomes part of the coalescing key. Placeholders share a single key, and
            // real operations are keyed by operation name, with "unknown" used when the name is
            // null.
            string actionName = _isPlaceholder ? "SetFloorSplitBoundaryColor" : $"SetDimensionColor.{MassingOperation?.Name ?? "unknown"}";
            // The mutation is queued rather than run inline. CoalesceLatest means that, under the
            // same key, which includes the building and massing view names, the latest picked
            // color is meant to win over earlier queued picks.
            ForgetHelper.Forget(
                MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                    "Massing.OperationView.SetDimensionColor",
                    MassingActionRunHelpers.BuildMassingViewActionKey(
                        actionName,
                        parent.MassingView?.BuildingMassingView?.Model?.Name,
                        parent.MassingView?.Model?.Name),
                    DocumentActionDuplicatePolicy.CoalesceLatest,
                    () =>
                    {
                        // The queued work may run after TearDown, so it re-checks teardown before
                        // it writes the color and repaints the swatch.
                        if (_isTornDown)
                            return System.Threading.Tasks.Task.CompletedTask;

                        if (_isPlaceholder)
                            parent.SetFloorSplitBoundaryColor(picked);
                        else
                            parent.SetDimensionColor(MassingOperation, picked);
                        ApplyDimensionSwatchState();
                        return System.Threading.Tasks.Task.CompletedTask;
                    },
                    null),
                "Massing.OperationView.SetDimensionColor");
        }

        /// <summary>
        /// Scales each 0–255 channel to 0–1. For example, R = 51 gives 0.2f.
        /// </summary>
        static EtoColor ToEtoColor(Color color)
        {
            return new EtoColor(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
        }

        /// <summary>
        /// Each channel is scaled back to 0–255, rounded with Math.Round's default to-even rule,
        /// and then clamped. For example, 0.5 gives 127.5, which rounds to 128. A value such as
        /// 1.01 gives 257.55, which rounds to 258 and is clamped to 255. The first variable holds
        /// alpha despite its name.
        /// </summary>
        static Color ToDrawingColor(EtoColor color)
        {
            int argb = (int)Math.Round(color.A * 255.0);
            int red = (int)Math.Round(color.R * 255.0);
            int green = (int)Math.Round(color.G * 255.0);
            int blue = (int)Math.Round(color.B * 255.0);
            argb = Math.Max(0, Math.Min(255, argb));
            red = Math.Max(0, Math.Min(255, red));
            green = Math.Max(0, Math.Min(255, green));
            blue = Math.Max(0, Math.Min(255, blue));
            return Color.FromArgb(argb, red, green, blue);
        }

        public void BuildContent()
        {
            // The callback runs after a parameter edit and asks the composite to rebuild the
            // massing from null with the value 75. It dereferences CompositeOperationView without
            // a null check.
            BuildParameterContent(() =>
            {
                // Editing a parameter invalidates downstream operations;
                // trigger a forward rebuild of the massing.
                CompositeOperationView.RequestRebuildMassingFrom(null, 75);
            });
            // The swatch and the dimension preview are refreshed after every rebuild, because the
            // parameter values can change whether the conduit color is supported.
            ApplyDimensionSwatchState();
            RefreshDimensionPreviewVisibility();
        }

        /// <summary>Refresh static labels after external value changes (e.g. Program class Massing Function).</summary>
        public void RefreshParameterDisplayValues()
        {
            // Unlike RefreshParameterUiForOperation, this method does not snapshot and restore the
            // old values. The widgets show exactly what GetParameters returns.
            if (_isTornDown || MassingOperation == null || _isPlaceholder)
                return;
            var fresh = MassingOperation.GetParameters();
            RecreateTooltipManager();
            ReplaceParameterViews(fresh);
            BuildContent();
            Invalidate();
        }

        void OnParametersChanged(object sender, MassingOperation e)
        {
            MassingUiPerfTrace.Write("operation_parameters_changed", "operation=" + (e?.Name ?? "<null>"));
            // Bursts of ParametersChanged events collapse into one UI refresh, which runs 120
            // after the last event and is dispatched to the UI.
            FormUiHelpers.RequestDebouncedOnUi(
                ref _parameterUiRefreshDebounceCts,
                120,
                next =>
                {
                    if (_isTornDown || !ReferenceEquals(_parameterUiRefreshDebounceCts, next))
                        return;

                    // The field is cleared before the refresh, so a new event that arrives during
                    // the refresh starts a fresh debounce.
                    _parameterUiRefreshDebounceCts = null;
                    MassingUiPerfTrace.Write("operation_parameters_changed_fire", "operation=" + (e?.Name ?? "<null>"));
                    RefreshParameterUiForOperation(e);
                },
                uiDispatchCrashScope: "Massing.OperationView.OnParametersChanged.UiDispatch",
                debounceCrashScope: "Massing.OperationView.OnParametersChanged.Debounce");
        }

        private void RefreshParameterUiForOperation(MassingOperation operation)
        {
            try
            {
                if (_isTornDown || operation == null)
                {
                    return;
                }

                // Preserve committed static values before rebuilding ParameterViews so a
                // rebuild does not lose just-committed user input.
                var oldValues = SnapshotParameterValues();

                RecreateTooltipManager();
                var runner = GarriZoPlugin.Instance?.ActionRunner;
                // Without a plugin action runner, the same rebuild steps run directly. Teardown is
                // checked again first, since the snapshot and the tooltip recreation came before.
                if (runner == null)
                {
                    if (_isTornDown)
                        return;

                    var fresh = operation.GetParameters();
                    RestoreParameterValues(fresh, oldValues);
                    ReplaceParameterViews(fresh);
                    BuildContent();
                    // After this operation's widgets are rebuilt, the composite rebuilds its
                    // dynamic UI, which may depend on the new parameter set.
                    CompositeOperationView.RebuildDynamicUI();
                    return;
                }

                runner.Run(
                    "Massing.OperationView.OnParametersChanged",
                    () =>
                    {
                        var fresh = operation.GetParameters();
                        RestoreParameterValues(fresh, oldValues);
                        ReplaceParameterViews(fresh);
                        BuildContent();
                        CompositeOperationView.RebuildDynamicUI();
                    },
                    ActionRunOptionPresets.EtoUiWithUserErrorDialog());
            }
            catch (Exception ex)
            {
                // Failures are written to a crash report rather than thrown, because this code
                // runs from a dispatched UI callback.
                CrashReporter.TryWriteReport(
                    "Massing.OperationView.OnParametersChanged.UiDispatch",
                    ex,
                    ActionRunOptionPresets.EtoUi());
            }
        }

        public void TearDown()
        {
            // Safe to call more than once; only the first call does any work.
            if (_isTornDown)
                return;

            _isTornDown = true;

            // Any pending debounced refresh is cancelled so it cannot fire against a torn-down
            // view.
            FormUiHelpers.CancelAndDispose(ref _parameterUiRefreshDebounceCts);

            if (MassingOperation != null && _onParametersChanged != null)
                MassingOperation.ParametersChanged -= _onParametersChanged;
            _onParametersChanged = null;

            if (_dimensionColorSwatch != null && _dimensionColorSwatchClickHandler != null)
                _dimensionColorSwatch.Click -= _dimensionColorSwatchClickHandler;
            _dimensionColorSwatchClickHandler = null;
            _dimensionColorSwatch = null;

            _toggleCommand = null;
            _toggleHandler = null;

            UiTeardownHelpers.TryClearItems(this);
            TearDownOperationViewBaseUi();

            // The parent is asked to refresh its preview while the reference still exists, since
            // the next line clears it.
            CompositeOperationView?.RefreshDimensionPreviewForStackScope();

            CompositeOperationView = null;
            MassingOperation = null;
        }

        void OnToggleExpandedClicked(object sender, EventArgs e)
        {
            if (_isTornDown)
                return;

            var op = MassingOperation;
            // The toggle runs through the plugin's action runner with the options given at
            // construction. For a placeholder, the action is named just "ToggleExpanded".
            GarriZo.Rh.GarriZoPlugin.Instance.ActionRunner.Run(
                op != null ? op.Name + ".ToggleExpanded" : "ToggleExpanded",
                ToggleExpanded,
                _options);
        }
    }
}
