/*
 * Builds the Eto panel for one facade operation inside a composite facade view: an issue marker in
 * the header, a collapsible Block Stats section, and the parameter editors from OperationViewBase.
 * Parameter edits go into the operation through ParameterViewRebuildHelpers, and the operation
 * then asks the composite view to rebuild. The operation's ParametersChanged and
 * IssueStatusChanged events come back on the UI thread, and the editors and status are rebuilt
 * through the plugin's ActionRunner. For each declared dependency type, Block Stats shows the
 * nearest earlier operation in the composite's list, found by reflection. A short UI timer spreads
 * layout passes after expander changes, and TearDown must be called to detach events and stop that
 * timer.
 */
using GarriZo.Rh;
using GarriZo.Rh.FacadeUI;
using GarriZo.Parameter_Interfaces;
using GarriZo.Core.Validation;
using GarriZo.Execution;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.Facade.Operations;
using GarriZo.Shared_Elements;
using GarriZo.UI;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace GarriZo.FacadeUI;

public class FacadeOperationView : OperationViewBase
{
    public ErrorBanner ErrorBanner;
    /// <summary>
    /// Rebuilds the parameter area with a callback that asks the composite view for a facade
    /// rebuild. It then refreshes Block Stats so its counts match the same moment.
    /// </summary>
    public void BuildContent()
    {
        BuildParameterContent(() => CompositeOperationView.RequestRebuildFacade(75));
        RefreshDeltaLine();
    }

    /// <summary>
    /// Eto's UITimer interval is in seconds, so this ticks every 20 ms. Each tick runs at most one
    /// pending layout pass, so a multi-pass request spreads over consecutive ticks.
    /// </summary>
    private readonly UITimer _expanderRebuildTimer = new()
    {
        Interval = 0.02
    };

    /// <summary>
    /// Re-reads the operation's parameters and replaces their editors, recreating the tooltip
    /// manager first so the new views start with a fresh one. Does nothing after TearDown or
    /// without an operation.
    /// </summary>
    public void RefreshParameterDisplayValues()
    {
        if (_isTornDown || FacadeOperation == null)
            return;

        var parameters = FacadeOperation.GetParameters();

        RecreateTooltipManager();
        ReplaceParameterViews(parameters);

        BuildContent();
        Invalidate();
    }

    /// <summary>
    /// Counts the layout passes the timer still owes. New requests merge by taking the larger
    /// count, not by adding.
    /// </summary>
    private int _pendingExpanderRebuildPasses;

    /// <summary>
    /// Shows an operation issue banner for editorial diagnostics.
    /// Replaces the global modal error strategy for operation-level problems.
    /// </summary>
    public void ShowOperationError(RebuildResult issue)
    {
        // Shows the issue in this view's own banner under a display form of the operation name.
        // Nothing is shown when there is no banner.
        var operationName = GetDisplayOperationName(FacadeOperation?.Name);
        ErrorBanner?.ShowError(issue, operationName);
    }

    public void SetParameter(int parameterIndex, object value)
    {
        // If the gate refuses the edit, the value is dropped and nothing is queued.
        if (!ParameterViewRebuildHelpers.TryBeginParameterEdit(
                "FacadeOperationView.SetParameter",
                FacadeOperation))
        {
            return;
        }

        // The mutation is queued and not awaited. When it runs, it re-reads the parameter list and
        // re-checks the index, so an index that no longer exists at that point is ignored.
        ForgetHelper.Forget(ParameterViewRebuildHelpers.EnqueueParameterUiMutationAsync(
            $"{nameof(FacadeOperationView)}.{nameof(SetParameter)}",
            FacadeOperation,
            () =>
            {
                if (!OperationViewUiHelpers.TryGetParameter(
                        FacadeOperation.GetParameters(),
                        parameterIndex,
                        out var param))
                {
                    return;
                }

                // The value is stored before the operation emits its pending rebuild, so that
                // rebuild and the refreshed composite UI both see the new value.
                param.SetValue(value);
                FacadeOperation.EmitPendingRebuild();
                CompositeOperationView.RebuildDynamicUI();
                CompositeOperationView.RequestRebuildFacade(75);
            }),
            $"{nameof(FacadeOperationView)}.{nameof(SetParameter)}");
    }

    public FacadeOperation FacadeOperation { get; set; }

    private FacadeCompositeOperationView CompositeOperationView { get; set; }

    public Label StatusLabel { get; private set; }
    public void UpdateStatusFromModel()
    {
        SetStatus(FacadeOperation.HasIssue);
    }

    public Expander DiffDetailsExpander { get; private set; }

    public StackLayout DiffDetailsBodyContent { get; private set; }

    /// <summary>
    /// Body under the header: the Block Stats expander first, then the parameter stack. Only the
    /// parameter stack takes extra vertical space.
    /// </summary>
    private readonly StackLayout _expandedStack = new StackLayout
    {
        Visible = true,
        Orientation = Orientation.Vertical,
        Spacing = 1
    };

    private Command _toggleCommand;

    /// <summary>
    /// Parameter views and the status label exist before tooltips are attached. The Block Stats
    /// controls exist before RefreshDeltaLine, which would otherwise return early. Event
    /// subscriptions come last, after the first BuildContent.
    /// </summary>
    public FacadeOperationView(
        FacadeCompositeOperationView parent,
        FacadeOperation operation, ActionRunOptions options = null)
    {
        CompositeOperationView = parent;
        FacadeOperation = operation;

        InitializeParameterViews(FacadeOperation.GetParameters());

        // The header toggle checks teardown and the facade action gate first. It then runs
        // ToggleExpanded through the ActionRunner under the operation's name, with the options
        // given to the constructor.
        _toggleCommand = new Command((s, e) =>
        {
            if (_isTornDown)
                return;

            if (!FacadeActionRunHelpers.TryBeginFacadeUiAction(
                    $"{operation.Name}.ToggleExpanded"))
            {
                return;
            }

            GarriZoPlugin.Instance.ActionRunner.Run(
                $"{operation.Name}.ToggleExpanded",
                () =>
                {
                    ToggleExpanded();
                },
                options);
        });

        StatusLabel = CreateStatusLabel();
        TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, StatusLabel);

        DiffDetailsBodyContent = CreateDiffDetailsBodyContent();
        DiffDetailsExpander = CreateDiffDetailsExpander(DiffDetailsBodyContent);
        TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, DiffDetailsExpander);

        // Wrapped Block Stats labels are re-measured whenever either the expander or this view
        // changes size.
        DiffDetailsExpander.SizeChanged += (s, e) =>
        {
            UpdateDiffDetailsLabelWidths();
        };

        this.SizeChanged += (s, e) =>
        {
            UpdateDiffDetailsLabelWidths();
        };

        UpdateStatusFromModel();
        RefreshDeltaLine();

        ErrorBanner = new ErrorBanner();

        _expandedStack.Items.Add(
            new StackLayoutItem(DiffDetailsExpander, HorizontalAlignment.Stretch, false));

        _expandedStack.Items.Add(
            new StackLayoutItem(_parameterStack, HorizontalAlignment.Stretch, true));

        InitializeOperationChrome(
            operationName: operation.Name,
            toggleCommand: _toggleCommand,
            headerPrefixControls: new Control[] { StatusLabel },
            bodyContent: _expandedStack,
            operationDescription: FacadeOperation.Description);

        ApplyInitialExpandedMode();
        BuildContent();
        // Queues two timer passes after construction; each invalidates the composite layout and
        // re-measures the Block Stats labels.
        ScheduleExpanderRebuildPasses(2);

        // The handlers are kept in fields so TearDown can detach the same delegates attached here.
        _onParametersChanged = OnParametersChanged;
        FacadeOperation.ParametersChanged += _onParametersChanged;

        _onIssueStatusChanged = OnIssueStatusChanged;
        FacadeOperation.IssueStatusChanged += _onIssueStatusChanged;
        _expanderRebuildTimer.Elapsed += OnExpanderRebuildTimerElapsed;
    }

    /// <summary>
    /// Child operations start expanded, and their toggle button, if present, is hidden and
    /// disabled.
    /// </summary>
    private void ApplyInitialExpandedMode()
    {
        IsExpanded = true;
        _expandedStack.Visible = IsExpanded;

        // Child ops no longer have their own toggle pill.
        UpdateToggleButtonState();
    }

    private void UpdateToggleButtonState()
    {
        if (_toggleButton == null)
            return;

        _toggleButton.Visible = false;
        _toggleButton.Enabled = false;
    }

    /// <summary>
    /// Always ends expanded, so the toggle command only re-asserts visibility and redraws; it never
    /// collapses the body.
    /// </summary>
    public override void ToggleExpanded()
    {
        // Child ops stay fixed-expanded inside the zone model.
        IsExpanded = true;
        _expandedStack.Visible = IsExpanded;
        Invalidate();
    }

    // ------------------------------------------------------------
    // HAS ISSUE LABEL / ERROR HANDLERS
    // ------------------------------------------------------------

    public void RefreshDeltaLine()
    {
        RefreshDiffDetailsPanel();
    }

    /// <summary>
    /// Rebuilds the Block Stats labels from scratch: old labels are cleared so repeated refreshes
    /// don't stack, each item becomes a small bulleted word-wrapped label, and widths are
    /// recomputed last. Returns early before the controls exist and after TearDown nulls them.
    /// </summary>
    private void RefreshDiffDetailsPanel()
    {
        if (DiffDetailsExpander == null || DiffDetailsBodyContent == null || FacadeOperation == null)
            return;

        var detailLines = BuildDiffDetailItems();
        DiffDetailsExpander.Visible = detailLines.Count > 0;

        DiffDetailsBodyContent.Items.Clear();
        for (int i = 0; i < detailLines.Count; i++)
        {
            var text = detailLines[i];
            var label = new Label
            {
                Text = $"• {text}",
                Font = new Font("Arial", 8f, FontStyle.None),
                TextColor = UiTheme.MutedText,
                Wrap = WrapMode.Word
            };

            DiffDetailsBodyContent.Items.Add(new StackLayoutItem(label, HorizontalAlignment.Stretch));
        }

        UpdateDiffDetailsLabelWidths();
    }

    /// <summary>
    /// Adds one two-line item per shown dependency (source name, then its output definition and
    /// instance counts) and a final item for this operation. Example: source
    /// CreateRoofBlockOperation with 2 definitions and 8 instances, and this op with 3 and 12,
    /// gives "From: Roof" over "defs 2 | inst 8", then "This op:" over "defs 3 | inst 12".
    /// </summary>
    private List<string> BuildDiffDetailItems()
    {
        var items = new List<string>();

        var dependencySources = ResolveIncomingDependencyOps();
        if (dependencySources.Count == 0)
        {
            items.Add("Input sources: none.");
        }
        else
        {
            for (int i = 0; i < dependencySources.Count; i++)
            {
                var source = dependencySources[i];
                // A dependency with no earlier match still gets a row with zero counts. Its
                // lowercase fallback name passes through GetCompactOperationName unchanged and
                // shows as "unresolved".
                var sourceName = GetCompactOperationName(source.Operation?.Name ?? "unresolved");
                var sourceDefs = source.Operation?.BlockDefinitionsOutCount ?? 0;
                var sourceInst = source.Operation?.BlockInstancesOutCount ?? 0;

                var lineBuilder = new StringBuilder(96);
                lineBuilder.Append("From: ").Append(sourceName).AppendLine();
                lineBuilder.Append("defs ").Append(sourceDefs)
                           .Append(" | inst ").Append(sourceInst);

                items.Add(lineBuilder.ToString());

            }
        }

        items.Add($"This op:{Environment.NewLine}defs {FacadeOperation.BlockDefinitionsOutCount} | inst {FacadeOperation.BlockInstancesOutCount}");
        return items;
    }

    /// <summary>
    /// Reads the required list, then the optional list, by reflection, and pairs each shown type
    /// with the nearest earlier operation of that type. If the composite's model is unavailable,
    /// the list is empty and every dependency resolves to null.
    /// </summary>
    private List<DependencySourceInfo> ResolveIncomingDependencyOps()
    {
        var results = new List<DependencySourceInfo>();
        var operationType = FacadeOperation?.GetType();

        if (operationType == null)
            return results;

        Type[] requiredDependencies = GetDependencyTypes(operationType, "RequiredDependencies");
        Type[] optionalDependencies = GetDependencyTypes(operationType, "OptionalDependencies");
        List<FacadeOperation> allOps = CompositeOperationView?.FacadeZoneSubview?.Model?.GetAllOperations()
            ?? new List<FacadeOperation>();

        // IndexOf gives -1 when this operation is not in the list, and then the search covers the
        // whole list from its end.
        int currentIndex = allOps.IndexOf(FacadeOperation);

        for (int i = 0; i < requiredDependencies.Length; i++)
        {
            var dependencyType = requiredDependencies[i];
            if (ShouldDisplayDependencyInBlockStats(dependencyType))
            {
                results.Add(new DependencySourceInfo
                {
                    DependencyType = dependencyType,
                    Operation = FindNearestDependencyMatch(allOps, currentIndex, dependencyType),
                    IsOptional = false
                });
            }
        }

        for (int i = 0; i < optionalDependencies.Length; i++)
        {
            var dependencyType = optionalDependencies[i];
            if (ShouldDisplayDependencyInBlockStats(dependencyType))
            {
                results.Add(new DependencySourceInfo
                {
                    DependencyType = dependencyType,
                    Operation = FindNearestDependencyMatch(allOps, currentIndex, dependencyType),
                    IsOptional = true
                });
            }
        }

        return results;
    }

    /// <summary>
    /// Returns true except in the roof case below; a null type or operation also counts as shown.
    /// </summary>
    private bool ShouldDisplayDependencyInBlockStats(Type dependencyType)
    {
        if (dependencyType == null || FacadeOperation == null)
            return true;

        // Plate Offset Block Balcony still declares CreateRoofBlockOperation as an optional dependency
        // for compile-time ordering, but it should be hidden from Block Stats when the roof setting
        // explicitly ignores it.
        if (FacadeOperation is PlateOffsetBlockBalcony &&
            dependencyType == typeof(CreateRoofBlockOperation))
        {
            var parameters = FacadeOperation.GetParameters();
            if (parameters == null)
                return true;

            for (int i = 0; i < parameters.Count; i++)
            {
                var param = parameters[i];
                if (param == null)
                    continue;

                // The parameter name must match exactly, case included. The value is compared
                // through ToString, so either an enum member or a string named IgnoreRoof hides
                // the row.
                if (!string.Equals(param.Name, "Roof Setting", StringComparison.Ordinal))
                    continue;

                var value = param.GetValue();
                var text = value?.ToString();

                if (string.Equals(text, "IgnoreRoof", StringComparison.Ordinal))
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Looks up a public static method by name on the operation type and invokes it with no
    /// arguments. A missing method, or a result that is not Type[], yields an empty array.
    /// </summary>
    private static Type[] GetDependencyTypes(Type operationType, string methodName)
    {
        var method = operationType.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
        if (method == null)
            return Array.Empty<Type>();

        return method.Invoke(null, null) as Type[] ?? Array.Empty<Type>();
    }

    /// <summary>
    /// Searches backward from the entry just before this operation and returns the first operation
    /// whose type is, derives from or implements the dependency type. Example: with five operations
    /// and this one at index 3, indices 2, 1 and 0 are checked in that order. At index 0 the start
    /// is -1, so the result is null.
    /// </summary>
    private static FacadeOperation FindNearestDependencyMatch(
        List<FacadeOperation> allOps,
        int currentIndex,
        Type dependencyType)
    {
        if (allOps == null || dependencyType == null || allOps.Count == 0)
            return null;

        int startIndex = currentIndex >= 0
            ? Math.Min(currentIndex - 1, allOps.Count - 1)
            : allOps.Count - 1;

        for (int i = startIndex; i >= 0; i--)
        {
            var candidate = allOps[i];
            if (candidate == null)
                continue;

            var candidateType = candidate.GetType();
            if (dependencyType.IsAssignableFrom(candidateType))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Inserts a space before each uppercase letter that follows a lowercase letter or a digit.
    /// Example: CreateRoofBlockOperation becomes Create Roof Block Operation, and Level2Floor
    /// becomes Level2 Floor. Runs of capitals such as XMLParser stay together.
    /// </summary>
    private static string HumanizePascal(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return string.Empty;

        var builder = new StringBuilder(input.Length + 8);
        builder.Append(input[0]);

        for (int i = 1; i < input.Length; i++)
        {
            char currentChar = input[i];
            char previousChar = input[i - 1];

            bool shouldInsertSpace = char.IsUpper(currentChar) &&
                (char.IsLower(previousChar) || char.IsDigit(previousChar));

            if (shouldInsertSpace)
                builder.Append(' ');

            builder.Append(currentChar);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Example: CreateRoofBlockOperation is humanized to Create Roof Block Operation, loses " Block
    /// Operation" to give Create Roof, then loses "Create " to give Roof. " Block Operation" must
    /// be removed before " Operation", or a trailing "Block" would remain.
    /// </summary>
    private static string GetCompactOperationName(string operationName)
    {
        string shortName = HumanizePascal(operationName ?? string.Empty);
        if (string.IsNullOrWhiteSpace(shortName))
            return "Unresolved";

        shortName = shortName.Replace(" Block Operation", string.Empty);
        shortName = shortName.Replace(" Operation", string.Empty);
        shortName = shortName.Replace("Create ", string.Empty);
        shortName = shortName.Replace("Simple ", string.Empty);

        return shortName.Trim();
    }

    /// <summary>
    /// Describes one Block Stats row: the declared dependency type, the operation found for it
    /// (null when none precedes this one), and whether it came from the optional list.
    /// </summary>
    private sealed class DependencySourceInfo
    {
        public Type DependencyType { get; set; }
        public FacadeOperation Operation { get; set; }
        public bool IsOptional { get; set; }
    }

    /// <summary>
    /// Passes the current Width and fixed spacing values to the shared helper so wrapped labels fit
    /// the view. It runs on resizes, panel refreshes and timer passes.
    /// </summary>
    private void UpdateDiffDetailsLabelWidths()
    {
        ExpanderOverflowHelpers.NormalizeWrappedLabelBody(
            DiffDetailsExpander,
            DiffDetailsBodyContent,
            Width,
            24,
            22,
            8,
            4);
    }

    /// <summary>
    /// A second call returns at once, and queued callbacks that check the flag stop too. Events are
    /// detached and the timer stopped before the base UI and child items are cleared, so no handler
    /// here runs on the dismantled controls afterwards.
    /// </summary>
    public void TearDown()
    {
        if (_isTornDown)
            return;

        _isTornDown = true;


        if (FacadeOperation != null)
        {
            if (_onParametersChanged != null)
                FacadeOperation.ParametersChanged -= _onParametersChanged;

            if (_onIssueStatusChanged != null)
                FacadeOperation.IssueStatusChanged -= _onIssueStatusChanged;
        }

        _onParametersChanged = null;
        _onIssueStatusChanged = null;

        _pendingExpanderRebuildPasses = 0;
        _expanderRebuildTimer.Stop();
        _expanderRebuildTimer.Elapsed -= OnExpanderRebuildTimerElapsed;

        ErrorBanner?.TearDown();

        TearDownOperationViewBaseUi();

        if (_toggleCommand != null)
            _toggleCommand = null;

        UiTeardownHelpers.TryClearItems(this);

        StatusLabel = null;
        DiffDetailsBodyContent = null;
        DiffDetailsExpander = null;
        ErrorBanner = null;
        CompositeOperationView = null;
        FacadeOperation = null;
    }

    /// <summary>
    /// The teardown flag is checked before dispatch to the UI thread, again when the dispatched
    /// code runs, and again inside the runner, because teardown can happen in between. Current
    /// values are snapshotted before the views are replaced, then handed to RestoreParameterValues
    /// with the new list. Without an ActionRunner, the same steps run directly.
    /// </summary>
    private void OnParametersChanged(object sender, FacadeOperation operation)
    {
        if (_isTornDown)
            return;

        Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            try
            {
                if (_isTornDown)
                    return;

                // Capture old values before the parameter views are replaced.
                var oldValues = SnapshotParameterValues();

                RecreateTooltipManager();

                var runner = GarriZoPlugin.Instance?.ActionRunner;

                if (runner == null)
                {
                    if (_isTornDown)
                        return;

                    var currentParameters = operation.GetParameters();
                    RestoreParameterValues(currentParameters, oldValues);
                    ReplaceParameterViews(currentParameters);
                    BuildContent();
                    CompositeOperationView.RebuildDynamicUI();
                    return;
                }

                runner.Run(
                    $"{nameof(FacadeOperationView)}.{nameof(OnParametersChanged)}",
                    () =>
                    {
                        if (_isTornDown)
                            return;

                        var currentParameters = operation.GetParameters();
                        RestoreParameterValues(currentParameters, oldValues);
                        ReplaceParameterViews(currentParameters);
                        BuildContent();
                        CompositeOperationView.RebuildDynamicUI();
                    },
                    ActionRunOptionPresets.EtoUi());
            }
            catch (Exception ex)
            {
                // Failures in dispatch or in starting the run are written to a crash report
                // instead of propagating.
                CrashReporter.TryWriteReport(
                    $"{nameof(FacadeOperationView)}.{nameof(OnParametersChanged)}.UiDispatch",
                    ex,
                    ActionRunOptionPresets.EtoUi());
            }
        }));
    }

    /// <summary>
    /// Follows the same dispatch pattern through Eto's AsyncInvoke. Under the ActionRunner it
    /// refreshes the marker and Block Stats; without a runner it updates the marker and redraws.
    /// </summary>
    private void OnIssueStatusChanged(object sender, bool e)
    {
        if (_isTornDown)
            return;

        Eto.Forms.Application.Instance.AsyncInvoke(
            () =>
            {
                try
                {
                    if (_isTornDown)
                        return;

                    var runner = GarriZoPlugin.Instance?.ActionRunner;

                    if (runner == null)
                    {
                        UpdateStatusFromModel();
                        StatusLabel?.Invalidate();
                        Invalidate();
                        return;
                    }

                    runner.Run(
                        $"{nameof(FacadeOperationView)}.{nameof(OnIssueStatusChanged)}",
                        () =>
                        {
                            if (_isTornDown)
                                return;

                            UpdateStatusFromModel();
                            RefreshDeltaLine();
                            StatusLabel?.Invalidate();
                            Invalidate();
                        },
                        ActionRunOptionPresets.EtoUi());
                }
                catch (Exception ex)
                {
                    CrashReporter.TryWriteReport(
                        $"{nameof(FacadeOperationView)}.{nameof(OnIssueStatusChanged)}.UiDispatch",
                        ex,
                        ActionRunOptionPresets.EtoUi());
                }
            });
    }

    /// <summary>
    /// The label starts empty, hidden and zero-sized. SetStatus gives it the 16 by 25 size and the
    /// exclamation mark only while an issue exists.
    /// </summary>
    private Label CreateStatusLabel()
    {
        var label = new Label
        {
            Text = "",
            Width = 0,
            Height = 0,
            Visible = false,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Font = new Font("Arial", 12, FontStyle.Bold)
        };

        return label.Describe("Shows a warning if this section contains a rule violation or error.");
    }

    private StackLayout CreateDiffDetailsBodyContent()
    {
        return new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        }.Describe("Deeper block-flow details, including incoming dependency operation sources.");
    }

    private Expander CreateDiffDetailsExpander(Control content)
    {
        var innerContent = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 0,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new StackLayoutItem(content, HorizontalAlignment.Stretch, true)
            }
        };

        var expander = new Expander
        {
            Header = "Block Stats",
            Expanded = false,
            Content = innerContent
        };

        // Toggling one view's Block Stats asks the composite to mirror the change on the others.
        // While the composite reports a sync in progress, this handler neither broadcasts nor
        // schedules passes, so mirrored changes don't start another sync. Expanding queues one
        // pass; collapsing queues two.
        expander.ExpandedChanged += (s, e) =>
        {
            var isSyncingBlockStatsExpanders = CompositeOperationView?.IsSyncingBlockStatsExpanders ?? false;
            if (!_isTornDown && !isSyncingBlockStatsExpanders)
            {
                CompositeOperationView?.SyncBlockStatsExpanders(this, expander.Expanded);
            }

            if (!isSyncingBlockStatsExpanders)
            {
                ScheduleExpanderRebuildPasses(expander.Expanded ? 1 : 2);
            }
        };

        return expander;
    }

    /// <summary>
    /// Used when mirroring from the composite. The assignment happens only on a real change, and is
    /// ignored after teardown.
    /// </summary>
    internal void SetBlockStatsExpanded(bool expanded)
    {
        if (_isTornDown)
            return;

        if (DiffDetailsExpander == null)
            return;

        if (DiffDetailsExpander.Expanded == expanded)
            return;

        DiffDetailsExpander.Expanded = expanded;
    }

    /// <summary>
    /// Merges with any pending request by keeping the larger count. Restarting the timer makes the
    /// first pass wait a full interval after the latest request. Example: 1 pending plus a request
    /// for 2 leaves 2 passes, not 3.
    /// </summary>
    private void ScheduleExpanderRebuildPasses(int passes)
    {
        if (_isTornDown)
            return;

        _pendingExpanderRebuildPasses = Math.Max(_pendingExpanderRebuildPasses, passes);
        _expanderRebuildTimer.Stop();
        _expanderRebuildTimer.Start();
    }

    /// <summary>
    /// The timer stops on every tick and restarts only while passes remain, so each tick does one
    /// pass. Example: with 2 pending, a tick runs one pass, leaves 1 and restarts; the next tick
    /// runs the last pass and leaves the timer stopped.
    /// </summary>
    private void OnExpanderRebuildTimerElapsed(object sender, EventArgs e)
    {
        _expanderRebuildTimer.Stop();

        if (_isTornDown)
            return;

        if (_pendingExpanderRebuildPasses <= 0)
            return;

        CompositeOperationView?.InvalidateDynamicLayout();
        UpdateDiffDetailsLabelWidths();
        Invalidate();

        _pendingExpanderRebuildPasses--;

        if (_pendingExpanderRebuildPasses > 0)
        {
            _expanderRebuildTimer.Start();
        }
    }

    /// <summary>
    /// The cached flag skips repeat updates while the label exists, and is recorded even when the
    /// label is null. A first call with no issue returns early, leaving the label hidden and
    /// zero-sized as CreateStatusLabel made it.
    /// </summary>
    private void SetStatus(bool hasIssue)
    {
        if (hasIssue == _hasIssueCached && StatusLabel != null)
            return;

        _hasIssueCached = hasIssue;

        if (StatusLabel == null)
            return;

        StatusLabel.Text = hasIssue ? "!" : "";
        StatusLabel.Visible = hasIssue;

        StatusLabel.Width = hasIssue ? 16 : 0;
        StatusLabel.Height = hasIssue ? 25 : 0;

        StatusLabel.ToolTip = hasIssue
            ? "This section has an issue in its composite operation stack."
            : null;
    }

    /// <summary>
    /// Clears the issue on the operation and hides the banner. Both must be non-null here.
    /// </summary>
    private void DismissError()
    {
        FacadeOperation.SetHasIssue(false);
        ErrorBanner.Visible = false;
    }

    /// <summary>
    /// Holds the last status applied to the label. It starts false, matching the label's initial
    /// hidden state.
    /// </summary>
    private bool _hasIssueCached;
    private EventHandler<FacadeOperation> _onParametersChanged;
    private EventHandler<bool> _onIssueStatusChanged;
}
