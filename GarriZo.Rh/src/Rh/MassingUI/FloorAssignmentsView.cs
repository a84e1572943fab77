/*
 * Builds an Eto.Forms panel that edits the floor settings of the massing model held by a
 * MassingView: two mirror flags, a storey-count override with a standard storey height, and a list
 * of per-floor height assignments. The constructor builds the controls, keeps every handler in a
 * field so TearDown can detach it, and calls Refresh to load model values into the controls. Each
 * edit handler checks its input, reverts bad text by calling Refresh, and passes a mutation
 * delegate to ApplyChanges. ApplyChanges queues that delegate as a document action and then asks
 * the MassingView to apply the floor changes. Floor sets are shown to the user as F#/M codes and
 * converted to and from the stored index spec through UiIndexAdapter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GarriZo.DetailedMassing;
using GarriZo.Execution;
using GarriZo.ParameterUI;
using Eto.Drawing;
using Eto.Forms;

namespace GarriZo.Rh.MassingUI
{
    /// <summary>
    /// Eto.Forms UI section for floor-assignment editing.
    /// </summary>
    internal sealed class FloorAssignmentsView
    {
        /// <summary>
        /// The orientation expander is not placed inside _group, so the mirror checkboxes appear
        /// only where a host adds OrientationView itself.
        /// </summary>
        public Control View => _group;
        public Control OrientationView => _orientationExpander;

        private readonly MassingView _massingView;
        private readonly GroupBox _group;
        private readonly CheckBox _mirrorXAxisCheckbox;
        private readonly CheckBox _mirrorYAxisCheckbox;
        private readonly Expander _orientationExpander;
        private readonly CheckBox _storeyOverrideCheckbox;
        private readonly TextBox _totalStoreysInput;
        private readonly TextBox _standardStoreyHeightInput;
        private readonly StackLayout _rowsLayout;
        private readonly Button _addAssignmentButton;
        private readonly List<AssignmentRow> _rows = new List<AssignmentRow>();

        /// <summary>
        /// Set only while Refresh writes model values into the controls. Setting Checked fires
        /// CheckedChanged, and the commit handlers return early on this flag so those events do not
        /// queue edits back into the model.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Each handler is kept in a field because an Eto event can only be detached with the same
        /// delegate instance. TearDown relies on these fields.
        /// </summary>
        private EventHandler<EventArgs> _addAssignmentClick;
        private EventHandler<EventArgs> _mirrorXAxisChanged;
        private EventHandler<EventArgs> _mirrorYAxisChanged;
        private EventHandler<EventArgs> _storeyOverrideChanged;
        private EventHandler<EventArgs> _totalStoreysLostFocus;
        private EventHandler<KeyEventArgs> _totalStoreysKeyDown;
        private EventHandler<EventArgs> _standardStoreyHeightLostFocus;
        private EventHandler<KeyEventArgs> _standardStoreyHeightKeyDown;

        public FloorAssignmentsView(MassingView massingView)
        {
            _massingView = massingView;

            _mirrorXAxisCheckbox = new CheckBox { Text = "Flip X Axis (Base Plane)" };
            _mirrorYAxisCheckbox = new CheckBox { Text = "Flip Y Axis (Base Plane)" };

            _storeyOverrideCheckbox = new CheckBox { Text = "Override Input Height By Storeys" };

            _totalStoreysInput = new TextBox { Width = 70 };
            _standardStoreyHeightInput = new TextBox { Width = 90 };

            _rowsLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 4
            };

            _addAssignmentButton = new Button { Text = ButtonStyleHelpers.GetAddLabel("Custom Floor Height") };
            ButtonStyleHelpers.ApplyAddStyle(_addAssignmentButton);
            ButtonStyleHelpers.ApplyEntityAddButtonStyle(_addAssignmentButton);

            _orientationExpander = new Expander
            {
                Header = "Orientation",
                Expanded = false,
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 4,
                    Items =
                    {
                        _mirrorXAxisCheckbox,
                        _mirrorYAxisCheckbox
                    }
                }
            };

            // The unit labels here and in each row are read once, when the control is built.
            // Refresh does not update them.
            _group = new GroupBox
            {
                Text = "Floor Controls",
                Content = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = 6,
                    Items =
                    {
                        _storeyOverrideCheckbox,
                        new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Spacing = 5,
                            Items=
                            {
                                new Label { Text = "Total Storeys", VerticalAlignment = VerticalAlignment.Center },
                                _totalStoreysInput,
                                new Label { Text = "Standard Storey Height", VerticalAlignment = VerticalAlignment.Center },
                                _standardStoreyHeightInput,
                                new Label { Text = DocumentUnitUtils.GetActiveDocumentUnitLabel(), VerticalAlignment = VerticalAlignment.Center }
                            }
                        },

                        _rowsLayout,

                        ButtonStyleHelpers.CreateLeftAlignedButtonRow(_addAssignmentButton)
                    }
                }
            };

            // Setup Handlers
            _addAssignmentClick = (s, e) => AddAssignment();
            _mirrorXAxisChanged = (s, e) => CommitMirrorXAxis();
            _mirrorYAxisChanged = (s, e) => CommitMirrorYAxis();
            _storeyOverrideChanged = (s, e) => CommitStoreyOverrideEnabled();
            _totalStoreysLostFocus = (s, e) => CommitTotalStoreys();
            _totalStoreysKeyDown = (s, e) => { if (e.Key == Keys.Enter) CommitTotalStoreys(); };
            _standardStoreyHeightLostFocus = (s, e) => CommitStandardStoreyHeight();
            _standardStoreyHeightKeyDown = (s, e) => { if (e.Key == Keys.Enter) CommitStandardStoreyHeight(); };

            // Attach Handlers
            _addAssignmentButton.Click += _addAssignmentClick;
            _mirrorXAxisCheckbox.CheckedChanged += _mirrorXAxisChanged;
            _mirrorYAxisCheckbox.CheckedChanged += _mirrorYAxisChanged;
            _storeyOverrideCheckbox.CheckedChanged += _storeyOverrideChanged;
            _totalStoreysInput.LostFocus += _totalStoreysLostFocus;
            _totalStoreysInput.KeyDown += _totalStoreysKeyDown;
            _standardStoreyHeightInput.LostFocus += _standardStoreyHeightLostFocus;
            _standardStoreyHeightInput.KeyDown += _standardStoreyHeightKeyDown;

            // Handlers are attached before this first Refresh. The checkbox events it raises are
            // ignored because _isRefreshing is set.
            Refresh();
        }

        /// <summary>
        /// Detaches the constructor's handlers and every row handler and empties the rows. The
        /// group box and expander remain in whatever layout holds them.
        /// </summary>
        public void TearDown()
        {
            if (_addAssignmentClick != null) _addAssignmentButton.Click -= _addAssignmentClick;
            if (_mirrorXAxisChanged != null) _mirrorXAxisCheckbox.CheckedChanged -= _mirrorXAxisChanged;
            if (_mirrorYAxisChanged != null) _mirrorYAxisCheckbox.CheckedChanged -= _mirrorYAxisChanged;
            if (_storeyOverrideChanged != null) _storeyOverrideCheckbox.CheckedChanged -= _storeyOverrideChanged;
            if (_totalStoreysLostFocus != null) _totalStoreysInput.LostFocus -= _totalStoreysLostFocus;
            if (_totalStoreysKeyDown != null) _totalStoreysInput.KeyDown -= _totalStoreysKeyDown;
            if (_standardStoreyHeightLostFocus != null) _standardStoreyHeightInput.LostFocus -= _standardStoreyHeightLostFocus;
            if (_standardStoreyHeightKeyDown != null) _standardStoreyHeightInput.KeyDown -= _standardStoreyHeightKeyDown;

            ClearRows();
        }

        public void Refresh()
        {
            // With no model, Refresh returns at once and leaves the controls showing their
            // previous values.
            var massing = _massingView?.Model;
            if (massing == null) return;

            _isRefreshing = true;
            try
            {
                _mirrorXAxisCheckbox.Checked = massing.MirrorAcrossBaseXAxis;
                _mirrorYAxisCheckbox.Checked = massing.MirrorAcrossBaseYAxis;
                _storeyOverrideCheckbox.Checked = massing.UseStoreyHeightOverride;
                // A count of zero or less is shown as an empty box.
                _totalStoreysInput.Text = massing.OverrideStoreyCount > 0 ? massing.OverrideStoreyCount.ToString() : string.Empty;
                // The displayed height falls back from StandardStoreyHeight to FloorHeight. For
                // example, with StandardStoreyHeight 0 and FloorHeight 3.5 the box shows "3.50".
                // That text differs from the stored "0.00", so focus leaving the box commits 3.5
                // as StandardStoreyHeight.
                var stdStoreyHeight = massing.StandardStoreyHeight > 0 ? massing.StandardStoreyHeight : (massing.FloorHeight > 0 ? massing.FloorHeight : 0.0);
                _standardStoreyHeightInput.Text = stdStoreyHeight > 0 ? stdStoreyHeight.ToString("F2") : string.Empty;
                // Both storey inputs can be edited only while the override is on, although their
                // values are always loaded.
                _totalStoreysInput.Enabled = massing.UseStoreyHeightOverride;
                _standardStoreyHeightInput.Enabled = massing.UseStoreyHeightOverride;

                // Rows are rebuilt from scratch on every Refresh, so any text in a row that has
                // not been committed is lost.
                RebuildRows(massing);
            }
            finally { _isRefreshing = false; }
        }

        // --- Actions & Commits ---

        private void CommitStoreyOverrideEnabled()
        {
            if (_isRefreshing) return;
            var enabled = _storeyOverrideCheckbox.Checked == true;
            ApplyChanges(massing =>
            {
                // Returning false here does not skip the solve, because solveEvenIfNoNumericChange
                // is true. The same holds for every commit except CommitHeight.
                if (massing.UseStoreyHeightOverride == enabled) return false;
                massing.UseStoreyHeightOverride = enabled;
                // Enabling the override with both values positive sets the geometry height
                // override to count × height, for example 10 × 3.2 = 32. Disabling it clears only
                // UseInputGeometryHeightOverride and keeps the stored count, height and
                // InputGeometryHeightOverride.
                if (enabled && massing.OverrideStoreyCount > 0 && massing.StandardStoreyHeight > 0.0)
                {
                    massing.UseInputGeometryHeightOverride = true;
                    massing.InputGeometryHeightOverride = massing.OverrideStoreyCount * massing.StandardStoreyHeight;
                }
                if (!enabled) massing.UseInputGeometryHeightOverride = false;
                return true;
            }, solveEvenIfNoNumericChange: true);
        }

        private void CommitTotalStoreys()
        {
            if (_isRefreshing) return;
            // Text that is empty, not a whole number, zero or negative is rejected, and Refresh
            // puts back the stored count. As a result the count cannot be cleared from this box.
            if (!int.TryParse(_totalStoreysInput.Text, out int storeys) || storeys <= 0)
            {
                Refresh(); // Revert invalid input
                return;
            }

            ApplyChanges(massing =>
            {
                // The count is stored even while the override is off. The geometry height is
                // recomputed only when the override is on and the height is positive, for example
                // 12 × 3.0 = 36.
                if (massing.OverrideStoreyCount == storeys) return false;
                massing.OverrideStoreyCount = storeys;
                if (massing.UseStoreyHeightOverride && massing.StandardStoreyHeight > 0.0)
                {
                    massing.UseInputGeometryHeightOverride = true;
                    massing.InputGeometryHeightOverride = massing.OverrideStoreyCount * massing.StandardStoreyHeight;
                }
                return true;
            }, solveEvenIfNoNumericChange: true);
        }

        private void CommitStandardStoreyHeight()
        {
            // Text that still shows the stored height in "F2", e.g. 3.456 as "3.46", is no edit.
            if (_isRefreshing || _standardStoreyHeightInput.Text == _massingView?.Model?.StandardStoreyHeight.ToString("F2")) return;
            // double.TryParse uses the current culture, which matches the culture-formatted "F2"
            // text that Refresh writes.
            if (!double.TryParse(_standardStoreyHeightInput.Text, out double parsed) || parsed <= 0.0)
            {
                Refresh(); // Revert invalid input
                return;
            }

            ApplyChanges(massing =>
            {
                // Values within 1e-9 of the stored height count as unchanged.
                if (Math.Abs(massing.StandardStoreyHeight - parsed) < 0.000000001) return false;
                massing.StandardStoreyHeight = parsed;
                // The geometry height is recomputed only when the override is on and a positive
                // count exists.
                if (massing.UseStoreyHeightOverride && massing.OverrideStoreyCount > 0)
                {
                    massing.UseInputGeometryHeightOverride = true;
                    massing.InputGeometryHeightOverride = massing.OverrideStoreyCount * massing.StandardStoreyHeight;
                }
                return true;
            }, solveEvenIfNoNumericChange: true);
        }

        private void CommitMirrorXAxis()
        {
            if (_isRefreshing) return;
            // A null Checked state counts as unchecked.
            var enabled = _mirrorXAxisCheckbox.Checked == true;
            ApplyChanges(massing =>
            {
                if (massing.MirrorAcrossBaseXAxis == enabled) return false;
                massing.MirrorAcrossBaseXAxis = enabled;
                return true;
            }, solveEvenIfNoNumericChange: true);
        }

        private void CommitMirrorYAxis()
        {
            if (_isRefreshing) return;
            // A null Checked state counts as unchecked.
            var enabled = _mirrorYAxisCheckbox.Checked == true;
            ApplyChanges(massing =>
            {
                if (massing.MirrorAcrossBaseYAxis == enabled) return false;
                massing.MirrorAcrossBaseYAxis = enabled;
                return true;
            }, solveEvenIfNoNumericChange: true);
        }

        /// <summary>
        /// This method has no _isRefreshing guard, because it runs only from the add button's
        /// click.
        /// </summary>
        private void AddAssignment()
        {
            ApplyChanges(massing =>
            {
                // Creates the list on first use. The new entry gets the internal spec "0" and
                // takes FloorHeight as its height when that is positive, otherwise 1.0.
                massing.FloorAssignments = massing.FloorAssignments ?? new List<MassingFloorAssignment>();
                massing.FloorAssignments.Add(new MassingFloorAssignment
                {
                    IndexSetSpec = "0",
                    Height = massing.FloorHeight > 0 ? massing.FloorHeight : 1.0
                });
                return true;
            }, solveEvenIfNoNumericChange: true);
        }

        private void RemoveAssignment(MassingFloorAssignment assignment)
        {
            if (assignment == null) return;
            // List.Remove returns false when the item is no longer present. The solve is forced
            // anyway, so the view still reapplies and then refreshes.
            ApplyChanges(massing => massing.FloorAssignments != null && massing.FloorAssignments.Remove(assignment), solveEvenIfNoNumericChange: true);
        }

        private void CommitIndexSet(MassingFloorAssignment assignment, TextBox input)
        {
            if (_isRefreshing || assignment == null || input == null) return;
            var massing = _massingView?.Model;
            // Only TowerMassing accepts the M code. For it, the mechanical floor sits one index
            // above the top selectable floor, so the upper bound passed on is topFloorIndex + 1.
            var allowMechanicalCode = massing is TowerMassing;
            // This bound is used only when there is no model. In that case ApplyChanges refreshes
            // and stores nothing.
            var topFloorIndex = 10000;
            if (massing != null)
            {
                topFloorIndex = massing.GetMaxSelectableFloorIndexExcludingMechanical();
            }

            // The typed codes are first turned into numbers, and then UiIndexAdapter checks them
            // against the range from 0 to the upper bound and returns the canonical spec. For
            // example, on a tower with top index 20, "F3, M" becomes "3, last" with upper bound
            // 21. If the conversion fails, Refresh restores the stored text.
            if (!UiIndexAdapter.TryConvertUiSpecToInternal(
                    ToUiNumberSpecFromFloorCodes(input.Text ?? string.Empty, allowMechanicalCode ? topFloorIndex + 1 : topFloorIndex, allowMechanicalCode),
                    0,
                    allowMechanicalCode ? topFloorIndex + 1 : topFloorIndex,
                    out var canonical,
                    out _))
            {
                Refresh();
                return;
            }

            ApplyChanges(currentMassing =>
            {
                // Ordinal comparison against the canonical form, with a null spec treated as
                // empty, so a retyped but equal spec counts as unchanged.
                if (string.Equals(assignment.IndexSetSpec ?? string.Empty, canonical, StringComparison.Ordinal)) return false;
                assignment.IndexSetSpec = canonical;
                return true;
            }, solveEvenIfNoNumericChange: true);
        }

        /// <summary>
        /// Turns a stored spec into F#/M codes. It converts the spec with UiIndexAdapter, splits it
        /// on commas or semicolons, rewrites each single number, "last" or a two-part range, and
        /// joins the tokens with ", ". For example, the UI spec "2:5;21" with mechanicalIndex 21 on
        /// a tower becomes "F2:F5, M".
        /// </summary>
        private static string ToDisplayFloorCodeSpec(string canonicalSpec, int mechanicalIndex, bool allowMechanicalCode)
        {
            if (string.IsNullOrWhiteSpace(canonicalSpec)) return string.Empty;
            var uiSpec = UiIndexAdapter.ToUiIndexSpec(canonicalSpec);
            var tokens = uiSpec.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            if (tokens.Count == 0) return string.Empty;

            for (int i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                if (string.Equals(token, "last", StringComparison.OrdinalIgnoreCase))
                {
                    // Without the M code, "last" is shown as F followed by the passed
                    // mechanicalIndex. CreateRow passes -1 for that index when the massing is not
                    // a tower.
                    tokens[i] = allowMechanicalCode ? "M" : $"F{mechanicalIndex}";
                    continue;
                }
                if (int.TryParse(token, out int n))
                {
                    // A number becomes M only on a tower and only when it equals the mechanical
                    // index. Every other number is shown with an F prefix.
                    tokens[i] = allowMechanicalCode && n == mechanicalIndex ? "M" : $"F{n}";
                    continue;
                }
                // A token with more than one colon, or with no colon at all, that is neither a
                // number nor "last" is kept as typed.
                var parts = token.Split(':');
                if (parts.Length == 2)
                {
                    string startToken;
                    if (string.Equals(parts[0], "last", StringComparison.OrdinalIgnoreCase))
                        startToken = allowMechanicalCode ? "M" : $"F{mechanicalIndex}";
                    else if (int.TryParse(parts[0], out int startN))
                        startToken = allowMechanicalCode && startN == mechanicalIndex ? "M" : $"F{startN}";
                    else
                        startToken = parts[0];

                    string endToken;
                    if (string.Equals(parts[1], "last", StringComparison.OrdinalIgnoreCase))
                        endToken = allowMechanicalCode ? "M" : $"F{mechanicalIndex}";
                    else if (int.TryParse(parts[1], out int endN))
                        endToken = allowMechanicalCode && endN == mechanicalIndex ? "M" : $"F{endN}";
                    else
                        endToken = parts[1];

                    tokens[i] = startToken + ":" + endToken;
                }
            }
            return string.Join(", ", tokens);
        }

        /// <summary>
        /// Reverses the display codes without checking them, case-insensitively. For example, on a
        /// tower "f2:f4, m" becomes "2:4, last". Range checks are left to UiIndexAdapter.
        /// </summary>
        private static string ToUiNumberSpecFromFloorCodes(string displaySpec, int topFloorIndex, bool allowMechanicalCode)
        {
            if (string.IsNullOrWhiteSpace(displaySpec)) return string.Empty;
            // The word boundaries mean M is replaced only when it stands alone. On a non-tower
            // massing it becomes the top floor number rather than "last".
            var converted = Regex.Replace(displaySpec, @"(?i)\bM\b", allowMechanicalCode ? "last" : topFloorIndex.ToString());
            // Only F followed by a positive number is stripped to its number. "F0" and any text
            // that does not match pass through unchanged for the adapter to accept or reject.
            return Regex.Replace(converted, @"(?i)\bF(\d+)\b", m => int.TryParse(m.Groups[1].Value, out int n) && n > 0 ? n.ToString() : m.Value);
        }

        private void CommitHeight(MassingFloorAssignment assignment, TextBox input)
        {
            // Text that still equals the stored height in "F2" is treated as no edit, so a 3.456
            // height shown as "3.46" is not rounded to 3.46 when focus leaves the box.
            if (_isRefreshing || assignment == null || input == null || input.Text == assignment.Height.ToString("F2")) return;
            if (!double.TryParse(input.Text, out double parsed) || parsed <= 0.0)
            {
                Refresh();
                return;
            }

            // This is the only commit that does not force a solve. If the stored height is 3.46
            // and the user types "3.460", the parsed value matches within 1e-9, so nothing is
            // solved and Refresh reformats the box to "3.46".
            ApplyChanges(massing =>
            {
                if (Math.Abs(assignment.Height - parsed) < 0.000000001) return false;
                assignment.Height = parsed;
                return true;
            });
        }

        /// <summary>
        /// Queues a model mutation as a document action instead of applying it inline. Queued
        /// edits are all kept (Allow), not collapsed into one another, and each apply delegate
        /// reads its own captured values. When nothing changed and no solve is forced, the UI is
        /// refreshed so the text fields show the model values again.
        /// </summary>
        private void ApplyChanges(Func<Massing, bool> apply, bool solveEvenIfNoNumericChange = false)
        {
            // The model is read now and captured by the queued body, so apply later runs against
            // this instance even if the view's model has been replaced by then.
            var massing = _massingView?.Model;
            if (massing == null || apply == null)
            {
                Refresh();
                return;
            }

            var changed = false;
            // The queued task is not awaited, so ApplyChanges returns before apply runs. The
            // changed flag is set only inside uiBody.
            ForgetHelper.Forget(
                MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
                    taskName: "FloorAssignmentsView.ApplyChanges",
                    key: MassingActionRunHelpers.BuildMassingViewActionKey(
                        "FloorAssignmentsApply",
                        _massingView?.BuildingMassingView?.Model?.Name,
                        _massingView?.Model?.Name),
                    duplicatePolicy: DocumentActionDuplicatePolicy.Allow,
                    uiBody: () =>
                    {
                        changed = apply(massing);
                        if (changed || solveEvenIfNoNumericChange)
                        {
                            // Any real change, or a forced solve, goes to the view's
                            // floor-assignment update. Otherwise the controls are refreshed to
                            // undo the unaccepted text.
                            _massingView.ApplyFloorAssignmentsChanges(true);
                        }
                        else
                        {
                            Refresh();
                        }
                        return System.Threading.Tasks.Task.CompletedTask;
                    },
                    context: null),
                "FloorAssignmentsView.ApplyChanges");
        }
        
        /// <summary>
        /// Rows are created in list order, one for each non-null assignment, and null entries are
        /// skipped without a row.
        /// </summary>
        private void RebuildRows(Massing massing)
        {
            ClearRows();
            if (massing.FloorAssignments == null) return;

            for (int i = 0; i < massing.FloorAssignments.Count; i++)
            {
                var assignment = massing.FloorAssignments[i];
                if (assignment == null) continue;
                var row = CreateRow(massing, assignment);
                _rows.Add(row);
                _rowsLayout.Items.Add(row.Row);
            }
        }

        /// <summary>
        /// Each row's handlers capture the assignment object itself, not its list index, so a
        /// commit edits that instance even after the list changes.
        /// </summary>
        private AssignmentRow CreateRow(Massing massing, MassingFloorAssignment assignment)
        {
            var rowTopFloorIndex = massing?.GetMaxSelectableFloorIndexExcludingMechanical() ?? 0;
            var isTowerMassing = massing is TowerMassing;
            // The mechanical index is the top selectable floor plus one on a tower, and -1
            // otherwise, which ToDisplayFloorCodeSpec uses to decide when to show M.
            var mechanicalIndex = isTowerMassing ? rowTopFloorIndex + 1 : -1;
            var row = new AssignmentRow
            {
                Model = assignment,
                IndexSetInput = new TextBox { Width = 90, Text = ToDisplayFloorCodeSpec(assignment.IndexSetSpec ?? "0", mechanicalIndex, isTowerMassing) },
                HeightInput = new TextBox { Width = 60, Text = assignment.Height.ToString("F2") },
                RemoveButton = new Button { Text = "x", Width = 32 }
            };
            ButtonStyleHelpers.ApplyDangerStyle(row.RemoveButton);

            // The delegates are stored on the row so that ClearRows can detach exactly these
            // instances.
            row.IndexSetLostFocus = (s, e) => CommitIndexSet(assignment, row.IndexSetInput);
            row.IndexSetKeyDown = (s, e) => { if (e.Key == Keys.Enter) CommitIndexSet(assignment, row.IndexSetInput); };
            row.HeightLostFocus = (s, e) => CommitHeight(assignment, row.HeightInput);
            row.HeightKeyDown = (s, e) => { if (e.Key == Keys.Enter) CommitHeight(assignment, row.HeightInput); };
            row.RemoveClick = (s, e) => RemoveAssignment(assignment);

            row.IndexSetInput.LostFocus += row.IndexSetLostFocus;
            row.IndexSetInput.KeyDown += row.IndexSetKeyDown;
            row.HeightInput.LostFocus += row.HeightLostFocus;
            row.HeightInput.KeyDown += row.HeightKeyDown;
            row.RemoveButton.Click += row.RemoveClick;

            row.Row = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new Label { Text = "Floors (F#/M)", VerticalAlignment = VerticalAlignment.Center },
                    row.IndexSetInput,
                    new Label { Text = "Height", VerticalAlignment = VerticalAlignment.Center },
                    row.HeightInput,
                    new Label { Text = DocumentUnitUtils.GetActiveDocumentUnitLabel(), VerticalAlignment = VerticalAlignment.Center },
                    row.RemoveButton
                }
            };
            return row;
        }

        /// <summary>
        /// Detaches every handler a row attached, then drops all rows from both the list and the
        /// layout. Null rows and null parts are skipped.
        /// </summary>
        private void ClearRows()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                if (row == null) continue;

                if (row.IndexSetInput != null && row.IndexSetLostFocus != null) row.IndexSetInput.LostFocus -= row.IndexSetLostFocus;
                if (row.IndexSetInput != null && row.IndexSetKeyDown != null) row.IndexSetInput.KeyDown -= row.IndexSetKeyDown;
                if (row.HeightInput != null && row.HeightLostFocus != null) row.HeightInput.LostFocus -= row.HeightLostFocus;
                if (row.HeightInput != null && row.HeightKeyDown != null) row.HeightInput.KeyDown -= row.HeightKeyDown;
                if (row.RemoveButton != null && row.RemoveClick != null) row.RemoveButton.Click -= row.RemoveClick;
            }
            _rows.Clear();
            _rowsLayout.Items.Clear();
        }

        /// <summary>
        /// Holds one assignment row: the model entry it edits, its controls, and the handler
        /// delegates that ClearRows must detach.
        /// </summary>
        private sealed class AssignmentRow
        {
            public MassingFloorAssignment Model;
            public StackLayout Row;
            public TextBox IndexSetInput;
            public TextBox HeightInput;
            public Button RemoveButton;

            public EventHandler<EventArgs> IndexSetLostFocus;
            public EventHandler<KeyEventArgs> IndexSetKeyDown;
            public EventHandler<EventArgs> HeightLostFocus;
            public EventHandler<KeyEventArgs> HeightKeyDown;
            public EventHandler<EventArgs> RemoveClick;
        }
    }
}
