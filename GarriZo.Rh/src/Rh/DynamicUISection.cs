/*
 * Builds and drives one collapsible section of the panel for a single model. The header row holds
 * a status marker, an expand toggle, a title editor, a visibility toggle, any extra controls, and
 * optional set-inputs and remove buttons. Clicks and hovers are forwarded to callbacks supplied by
 * the owner. The body is built lazily through BuildContentAction, only while the section is
 * expanded and marked dirty. Title edits are committed through the document action queue. TearDown
 * detaches every handler and nulls every control; after it, Rebuild, the title handlers and the
 * issue-status handler all return early.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarriZo.Execution;

using GarriZo.UI;
using Eto.Drawing;
using Eto.Forms;

namespace GarriZo.Rh
{
    /// <summary>
    /// Container holds the header row at item 0 and, while expanded, ExpandedContainer after it.
    /// Several methods depend on that order, because RebuildHeaderRow replaces item 0 blindly.
    /// </summary>
    public class DynamicUISection
    {
        /// <summary>
        /// Last status passed to SetStatus. It lets repeated updates with the same value skip
        /// touching the label.
        /// </summary>
        private bool _hasIssueCached;
        private GarriZoBase _model;
        private GarriZo.UI.UITooltip _tipMgr;
        private bool _usesCompactHeaderRow;
        private bool _isTornDown;
        /// <summary>
        /// Each handler is kept in a field so that TearDown can unsubscribe the same delegate
        /// instance that was subscribed; a new lambda would not match.
        /// </summary>
        private EventHandler<EventArgs> _onExpandClick;
        private EventHandler<MouseEventArgs> _onExpandEnter;
        private EventHandler<MouseEventArgs> _onExpandLeave;
        private EventHandler<EventArgs> _onVisClick;
        private EventHandler<MouseEventArgs> _onVisEnter;
        private EventHandler<MouseEventArgs> _onVisLeave;
        private EventHandler<EventArgs> _onSetInputsClick;
        private EventHandler<MouseEventArgs> _onSetInputsEnter;
        private EventHandler<MouseEventArgs> _onSetInputsLeave;
        private EventHandler<EventArgs> _onRemoveClick;
        private EventHandler<MouseEventArgs> _onRemoveEnter;
        private EventHandler<MouseEventArgs> _onRemoveLeave;
        private EventHandler<KeyEventArgs> _onTitleKeyDown;
        private EventHandler<EventArgs> _onTitleLostFocus;
        private EventHandler<bool> _onIssueStatusChanged;

        public Label StatusLabel { get; private set; }

        public void UpdateStatusFromModel()
        {
            // After TearDown, StatusLabel is null, so this only resets the cached flag and changes
            // no UI.
            if (_isTornDown || _model == null)
            {
                SetStatus(false);
                return;
            }
            SetStatus(_model.HasIssue);
        }

        public string Title { get; set; }
        /// <summary>
        /// Reads the model on every access, so the visibility glyph follows the model; it is false
        /// once the model is released by TearDown.
        /// </summary>
        public bool IsVisible => _model?.IsVisible ?? false;

        private Action<string> SetTitle { get; set; }
        public StackLayout Content { get; private set; }
        public StackLayout Container { get; private set; }

        private Action<StackLayout> BuildContentAction { get; set; }
        // UI Elements
        public Button ExpandButton { get; private set; }
        public TextBox TitleTextBox { get; private set; }
        public Control TitleControl { get; private set; }
        public Button VisibilityButton { get; private set; }
        public Button SetInputBrepsButton { get; private set; }
        public Button RemoveButton { get; private set; }
        public Control View { get; private set; }
        public SectionType Type { get; private set; }
        public bool IsTornDown => _isTornDown;
        /// <summary>
        /// Builds a queue key unique to this section and action. The model's Id property is
        /// preferred, then its Name, then Title, then "unknown". For example, a Mass section whose
        /// model has no Id and is named "Tower A" gives "Section.Mass.SetTitle:Tower A:&lt;identity
        /// hash&gt;".
        /// </summary>
        private string BuildSectionActionKey(string action)
        {
            string modelId = TryGetSectionModelId();
            if (string.IsNullOrWhiteSpace(modelId))
            {
                modelId = _model?.Name;
                if (string.IsNullOrWhiteSpace(modelId))
                    modelId = Title;
                if (string.IsNullOrWhiteSpace(modelId))
                    modelId = "unknown";
            }

            // The identity hash separates keys of distinct model objects that share a name, though
            // identity hashes are not guaranteed unique.
            string instanceId = _model != null
                ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_model).ToString()
                : "unknown";
            return $"Section.{Type}.{action}:{modelId}:{instanceId}";
        }

        /// <summary>
        /// Looks up a public property named Id on the model's runtime type by reflection. Any
        /// failure, including an ambiguous match or a throwing getter, yields null, so the caller
        /// falls back to the name.
        /// </summary>
        private string TryGetSectionModelId()
        {
            try
            {
                var idProperty = _model?.GetType().GetProperty("Id");
                return idProperty?.GetValue(_model, null)?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs a UI mutation through the plugin's document action queue when one exists, passing
        /// the key and duplicate policy so the queue can treat repeated requests with the same key
        /// by that policy.
        /// </summary>
        private async Task<DocumentActionResult> EnqueueSectionUiMutationAsync(string taskName, string key, DocumentActionDuplicatePolicy duplicatePolicy, Func<Task> uiBody)
        {
            // With no queue, the body runs directly on the current context and a success result is
            // returned. The 0 passed there is not derived from any timing.
            var queue = GarriZoPlugin.Instance?.DocumentActionQueue;
            if (queue == null)
            {
                if (uiBody != null)
                    await uiBody().ConfigureAwait(true);
                return DocumentActionResult.Success(taskName, 0);
            }

            // ConfigureAwait(false) here lets the continuation resume off the UI thread; the body
            // itself is marshalled back by InvokeOnUiThreadAsync.
            return await queue.EnqueueAsync(
                taskName,
                new DocumentActionOptions
                {
                    Key = key,
                    Kind = DocumentActionKind.Mutation,
                    DuplicatePolicy = duplicatePolicy,
                    ShowInBackgroundDialog = false
                },
                token => FormUiHelpers.InvokeOnUiThreadAsync(async () =>
                {
                    // A request cancelled while waiting in the queue is dropped before the body
                    // touches any control.
                    if (token.IsCancellationRequested)
                        return;
                    if (uiBody != null)
                        await uiBody().ConfigureAwait(true);
                }, taskName + ".Ui")).ConfigureAwait(false);
        }

        public bool IsExpanded { get; set; } = true;
        public StackLayout ExpandedContainer { get; private set; } = new StackLayout();

        /// <summary>
        /// Copied into a new list in the constructor, so later changes to the caller's sequence do
        /// not alter the header. The copy is inserted after the visibility button.
        /// </summary>
        private IReadOnlyList<Control> _extraHeaderControls = Array.Empty<Control>();


        // Dirty tracking for lazy content rebuild
        private bool _contentDirty = true;
        /// <summary>
        /// Minus one means no theme has been applied to the expanded content yet. Rebuild compares
        /// this value against UiTheme.ThemeVersion.
        /// </summary>
        private int _lastAppliedExpandedThemeVersion = -1;


        // Constructor
        public DynamicUISection(GarriZoBase model, Action<StackLayout> buildContentAction,
            Func<Task> removeAction, Action highlightRemove, Action unHighlightRemove,
            Action setExpanded, Action highlightExpanded, Action unHighlightExpanded,
            Action setVisibility, Action highlightVisibility, Action unHighlightVisibility,
            Func<Task> setInputBrepsCallback, Action highlightSetInputs, Action unHighlightSetInputs,
            Action<string> setTitle, SectionType type,
            IEnumerable<Control> extraHeaderControls = null, bool initiallyExpanded = true)
        {
            _model = model;
            // IsExpanded and Title must be set before the header controls are created, because
            // CreateExpandButton and the title factories read them for their initial glyph and
            // text.
            IsExpanded = initiallyExpanded;
            // The model must be non-null. Its Name is read here and its event is subscribed
            // further down, so a null model throws.
            Title = model.Name;
            BuildContentAction = buildContentAction;
            SetTitle = setTitle;
            Type = type;
            if (extraHeaderControls != null)
            {
                _extraHeaderControls = new List<Control>(extraHeaderControls);
            }
            // Initialize tooltip manager

            _tipMgr = new GarriZo.UI.UITooltip(0.1);

            // Create header controls
            ExpandButton = CreateExpandButton();
            TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, ExpandButton, true);

            var mode = GarriZoPlugin.Instance;
            // During scripted runs or document initialization, the title is shown as a plain Label
            // instead of an editable box; UpgradeTitleControlToTextBoxIfNeeded swaps it in later.
            bool scripted = mode?.IsInScriptedMode == true || (mode?.IsInitializingDocument ?? false);
            TitleTextBox = scripted ? null : CreateTitleTextBox();
            // The cast gives both operands of ?? a common type, Control, since TextBox and Label
            // are unrelated types.
            TitleControl = (Control)TitleTextBox ?? CreateTitleLabel();
            TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, TitleControl, true);

            VisibilityButton = CreateVisibilityButton();
            TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, VisibilityButton, true);

            RemoveButton = CreateRemoveButton();
            TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, RemoveButton, true);

            SetInputBrepsButton = CreateSetInputBrepsButton();
            TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, SetInputBrepsButton, true);

            StatusLabel = CreateStatusLabel();
            TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, StatusLabel, true);
            // StatusLabel already exists at this point, so SetStatus can apply an initial issue
            // state to the label.
            UpdateStatusFromModel();

            // Initialize layouts
            Content = new StackLayout
            {
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            // The left padding comes from GetSectionIndent, which reads Type, so Type must already
            // be assigned.
            Container = new StackLayout
            {
                Spacing = 0,
                Padding = new Padding(GetSectionIndent(), 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            ExpandedContainer = new StackLayout()
            {
                Spacing = 0,
                Padding = Padding.Empty,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Wraps Container in a themed Panel inside a GroupBox; View is what the owner places
            // in the form.
            View = CreateBorderedView();

            var options = ActionRunOptionPresets.EtoUi();
            options.Context["SectionType"] = Type.ToString();
            options.Context["SectionName"] = _model.Name ?? "";

            // Set-inputs and remove get their own option sets that show in the background dialog.
            // Expand, visibility and hover actions share the plain options. All three sets carry
            // the section type and name as context.
            var setInputOptions = ActionRunOptionPresets.EtoUi();
            setInputOptions.ShowInBackgroundDialog = true;
            setInputOptions.Context["SectionType"] = Type.ToString();
            setInputOptions.Context["SectionName"] = _model.Name ?? "";
            var removeOptions = ActionRunOptionPresets.EtoUi();
            removeOptions.ShowInBackgroundDialog = true;
            removeOptions.Context["SectionType"] = Type.ToString();
            removeOptions.Context["SectionName"] = _model.Name ?? "";
            // These names are fixed at construction. For a Prune section named "P1", remove runs
            // as "DynamicUISection.Remove.Prune.P1", and a later rename does not change it.
            var sectionRef = $"{Type}.{_model.Name}";
            var setInputsTaskName = $"DynamicUISection.SetInputBreps.{sectionRef}";
            var removeTaskName = $"DynamicUISection.Remove.{sectionRef}";

            // The header must be inserted before the expanded container is attached.
            // RebuildHeaderRow removes item 0, which would otherwise be the expanded container.
            RebuildHeaderRow();
            EnsureExpandedContainerAttachment(IsExpanded);

            InitializeInteractionHandlers(
                setExpanded, highlightExpanded, unHighlightExpanded,
                setVisibility, highlightVisibility, unHighlightVisibility,
                setInputBrepsCallback, highlightSetInputs, unHighlightSetInputs,
                removeAction, highlightRemove, unHighlightRemove,
                options, setInputOptions, removeOptions,
                setInputsTaskName, removeTaskName);

            // Only an editable title gets key and focus handlers; a Label title is wired later by
            // the upgrade method.
            if (TitleTextBox != null)
            {
                _onTitleKeyDown = OnTitleKeyDown;
                TitleTextBox.KeyDown += _onTitleKeyDown;

                _onTitleLostFocus = OnTitleLostFocus;
                TitleTextBox.LostFocus += _onTitleLostFocus;
            }

            // The handler is stored so TearDown can detach it; the model would otherwise keep this
            // section reachable through the event.
            _onIssueStatusChanged = OnIssueStatusChanged;
            _model.IssueStatusChanged += _onIssueStatusChanged;

            // Builds the body right away only when the section starts expanded; otherwise building
            // waits for the first expand.
            Rebuild();
        }
        /// <summary>
        /// Wires all twelve button handlers. Section types reported by IsFacadeSectionTypeForHover
        /// bypass ActionRunner and call the callbacks directly. All other types run through
        /// ActionRunner.Run under a fixed action name with the shared options.
        /// </summary>
        private void InitializeInteractionHandlers(
            Action setExpanded, Action highlightExpanded, Action unHighlightExpanded,
            Action setVisibility, Action highlightVisibility, Action unHighlightVisibility,
            Func<Task> setInputBrepsCallback, Action highlightSetInputs, Action unHighlightSetInputs,
            Func<Task> removeAction, Action highlightRemove, Action unHighlightRemove,
            ActionRunOptions options, ActionRunOptions setInputOptions, ActionRunOptions removeOptions,
            string setInputsTaskName, string removeTaskName)
        {
            // Hold delegates for later cleanup
            _onExpandClick = (s, e) =>
            {
                // The click changes no field of this section; any change to IsExpanded comes from
                // the setExpanded callback or other callers.
                if (FacadeActionRunHelpers.IsFacadeSectionTypeForHover(Type))
                {
                    // For facade types the expand callback is posted to run later. The "dispatcher
                    // processing has been suspended" InvalidOperationException is swallowed there,
                    // so the click is lost in that case.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        try
                        {
                            setExpanded.Invoke();
                        }
                        catch (InvalidOperationException ex) when (ex.Message.IndexOf("dispatcher processing has been suspended", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                        }
                    });
                    return;
                }
                GarriZoPlugin.Instance.ActionRunner.Run("DynamicUISection.SetExpanded", () =>
                    setExpanded.Invoke(), options);
            };
            _onExpandEnter = (s, e) =>
            {
                if (FacadeActionRunHelpers.IsFacadeSectionTypeForHover(Type))
                {
                    InvokeFacadeHoverSafe(() => highlightExpanded.Invoke());
                    return;
                }
                GarriZoPlugin.Instance.ActionRunner.Run("DynamicUISection.HighlightExpanded", () =>
                    highlightExpanded.Invoke(), options);
            };
            _onExpandLeave = (s, e) =>
            {
                if (FacadeActionRunHelpers.IsFacadeSectionTypeForHover(Type))
                {
                    InvokeFacadeHoverSafe(() => unHighlightExpanded.Invoke());
                    return;
                }
                GarriZoPlugin.Instance.ActionRunner.Run("DynamicUISection.UnHighlightExpanded", () =>
                    unHighlightExpanded.Invoke(), options);
            };

            _onVisClick = (s, e) =>
            {
                // A false result from TryBeginFacadeUiAction drops the click entirely, with no
                // fallback run.
                if (!FacadeActionRunHelpers.TryBeginFacadeUiAction("DynamicUISection.SetVisibility", Type))
                {
                    return;
                }
                GarriZoPlugin.Instance.ActionRunner.Run("DynamicUISection.SetVisibility", () =>
                    setVisibility.Invoke(), options);
            };
            _onVisEnter = (s, e) =>
            {
                if (FacadeActionRunHelpers.IsFacadeSectionTypeForHover(Type))
                {
                    InvokeFacadeHoverSafe(() => highlightVisibility.Invoke());
                    return;
                }
                GarriZoPlugin.Instance.ActionRunner.Run("DynamicUISection.HighlightVisibility", () =>
                    highlightVisibility.Invoke(), options);
            };
            _onVisLeave = (s, e) =>
            {
                if (FacadeActionRunHelpers.IsFacadeSectionTypeForHover(Type))
                {
                    InvokeFacadeHoverSafe(() => unHighlightVisibility.Invoke());
                    return;
                }
                GarriZoPlugin.Instance.ActionRunner.Run("DynamicUISection.UnHighlightVisibility", () =>
                    unHighlightVisibility.Invoke(), options);
            };

            _onSetInputsClick = (s, e) =>
            {
                // The set-inputs callback is asynchronous, so it is started and left running
                // rather than passed to ActionRunner.Run.
                if (!FacadeActionRunHelpers.TryBeginFacadeUiAction(setInputsTaskName, Type))
                {
                    return;
                }
                StartSectionAsyncAction(setInputsTaskName, setInputBrepsCallback, setInputOptions);
            };
            _onSetInputsEnter = (s, e) =>
            {
                if (FacadeActionRunHelpers.IsFacadeSectionTypeForHover(Type))
                {
                    InvokeFacadeHoverSafe(() => highlightSetInputs.Invoke());
                    return;
                }
                GarriZoPlugin.Instance.ActionRunner.Run("DynamicUISection.HighlightSetInputs", () =>
                    highlightSetInputs.Invoke(), options);
            };
            _onSetInputsLeave = (s, e) =>
            {
                if (FacadeActionRunHelpers.IsFacadeSectionTypeForHover(Type))
                {
                    InvokeFacadeHoverSafe(() => unHighlightSetInputs.Invoke());
                    return;
                }
                GarriZoPlugin.Instance.ActionRunner.Run("DynamicUISection.UnHighlightSetInputs", () =>
                    unHighlightSetInputs.Invoke(), options);
            };

            _onRemoveClick = (s, e) =>
            {
                // Remove passes null instead of Type to the facade gate, unlike the visibility and
                // set-inputs clicks.
                if (!FacadeActionRunHelpers.TryBeginFacadeUiAction(removeTaskName, null))
                {
                    return;
                }
                StartSectionAsyncAction(removeTaskName, removeAction, removeOptions);
            };
            _onRemoveEnter = (s, e) =>
            {
                if (FacadeActionRunHelpers.IsFacadeSectionTypeForHover(Type))
                {
                    InvokeFacadeHoverSafe(() => highlightRemove.Invoke());
                    return;
                }
                GarriZoPlugin.Instance.ActionRunner.Run("DynamicUISection.HighlightRemove", () =>
                    highlightRemove.Invoke(), options);
            };
            _onRemoveLeave = (s, e) =>
            {
                if (FacadeActionRunHelpers.IsFacadeSectionTypeForHover(Type))
                {
                    InvokeFacadeHoverSafe(() => unHighlightRemove.Invoke());
                    return;
                }
                GarriZoPlugin.Instance.ActionRunner.Run("DynamicUISection.UnHighlightRemove", () =>
                    unHighlightRemove.Invoke(), options);
            };


            // Apply handlers
            ExpandButton.Click += _onExpandClick;
            ExpandButton.MouseEnter += _onExpandEnter;
            ExpandButton.MouseLeave += _onExpandLeave;

            VisibilityButton.Click += _onVisClick;
            VisibilityButton.MouseEnter += _onVisEnter;
            VisibilityButton.MouseLeave += _onVisLeave;

            SetInputBrepsButton.Click += _onSetInputsClick;
            SetInputBrepsButton.MouseEnter += _onSetInputsEnter;
            SetInputBrepsButton.MouseLeave += _onSetInputsLeave;

            RemoveButton.Click += _onRemoveClick;
            RemoveButton.MouseEnter += _onRemoveEnter;
            RemoveButton.MouseLeave += _onRemoveLeave;
        }

        /// <summary>
        /// Runs the action inline. If the dispatcher reports suspended processing, the action is
        /// retried once via AsyncInvoke, and a second such failure is swallowed. Any other
        /// exception propagates to the event source.
        /// </summary>
        private void InvokeFacadeHoverSafe(Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (InvalidOperationException ex) when (ex.Message.IndexOf("dispatcher processing has been suspended", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    try
                    {
                        action?.Invoke();
                    }
                    catch (InvalidOperationException deferredEx) when (deferredEx.Message.IndexOf("dispatcher processing has been suspended", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                    }
                });
            }
        }

        /// <summary>
        /// A null callback does nothing. The callback runs synchronously up to its first await, so
        /// only exceptions thrown before that point reach this catch and get a crash report.
        /// </summary>
        private static void StartSectionAsyncAction(string taskName, Func<Task> action, ActionRunOptions options)
        {
            if (action == null)
                return;
            try
            {
                // The task is handed to ForgetHelper.Forget instead of being awaited, so the click
                // handler returns without waiting for it.
                ForgetHelper.Forget(action(), taskName);
            }
            catch (Exception ex)
            {
                CrashReporter.TryWriteReport(taskName, ex, options);
            }
        }

        /// <summary>
        /// The guard skips work when the value is unchanged and the label exists. With no label it
        /// only records the value, so the cache stays in step after TearDown.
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
            // A zero size with Visible false lets the label take no header space when there is no
            // issue. With an issue it occupies 16 by 25.
            StatusLabel.Width = hasIssue ? 16 : 0;
            StatusLabel.Height = hasIssue ? 25 : 0;
            StatusLabel.ToolTip = hasIssue
                ? "This section has an issue in its composite operation stack."
                : null;
        }

        /// <summary>
        /// Starts in the same hidden, zero-size state that SetStatus(false) produces. That keeps
        /// the early return in SetStatus consistent on the first false update.
        /// </summary>
        private Label CreateStatusLabel()
        {
            return new Label
            {
                Text = "",
                Width = 0,
                Height = 0,
                Visible = false,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Font = new Font("Arial", 12f, FontStyle.Bold)
            }.Describe("Shows a warning if this section contains a rule violation or error.");
        }

        // Helper methods
        private Control CreateBorderedView()
        {
            // Both the inner panel and the outer group box use the theme's section background, so
            // the padding areas match the content.
            var contentSurface = new Panel
            {
                Padding = new Padding(0),
                Tag = "dynamic-section-content-surface",
                BackgroundColor = GetSectionBackgroundColor(),
                Content = Container
            };
            return new GroupBox
            {
                Padding = new Padding(0),
                Content = contentSurface,
                BackgroundColor = GetSectionBackgroundColor(),
                Tag = null
            };
        }

        private Color GetSectionBackgroundColor()
        {
            return UiTheme.SectionBackground;
        }

        /// <summary>
        /// Left padding of the section body by type: for example, Prune gets 4, AdaptiveCurve gets
        /// 8, and any type not listed gets 0.
        /// </summary>
        private int GetSectionIndent()
        {
            switch (Type)
            {
                case SectionType.Ignore:
                case SectionType.BlockBreps:
                case SectionType.Prune:
                    return 4;
                case SectionType.AdaptivePattern:
                case SectionType.AdaptiveCurve:
                case SectionType.AdaptiveSurface:
                    return 8;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Lays out header controls left to right with 4 pixels between them, skipping null
        /// entries.
        /// </summary>
        private StackLayout CreateHeaderRow(params Control[] controls)
        {
            var layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };

            for (int i = 0; i < controls.Length; i++)
            {
                Control ctrl = controls[i];
                if (ctrl != null)
                {
                    // Only the current TitleControl stretches and expands, so the title fills the
                    // remaining width; the other controls keep their own width. Comparison is by
                    // reference, so an upgraded text box stretches too.
                    bool isTitle = ReferenceEquals(ctrl, TitleControl);
                    layout.Items.Add(new StackLayoutItem(ctrl, isTitle
                        ? HorizontalAlignment.Stretch
                        : HorizontalAlignment.Left, isTitle));
                }
            }

            return layout;
        }

        /// <summary>
        /// Rebuilds the header at item 0 of Container, replacing whatever is there. It is called
        /// from the constructor and after a title upgrade.
        /// </summary>
        private void RebuildHeaderRow()
        {
            _usesCompactHeaderRow =
                Type == SectionType.AdaptiveCurve ||
                Type == SectionType.AdaptivePattern ||
                Type == SectionType.AdaptiveSurface;

            if (Container == null)
                return;

            // Assumes item 0 is the previous header. On the first call Container is empty and
            // nothing is removed.
            if (Container.Items.Count > 0)
                Container.Items.RemoveAt(0);

            // Adaptive section types get an empty horizontal row, so no header buttons are shown.
            // The slot still keeps the header at index 0 for the next rebuild.
            if (_usesCompactHeaderRow)
            {
                Container.Items.Insert(0, new StackLayoutItem(
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch
                    },
                    HorizontalAlignment.Stretch));
                return;
            }

            // Fixed order: status marker, expand, title, visibility, then any extra controls.
            var headerControls = new List<Control>
            {
                StatusLabel,
                ExpandButton,
                TitleControl,
                VisibilityButton
            };

            if (_extraHeaderControls != null && _extraHeaderControls.Count > 0)
            {
                headerControls.AddRange(_extraHeaderControls);
            }

            // The set-inputs button is shown only for BlockBreps, Prune, Ignore, facade zones (Mass) and massings, always
            // before the remove button, which stays last.
            if (Type == SectionType.BlockBreps
                || Type == SectionType.Prune
                || Type == SectionType.Ignore
                || Type == SectionType.Mass
                || Type == SectionType.PodiumMassing
                || Type == SectionType.TowerMassing)
            {
                headerControls.Add(SetInputBrepsButton);
            }

            // Remove is always appended, so it is the last control for every non-compact type.
            headerControls.Add(RemoveButton);
            Container.Items.Insert(0, new StackLayoutItem(CreateHeaderRow(headerControls.ToArray()), HorizontalAlignment.Stretch));
        }

        // Rebuild content (lazy, deferred until expanded)
        public void Rebuild()
        {
            if (_isTornDown)
                return;
            // The glyphs are refreshed on every call, even when collapsed, so expand and
            // visibility changes show without rebuilding the body.
            ExpandButton.Text = IsExpanded ? "▼" : "▶";
            VisibilityButton.Text = IsVisible ? "👁" : "○";
            // Attaching or detaching the container and setting Visible both follow IsExpanded. A
            // collapsed section then takes no room in Container.
            EnsureExpandedContainerAttachment(IsExpanded);
            ExpandedContainer.Visible = IsExpanded;

            // A collapsed section never builds its body. The first expand after construction or
            // MarkContentDirty does.
            if (!IsExpanded)
                return;

            // Skip rebuilding content if the expanded container is still valid
            if (!_contentDirty)
                return;

            // Clears the old children before the callback adds fresh ones, so a rebuild does not
            // duplicate content.
            ExpandedContainer.Items.Clear();
            BuildContentAction(ExpandedContainer);
            // The theme is applied recursively only when UiTheme.ThemeVersion differs from the
            // version last applied here.
            if (_lastAppliedExpandedThemeVersion != UiTheme.ThemeVersion)
            {
                UiTheme.ApplyThemeRecursive(ExpandedContainer);
                _lastAppliedExpandedThemeVersion = UiTheme.ThemeVersion;
            }
            ExpandedContainer.Invalidate();

            // Later expands reuse the built content until MarkContentDirty is called again.
            _contentDirty = false;
        }

        /// <summary>
        /// Idempotent. Attaching appends ExpandedContainer after the header only when it is absent,
        /// and detaching removes it only when found.
        /// </summary>
        private void EnsureExpandedContainerAttachment(bool shouldBeAttached)
        {
            if (Container == null || ExpandedContainer == null)
                return;

            int index = FindContainerItemIndex(ExpandedContainer);
            bool isAttached = index >= 0;

            if (shouldBeAttached)
            {
                if (!isAttached)
                    Container.Items.Add(new StackLayoutItem(ExpandedContainer, HorizontalAlignment.Stretch));
                return;
            }

            if (isAttached)
                Container.Items.RemoveAt(index);
        }

        /// <summary>
        /// Linear search by reference identity over Container's items. It returns -1 when the
        /// control is absent or either side is null.
        /// </summary>
        private int FindContainerItemIndex(Control control)
        {
            if (Container == null || control == null)
                return -1;

            for (int i = 0; i < Container.Items.Count; i++)
            {
                if (ReferenceEquals(Container.Items[i]?.Control, control))
                    return i;
            }

            return -1;
        }

        // Signal that section content must be rebuilt on next expand
        public void MarkContentDirty()
        {
            // Does not rebuild by itself; the next Rebuild while expanded does. A collapsed
            // section rebuilds on its next expand.
            _contentDirty = true;
        }

        /// <summary>
        /// Idempotent, and every step is wrapped so teardown completes even if a control or the
        /// model throws.
        /// </summary>
        public void TearDown()
        {
            if (_isTornDown)
                return;
            // The flag is set first so that queued callbacks, such as the posted status update or
            // a pending title commit, see it and return.
            _isTornDown = true;

            if (_model != null && _onIssueStatusChanged != null)
            {
                try { _model.IssueStatusChanged -= _onIssueStatusChanged; }
                catch { }
            }
            _onIssueStatusChanged = null;

            try
            {
                if (ExpandButton != null)
                {
                    if (_onExpandClick != null) ExpandButton.Click -= _onExpandClick;
                    if (_onExpandEnter != null) ExpandButton.MouseEnter -= _onExpandEnter;
                    if (_onExpandLeave != null) ExpandButton.MouseLeave -= _onExpandLeave;
                    // Clearing Command as well as the events removes any command binding on the
                    // buttons.
                    ExpandButton.Command = null;
                }
                if (VisibilityButton != null)
                {
                    if (_onVisClick != null) VisibilityButton.Click -= _onVisClick;
                    if (_onVisEnter != null) VisibilityButton.MouseEnter -= _onVisEnter;
                    if (_onVisLeave != null) VisibilityButton.MouseLeave -= _onVisLeave;
                    VisibilityButton.Command = null;
                }
                if (SetInputBrepsButton != null)
                {
                    if (_onSetInputsClick != null) SetInputBrepsButton.Click -= _onSetInputsClick;
                    if (_onSetInputsEnter != null) SetInputBrepsButton.MouseEnter -= _onSetInputsEnter;
                    if (_onSetInputsLeave != null) SetInputBrepsButton.MouseLeave -= _onSetInputsLeave;
                    SetInputBrepsButton.Command = null;
                }
                if (RemoveButton != null)
                {
                    if (_onRemoveClick != null) RemoveButton.Click -= _onRemoveClick;
                    if (_onRemoveEnter != null) RemoveButton.MouseEnter -= _onRemoveEnter;
                    if (_onRemoveLeave != null) RemoveButton.MouseLeave -= _onRemoveLeave;
                    RemoveButton.Command = null;
                }
                if (TitleTextBox != null)
                {
                    if (_onTitleKeyDown != null) TitleTextBox.KeyDown -= _onTitleKeyDown;
                    if (_onTitleLostFocus != null) TitleTextBox.LostFocus -= _onTitleLostFocus;
                }
            }
            catch { }

            // Nulling the delegates releases the captured owner callbacks and option sets.
            _onExpandClick = null;
            _onExpandEnter = null;
            _onExpandLeave = null;
            _onVisClick = null;
            _onVisEnter = null;
            _onVisLeave = null;
            _onSetInputsClick = null;
            _onSetInputsEnter = null;
            _onSetInputsLeave = null;
            _onRemoveClick = null;
            _onRemoveEnter = null;
            _onRemoveLeave = null;

            if (_tipMgr != null)
            {
                try { _tipMgr.Dispose(); }
                catch { }
                _tipMgr = null;
            }

            // Clearing the layouts detaches built children, so they no longer hang off this
            // section's layouts.
            try
            {
                if (ExpandedContainer != null)
                    ExpandedContainer.Items.Clear();
                if (Content != null)
                    Content.Items.Clear();
                if (Container != null)
                    Container.Items.Clear();
            }
            catch { }

            // After these assignments, methods that skip the _isTornDown check would hit null
            // controls. That is why every public entry point checks the flag first.
            BuildContentAction = null;
            SetTitle = null;
            StatusLabel = null;
            ExpandButton = null;
            TitleTextBox = null;
            TitleControl = null;
            VisibilityButton = null;
            SetInputBrepsButton = null;
            RemoveButton = null;
            ExpandedContainer = null;
            Content = null;
            Container = null;
            _model = null;
        }

        /// <summary>
        /// The event's bool is ignored and HasIssue is re-read from the model. The update is posted
        /// to the UI thread because the event may be raised on another thread.
        /// </summary>
        private void OnIssueStatusChanged(object sender, bool e)
        {
            if (_isTornDown || _model == null)
                return;
            Application.Instance.AsyncInvoke(() =>
            {
                try
                {
                    // Rechecked because TearDown can run between posting and execution.
                    if (_isTornDown || _model == null)
                        return;
                    // Without an ActionRunner the status is updated directly; otherwise the update
                    // runs under a named action. Exceptions are sent to the crash reporter instead
                    // of escaping the posted callback.
                    var runner = GarriZoPlugin.Instance?.ActionRunner;
                    if (runner == null)
                    {
                        UpdateStatusFromModel();
                        return;
                    }
                    runner.Run("DynamicUISection.UpdateStatusFromModel", () =>
                    {
                        UpdateStatusFromModel();
                    }, ActionRunOptionPresets.EtoUi());
                }
                catch (Exception ex)
                {
                    CrashReporter.TryWriteReport("DynamicUISection.UpdateStatusFromModel.UiDispatch", ex, ActionRunOptionPresets.EtoUi());
                }
            });
        }
        private void OnTitleKeyDown(object sender, KeyEventArgs e)
        {
            if (_isTornDown) return;
            // Only Enter commits; other keys just edit the text box.
            if (e.Key != Keys.Enter)
                return;
            QueueCommitTitle();
        }

        /// <summary>
        /// Commits on focus loss as well. Enter followed by a focus change queues two commits, and
        /// the second returns early because the text already equals Title.
        /// </summary>
        private void OnTitleLostFocus(object sender, EventArgs e)
        {
            if (_isTornDown) return;
            QueueCommitTitle();
        }

        private Button CreateExpandButton()
        {
            // Uses the same glyphs as Rebuild, so the initial state matches later refreshes.
            var button = new Button { Text = IsExpanded ? "▼" : "▶" };
            var described = button.Describe("Expand or collapse this section.");
            described.ApplyIconButtonStyle(30, 25, 12f);
            return described;
        }

        private TextBox CreateTitleTextBox()
        {
            try
            {
                // Width 40 is only a starting width; the header row stretches the title to fill
                // the space.
                var textBox = new TextBox
                {
                    Height = 25,
                    Width = 40
                }.Describe("Rename this section.");
                TryApplyTitleText(textBox, Title);
                TryApplyTitleFont(textBox);
                return textBox;
            }
            catch (Exception ex) when (IsNoGcRegionException(ex))
            {
                // A NoGC-region failure falls back to a plain text box without a description, font
                // or crash report.
                return CreateTitleTextBoxFallback();
            }
            catch (Exception ex)
            {
                // Any other failure is reported without throwing, then the same plain fallback is
                // used, so construction continues.
                TryWriteCrashReportNoThrow("DynamicUISection.CreateTitleTextBox", ex, ActionRunOptionPresets.EtoUi());
                return CreateTitleTextBoxFallback();
            }
        }

        private TextBox CreateTitleTextBoxFallback()
        {
            // The fallback skips Describe and the custom font, so its text box carries no
            // description.
            var textBox = new TextBox
            {
                Height = 25,
                Width = 40
            };
            TryApplyTitleText(textBox, Title);
            return textBox;
        }

        /// <summary>
        /// A read-only title used in scripted mode; a null Title shows as empty text.
        /// </summary>
        private Label CreateTitleLabel()
        {
            return new Label
            {
                Text = Title ?? string.Empty,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private Button CreateVisibilityButton()
        {
            var button = new Button { Text = IsVisible ? "👁" : "○" };
            var described = button.Describe("Toggle this section visibility.");
            described.ApplyIconButtonStyle(38, 25, 11f);
            described.ApplyPreviewStyle();
            return described;
        }

        private Button CreateRemoveButton()
        {
            var button = new Button { Text = "⊘" };
            var described = button.Describe("Remove this section.");
            described.ApplyIconButtonStyle(38, 25, 11f);
            described.ApplyDangerStyle();
            return described;
        }

        private Button CreateSetInputBrepsButton()
        {
            var button = new Button { Text = "✎" };
            var described = button.Describe("Set input breps for this section.");
            described.ApplyIconButtonStyle(38, 25, 11f);
            described.ApplyPrimaryStyle();
            return described;
        }

        /// <summary>
        /// Reads the text box when the queued work runs, not when it was queued, so the latest text
        /// wins.
        /// </summary>
        private void CommitTitle()
        {
            if (_isTornDown || TitleTextBox == null)
                return;
            string normalized = (TitleTextBox.Text ?? string.Empty).Trim();
            // Blank input falls back to the current Title, which then matches and returns, so a
            // blank title is never stored.
            if (string.IsNullOrWhiteSpace(normalized))
                normalized = Title ?? string.Empty;

            // Ordinal comparison, so "podium" to "Podium" counts as a rename. For example, Title
            // "Podium" and input " Podium 2 " gives "Podium 2", which differs and is stored.
            if (string.Equals(normalized, Title, StringComparison.Ordinal))
                return;

            // The name is pushed to the local Title, the model's Name and the owner callback, in
            // that order.
            Title = normalized;
            _model.Name = normalized;
            SetTitle?.Invoke(normalized);
            if (TitleControl is Label titleLabel)
                titleLabel.Text = normalized;
        }

        /// <summary>
        /// Queues CommitTitle as a UI mutation keyed to this section's "SetTitle" action with
        /// CoalesceLatest. Errors raised while queueing are reported and never thrown back into the
        /// key or focus handler.
        /// </summary>
        private void QueueCommitTitle()
        {
            const string actionName = "DynamicUISection.CommitTitle";
            try
            {
                ForgetHelper.Forget(EnqueueSectionUiMutationAsync(
                    actionName,
                    BuildSectionActionKey("SetTitle"),
                    DocumentActionDuplicatePolicy.CoalesceLatest,
                    () =>
                    {
                        CommitTitle();
                        return Task.CompletedTask;
                    }), actionName);
            }
            catch (Exception ex)
            {
                TryWriteCrashReportNoThrow(actionName, ex, ActionRunOptionPresets.EtoUi());
            }

        }

        private static void TryApplyTitleText(TextBox textBox, string title)
        {
            if (textBox == null)
            {
                return;
            }
            // A null title becomes an empty string, so the text box always gets a string.
            textBox.Text = title ?? string.Empty;
        }

        private static void TryApplyTitleFont(TextBox textBox)
        {
            if (textBox == null)
            {
                return;
            }
            textBox.Font = new Font("Arial", 11f, FontStyle.None);
        }

        /// <summary>
        /// Detection is by message text only: any exception whose message contains "NoGCRegion", in
        /// any case, qualifies.
        /// </summary>
        private static bool IsNoGcRegionException(Exception ex)
        {
            if (ex == null)
                return false;
            if (ex is InvalidOperationException invalid)
            {
                if (invalid.Message?.IndexOf("NoGCRegion", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return ex.Message?.IndexOf("NoGCRegion", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Swallows any exception from the reporter itself, so reporting a failure can never raise
        /// a second one.
        /// </summary>
        private static void TryWriteCrashReportNoThrow(string actionName, Exception ex, ActionRunOptions options)
        {
            try
            {
                CrashReporter.TryWriteReport(actionName, ex, options);
            }
            catch { }
        }

        /// <summary>
        /// Swaps a title <see cref="Label"/> for a <see cref="TextBox"/> after scripted bootstrap.
        /// No-op if the title is already editable or a textbox already exists.
        /// </summary>
        public bool UpgradeTitleControlToTextBoxIfNeeded()
        {
            // Returns true only when a new text box was created and wired into the header. Calling
            // it again after success returns false.
            if (_isTornDown || TitleTextBox != null)
                return false;
            // CreateTitleTextBox falls back to a plain box on failure instead of returning null.
            var tb = CreateTitleTextBox();
            if (tb == null)
                return false;
            TitleTextBox = tb;
            TitleControl = TitleTextBox;
            _onTitleKeyDown = OnTitleKeyDown;
            TitleTextBox.KeyDown += _onTitleKeyDown;
            _onTitleLostFocus = OnTitleLostFocus;
            TitleTextBox.LostFocus += _onTitleLostFocus;
            // Replaces header item 0 with a new row holding the text box. For adaptive types, the
            // compact empty row is rebuilt instead and the box is not shown.
            RebuildHeaderRow();
            return true;
        }
    }
}
