/*
 * Drives the panel section for one building massing: it hosts podium and tower child views,
 * add-podium and add-tower buttons, and header buttons that bake, export to the facade designer
 * and regenerate an exported facade. Most user actions go through the document action queue, keyed
 * by action and building name with a duplicate policy. Export collapses each massing's floor breps
 * per floor off the UI thread, then adds them to the document and creates facade zones on the UI
 * thread, stamped with managed export links back to this building. Updates find zones by those
 * links, snapshot their state, rebuild them and restore it.
 */
namespace GarriZo.Rh.MassingUI
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using GarriZo.Core;
	using GarriZo.DetailedMassing;
	using GarriZo.Execution;
	using GarriZo.Facade;
	using GarriZo.Facade.Operation_Interfaces;
	using GarriZo.Facade.StateManagement;
	using GarriZo.Rh;
	using GarriZo.Rh.FacadeUI;
	using GarriZo.Rh.Forms;
	using GarriZo.Visualization;
	using GarriZo.UI;
	using Rhino;
	using Rhino.DocObjects;
	using Rhino.Geometry;
	using Rhino.Runtime;
	using Eto.Drawing;
	using Eto.Forms;
	using Newtonsoft.Json;

	/// <summary>
	/// Section view for a BuildingMassing. It creates a MassingView for the podium and for each
	/// tower in its constructor and owns them until TearDown, which tears them down and drops the
	/// references.
	/// </summary>
	public class BuildingMassingView : EntitySectionViewBase<BuildingMassing>
	{
		/// <summary>
		/// Subtracted from the width handed down by UpdateSavedDesignLayoutWidth, so this section
		/// and its children are laid out narrower than the outer panel, e.g. 300 becomes 288.
		/// </summary>
		private const int OuterSectionRightInset = 12;
		/// <summary>
		/// Header buttons are created once in the constructor and passed to CreateSection.
		/// DetachButtonHandlers sets these fields to null during TearDown, so they are null
		/// afterwards.
		/// </summary>
		private Button _bakeButton;
		private Button _designFacadeButton;
		private Button _updateFacadeButton;
		/// <summary>
		/// Each header handler is stored in a field rather than subscribed as an inline lambda, so
		/// that TearDown can unsubscribe the exact same delegate instances; an inline lambda could
		/// not be removed later.
		/// </summary>
		private EventHandler<EventArgs> _onBakeClick;
		private EventHandler<EventArgs> _onDesignFacadeClick;
		private EventHandler<EventArgs> _onUpdateFacadeClick;
		private EventHandler<MouseEventArgs> _onBakeEnter;
		private EventHandler<MouseEventArgs> _onBakeLeave;
		private EventHandler<MouseEventArgs> _onDesignFacadeEnter;
		private EventHandler<MouseEventArgs> _onDesignFacadeLeave;
		private EventHandler<MouseEventArgs> _onUpdateFacadeEnter;
		private EventHandler<MouseEventArgs> _onUpdateFacadeLeave;
		/// <summary>
		/// Non-null once HookQueueFeedback has run; HookQueueFeedback returns early while it is
		/// set, and UnhookQueueFeedback clears it.
		/// </summary>
		private EventHandler _queueFeedbackChangedHandler;
		/// <summary>
		/// Glyphs for the section's remove button; RefreshRemoveButtonQueueFeedback swaps to the
		/// busy glyph and disables the button while a delete for this building is queued or
		/// running.
		/// </summary>
		private const string RemoveBuildingIdleText = "⊘";
		private const string RemoveBuildingBusyText = "…";

		/// <summary>
		/// Content builder handed to CreateSection and re-run whenever the section is marked dirty
		/// and rebuilt, e.g. after a podium or tower is added. Section order is podium (or its add
		/// button), then existing towers, then the add-tower button.
		/// </summary>
		private void BuildContents(StackLayout content)
		{
			if (IsViewTornDown) return;
			// Unsubscribes and forgets the add buttons from the previous build; without this each
			// rebuild would leave old buttons with live click handlers in _builtButtons.
			ClearBuiltButtons();

			// Show the podium section if one exists, otherwise offer a button to add it
			if (Model.PodiumMassing is not null)
			{
				// Relies on PodiumMassingView being set together with Model.PodiumMassing, which
				// both the constructor and SetPodium do.
				content.Items.Add(new StackLayoutItem(
				                      PodiumMassingView.Section.View,
				                      HorizontalAlignment.Stretch,
				                      false));
			}
			else
			{
				// The add-podium button appears only while the model has no podium, so the UI
				// offers at most one podium per building.
				AddMassingSectionButton(
                    content,
                    "Podium",
                    "Adds a new podium massing section from a selected Brep object.",
                    "BuildingMassingView.SetPodium",
                    SetPodium);
			}

			// Always add existing tower views
			if (TowerMassingViews is not null)
			{
				// Iterates the view list rather than Model.TowerMassing; null view entries are
				// skipped and produce no section.
				for (int i = 0; i < TowerMassingViews.Count; i++)
				{
					var tower = TowerMassingViews[i];
					if (tower is null) continue;
					content.Items.Add(new StackLayoutItem(tower.Section.View, HorizontalAlignment.Stretch, false));
				}
			}

			// Always add the "Add New Tower" button at the end
            AddMassingSectionButton(
                content,
                "Tower",
                "Adds a new tower massing section from a selected Brep object.",
                "BuildingMassingView.AddTower",
                AddTower);
		}

		/// <summary>
		/// Creates a styled add button whose click enqueues the given action as a massing UI
		/// mutation. The key is built from actionName, so the podium and tower buttons have
		/// separate keys, and RejectIfQueuedOrRunning turns a second click into a rejection while
		/// the first selection prompt is still pending.
		/// </summary>
		private void AddMassingSectionButton(
			StackLayout content,
			string label,
			string description,
			string actionName,
			Func<MassingView> action)
		{
			// Label comes from ButtonStyleHelpers.GetAddLabel and the description feeds the
			// tooltip attached two lines below.
			Button button = new Button { Text = ButtonStyleHelpers.GetAddLabel(label) }.Describe(description);
			ButtonStyleHelpers.ApplyEntityAddButtonStyle(button);
			ButtonStyleHelpers.ApplyAddStyle(button);
			TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, button, true);

			// IsViewTornDown is checked when the click fires, not when the button is built,
			// because the button can still be clicked after this view has been torn down.
			EventHandler<EventArgs> handler = (s, e) =>
			{
				if (IsViewTornDown) return;
				// The returned task is handed to ForgetHelper.Forget with the action name, so the
				// click handler returns immediately instead of awaiting the queue.
				ForgetHelper.Forget(
					MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
						actionName,
						BuildBuildingActionKey(actionName),
						DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
						() =>
						{
							// The action runs synchronously inside the queued delegate and its
							// MassingView result is discarded; a completed task is returned to
							// satisfy the queue's async signature.
							action();
							return Task.CompletedTask;
						}),
					actionName);
			};

			// Subscription and its record go together so ClearBuiltButtons can later remove this
			// exact handler from this exact button.
			button.Click += handler;
			_builtButtons.Add(new ButtonHook { Button = button, ClickHandler = handler });
			// Wrapped in a panel with 4 units of vertical padding and a left-aligned row so the
			// button does not stretch across the section.
			content.Items.Add(new StackLayoutItem(new Panel { Padding = new Padding(0, 4, 0, 4), Content = ButtonStyleHelpers.CreateLeftAlignedButtonRow(button) }, HorizontalAlignment.Stretch, false));
		}

		/// <summary>
		/// Null when the building has no podium; callers use null-conditional access.
		/// </summary>
		public MassingView PodiumMassingView { get; set; }
		/// <summary>
		/// Set to null by TearDown, which is why readers here check it for null before use.
		/// </summary>
		public List<MassingView> TowerMassingViews { get; set; } = new List<MassingView>();
		/// <summary>
		/// Shared tooltip manager for the header and add buttons; disposed and set to null in
		/// TearDown.
		/// </summary>
		private UITooltip _tipMgr = new UITooltip(0.1);
		/// <summary>
		/// Every add button created by AddMassingSectionButton, paired with its click handler, so
		/// rebuilds and TearDown can detach them.
		/// </summary>
		private readonly List<ButtonHook> _builtButtons = new List<ButtonHook>();

		/// <summary>
		/// The base class receives a getter for the massing conduit rather than the conduit itself,
		/// so it is looked up when used. Child views are created before CreateSection so
		/// BuildContents finds them when the section builds its content.
		/// </summary>
		public BuildingMassingView(BuildingMassing model, bool initiallyExpanded = false)
			: base(model, "MassingViewBase", () => GarriZoPlugin.Instance.MassingDesigner?.Conduit)
		{
			// Update Buttons
			_bakeButton = new Button { Text = "↓" }.Describe("Bake this building's podium and towers to the GarriZo::Massing layers.");
			// 38 by 25 with an 11-point glyph, the same size used for all three header buttons.
			ButtonStyleHelpers.ApplyIconButtonStyle(_bakeButton, 38, 25, 11f);
			ButtonStyleHelpers.ApplyExportStyle(_bakeButton);
			TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, _bakeButton, true);
			// Bake hover highlights the building's sub-massing breps in purple and leaving clears
			// the highlight; the two facade buttons use the blue highlight instead.
			_onBakeClick = OnBakeClick;
			_onBakeEnter = (s, e) => { HighlightBakeTarget(); };
			_onBakeLeave = (s, e) => { UnHighlightExpand(); };
			_bakeButton.Click += _onBakeClick;
			_bakeButton.MouseEnter += _onBakeEnter;
			_bakeButton.MouseLeave += _onBakeLeave;

			// Export button: starts ExportToFacade through the compute queue when clicked.
			_designFacadeButton = new Button { Text = "⇢" }.Describe("Creates a new building facade with a zone for each podium and tower.");
			ButtonStyleHelpers.ApplyIconButtonStyle(_designFacadeButton, 38, 25, 11f);
			ButtonStyleHelpers.ApplyPrimaryStyle(_designFacadeButton);
			TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, _designFacadeButton, true);
			_onDesignFacadeClick = OnDesignFacadeClick;
			_onDesignFacadeEnter = (s, e) => { HighlightDesignFacadeTarget(); };
			_onDesignFacadeLeave = (s, e) => { UnHighlightExpand(); };
			_designFacadeButton.Click += _onDesignFacadeClick;
			_designFacadeButton.MouseEnter += _onDesignFacadeEnter;
			_designFacadeButton.MouseLeave += _onDesignFacadeLeave;

			// Regenerate button: its visibility is driven by
			// RefreshManagedFacadeUpdateButtonsRecursive, shown only while a facade building
			// linked to this building exists.
			_updateFacadeButton = new Button { Text = "↻" }
				.Describe("Regenerate linked facade entities created from this building's massing export.");
			ButtonStyleHelpers.ApplyIconButtonStyle(_updateFacadeButton, 38, 25, 11f);
			ButtonStyleHelpers.ApplyNeutralStyle(_updateFacadeButton);
			TooltipAttachHelpers.AttachDescribedTrees(_tipMgr, _updateFacadeButton, true);
			_onUpdateFacadeClick = OnUpdateFacadeClick;
			// Hovering update highlights the same blue target as the export button since both act
			// on all sub-massings.
			_onUpdateFacadeEnter = (s, e) => { HighlightDesignFacadeTarget(); };
			_onUpdateFacadeLeave = (s, e) => { UnHighlightExpand(); };
			_updateFacadeButton.Click += _onUpdateFacadeClick;
			_updateFacadeButton.MouseEnter += _onUpdateFacadeEnter;
			_updateFacadeButton.MouseLeave += _onUpdateFacadeLeave;

			// Child views receive this view as their parent so they can reach building-level
			// operations.
			if (Model.PodiumMassing is not null)
			{
				PodiumMassingView = new MassingView(Model.PodiumMassing, this);
			}

			foreach (var tower in Model.TowerMassing)
			{
				TowerMassingViews.Add(new MassingView(tower, this));
			}

			// Section
			Section = CreateSection(
				BuildContents,
				RemoveAction,
				ToggleExpanded,
				ToggleVisibility,
				SetTitle,
				SectionType.MassingBuilding,
				null,
				null,
				null,
				new[] { _bakeButton, _designFacadeButton, _updateFacadeButton },
				initiallyExpanded);
			// Runs after Section is assigned because the initial feedback refresh reads
			// Section.RemoveButton.
			HookQueueFeedback();
			// Sets the update button's initial visibility from existing managed links, e.g. a
			// facade exported in an earlier session.
			RefreshManagedFacadeUpdateButtonsRecursive();
		}

		/// <summary>
		/// Highlights every sub-massing brep of the model through the massing conduit;
		/// FormUiHelpers.RunMassingConduitAction receives the action name alongside the conduit
		/// delegate.
		/// </summary>
		private void HighlightDesignFacadeTarget()
		{
			FormUiHelpers.RunMassingConduitAction(
				"BuildingMassingView.HighlightDesignFacadeTarget",
				conduit => conduit.SetHighlightBreps(Model.GetAllSubMassingBreps(), System.Drawing.Color.FromArgb(70, 140, 230)));
		}

		/// <summary>
		/// Same as the facade highlight but in purple, marking what the bake button will write to
		/// layers.
		/// </summary>
		private void HighlightBakeTarget()
		{
			FormUiHelpers.RunMassingConduitAction(
				"BuildingMassingView.HighlightBakeTarget",
				conduit => conduit.SetHighlightBreps(Model.GetAllSubMassingBreps(), System.Drawing.Color.FromArgb(133, 73, 193)));
		}

		/// <summary>
		/// Bakes the whole building through MassingActions; RejectIfQueuedOrRunning with the "Bake"
		/// key ignores further clicks until the queued bake has finished.
		/// </summary>
		private void OnBakeClick(object sender, EventArgs e)
		{
			ForgetHelper.Forget(
				MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
					"MassingActions.BakeBuildingToRhino",
					BuildBuildingActionKey("Bake"),
					DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
					() =>
					{
						GarriZoPlugin.Instance.MassingActions.BakeBuildingToRhino(Model, true);
						return Task.CompletedTask;
					}),
				"MassingActions.BakeBuildingToRhino");
		}

		/// <summary>
		/// Not queued: toggles the section directly, then asks the podium and each tower's
		/// composite operation view to refresh their stack-scoped dimension preview, since what is
		/// visible has just changed.
		/// </summary>
		public void ToggleExpanded()
		{
			ToggleSectionExpanded();
			PodiumMassingView?.CompositeOperationView?.RefreshDimensionPreviewForStackScope();
			foreach (var tower in EnumerateTowerViews())
			{
				tower.CompositeOperationView?.RefreshDimensionPreviewForStackScope();
			}
		}

		/// <summary>
		/// Uses DocumentActionDuplicatePolicy.Allow because each click is a relative toggle:
		/// coalescing two clicks into one would leave the wrong final state, so every click is
		/// queued and runs.
		/// </summary>
		public void ToggleVisibility() 
		{
			ForgetHelper.Forget(
				MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
					"BuildingMassingView.ToggleVisibility",
					BuildBuildingActionKey("ToggleVisible"),
					DocumentActionDuplicatePolicy.Allow,
					() => 
					{
						ToggleVisibilityAndRebuild(() => GarriZoPlugin.Instance.MassingDesigner.UpdatePreview(true));
						return Task.CompletedTask;
					}),
				"BuildingMassingView.ToggleVisibility");
		}

		/// <summary>
		/// Unlike ToggleVisibility the target state is absolute, so CoalesceLatest is used under
		/// the "SetVisible" key.
		/// </summary>
		public void SetVisibility(bool visible)
		{
			ForgetHelper.Forget(
				MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
					"BuildingMassingView.SetVisibility",
					BuildBuildingActionKey("SetVisible"),
					DocumentActionDuplicatePolicy.CoalesceLatest,
					() =>
					{
						SetVisibilityAndRebuild(visible, () => GarriZoPlugin.Instance.MassingDesigner.UpdatePreview(true), true);
						return Task.CompletedTask;
					}),
				"BuildingMassingView.SetVisibility");
		}

		/// <summary>
		/// CoalesceLatest under "SetTitle" covers rapid renames; the queued work applies the
		/// section title and then saves plugin state to the document.
		/// </summary>
		public void SetTitle(string title) 
		{
			ForgetHelper.Forget(
				MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
					"BuildingMassingView.SetTitle",
					BuildBuildingActionKey("SetTitle"),
					DocumentActionDuplicatePolicy.CoalesceLatest,
					() =>
					{
						ApplySectionTitle(title);
						GarriZoPlugin.Instance.SaveStateToDocument();
						return Task.CompletedTask;
					}),
				"BuildingMassingView.SetTitle");
		}

		internal void ApplyFloorSystemChanges()
		{
			if (IsViewTornDown) return;
		}

		internal void RefreshFloorSystemDisplay()
		{
			if (IsViewTornDown) return;
		}

		/// <summary>
		/// Section remove callback. Unlike the other actions it awaits the queue. Its key equals
		/// GetRemoveActionKey, which is what lets RefreshRemoveButtonQueueFeedback show the busy
		/// glyph while the delete is pending.
		/// </summary>
		public async Task RemoveAction()
		{
			await MassingActionRunHelpers.EnqueueMassingUiMutationAsync(
					"BuildingMassingView.RemoveAction",
					GetRemoveActionKey(),
					DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
					() =>
					{
						// Remove from list
						int rebuildBuildingId = Model?.Id ?? -1;
						// The building id was read before this step because TearDown also tears
						// down the model. Order: drop from the designer's list, tear down, drop
						// from the panel, update the preview for that id, then save state.
						GarriZoPlugin.Instance.MassingDesigner.BuildingViews.Remove(this);
						TearDown();
						GarriZoPlugin.Instance.MassingPanel.RemoveBuildingViewFromList(this);
						// With no model the id is -1 and the preview delta is skipped.
						if (rebuildBuildingId >= 0)
							GarriZoPlugin.Instance.MassingDesigner.ApplyPreviewDelta(null, new[] { rebuildBuildingId }, false);
						GarriZoPlugin.Instance.SaveStateToDocument();
						return Task.CompletedTask;
					},
					BuildRemoveActionContext())
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Context attached to the queued remove action, holding only the building name, or an
		/// empty string when there is no model.
		/// </summary>
		private IReadOnlyDictionary<string, object> BuildRemoveActionContext()
		{
			return new Dictionary<string, object>
			{
				["BuildingName"] = Model?.Name ?? string.Empty,
			};
		}

		/// <summary>
		/// Keys combine the action, the building name and the kind "Building"; they depend on the
		/// name, not on Model.Id.
		/// </summary>
		private string BuildBuildingActionKey(string action)
		{
			return MassingActionRunHelpers.BuildMassingViewActionKey(action, Model?.Name, "Building");
		}

		/// <summary>
		/// Export pipeline for one building, expected on a background thread. It creates a facade
		/// building, links it to this building, then either batches every zone into one UI call
		/// (deferred) or adds podium and towers step by step. Only the non-deferred path then
		/// rebuilds the facade list, runs facade operations, hides the massing layers and switches
		/// to the facade preview; the timings gathered throughout go into one profile line.
		/// </summary>
		private async Task ExportToFacadeCoreAsync(bool deferPostProcess)
		{
			// Geometry work below runs here; every touch of the document or of Eto controls goes
			// through InvokeUiWithRetriesAsync.
			ThreadSeparationGuard.ExpectBackground("BuildingMassingView.ExportToFacade");
			var doc = GarriZoPlugin.Instance?.CurrentDocument;
			// Without a current document nothing is created and no profile is logged.
			if (doc is null) return;

			// -1 and "<null>" stand in for a missing model in the log lines only.
			int exportBuildingId = Model?.Id ?? -1;
			string exportBuildingName = Model?.Name ?? "<null>";
			AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] building_start id={exportBuildingId} name={exportBuildingName}");
			var swTotal = Stopwatch.StartNew();
			long addBuildingMs = 0;
			long addPodiumDocObjectsMs = 0;
			long addPodiumZoneMs = 0;
			long addTowerDocObjectsMs = 0;
			long addTowerZoneMs = 0;
			long hasOpsScanMs = 0;
			long performOpsMs = 0;
			long performOpsActionMs = 0;
			// Timers starting at -1 mean "not measured"; they stay -1 on the deferred path or when
			// the delegate or continuation has not run.
			long performOpsTaskCompleteMs = -1;
			long performOpsAwaitGapMs = -1;
			long performOpsRunAsyncSetupMs = 0;
			long performOpsQueueMs = -1;
			long performOpsDelegateMs = -1;
			long performOpsFacadeBodyMs = -1;
			long rebuildListMs = 0;
			long saveStateMs = 0;
			long hideLayersMs = 0;
			long redrawMs = 0;
			long togglePreviewMs = 0;
			int layerVisibilityChanges = 0;
			int addedDocBreps = 0;
			int podiumBrepsCount = 0;
			int towerBrepsCount = 0;
			int towerZoneCount = 0;
			int addBrepRetryCount = 0;
			int podiumMergedAwayCount = 0;
			int towerMergedAwayCount = 0;
			int runningTasksBeforePerformOps = 0;
			int runningTasksAfterPerformOps = 0;
			int runningTasksAtDelegateStart = -1;
			int runningTasksAtDelegateEnd = -1;
			bool didTogglePreview = false;

			var swAddBuilding = Stopwatch.StartNew();
			AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] add_building_begin id={exportBuildingId}");
			// More attempts on the deferred path. With delays of 25 times the attempt number, 5
			// attempts wait 25+50+75+100 = 250 ms in total, while 12 attempts wait 25 times
			// (1+…+11) = 1650 ms.
			int addBuildingRetryLimit = deferPostProcess ? 12 : 5;
			var facadeBuilding = await InvokeUiWithRetriesAsync(
					() => GarriZoPlugin.Instance.FacadeActions.AddNewBuilding(false),
					"add_building",
					addBuildingRetryLimit)
				.ConfigureAwait(false);
			swAddBuilding.Stop();
			addBuildingMs = swAddBuilding.ElapsedMilliseconds;
			AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] add_building_done id={exportBuildingId} elapsedMs={addBuildingMs} facadeNull={facadeBuilding is null}");
			// The new facade building's link gets this building's id, or -1 when Model is null.
			SetBuildingManagedExportLink(facadeBuilding?.Model, true, Model?.Id ?? -1);
			bool usedDeferredPath = deferPostProcess;

			if (deferPostProcess)
			{
				// The deferred path collapses every massing first, here on the background thread,
				// and keeps the results so that the later UI call only adds objects and zones.
				var zoneSpecs = new List<(Massing source, string zoneName, List<Brep> breps, int layerIndex)>();

				// The podium is added first, so its zone precedes the tower zones in the facade
				// building.
				if (PodiumMassingView?.Model is not null)
				{
					var podiumBreps = PodiumMassingView.Model.GetEffectiveFloorBrepsForOutput();
					podiumBrepsCount = podiumBreps?.Count ?? 0;
					// Returns fresh breps and reports how many inputs were merged away; the podium
					// count logged above is the pre-collapse count.
					var podiumCollapsed = CollapseFloorBrepsForFacadeExport(
						PodiumMassingView.Model,
						podiumBreps,
						doc,
						out var podiumMergedAway);
					podiumMergedAwayCount += podiumMergedAway;
					zoneSpecs.Add(
						(
							PodiumMassingView.Model,
							PodiumMassingView.Model.Name,
							podiumCollapsed,
							GarriZoPlugin.Instance.LayerUtils.MassingPodiumLayer.Index));
				}

				if (TowerMassingViews is not null)
				{
					for (int i = 0; i < TowerMassingViews.Count; i++)
					{
						var tower = TowerMassingViews[i];
						// Towers without a view or model are skipped and add no zone.
						if (tower?.Model is null) continue;

						var towerBreps = tower.Model.GetEffectiveFloorBrepsForOutput();
						int towerCount = towerBreps?.Count ?? 0;
						var towerCollapsed = CollapseFloorBrepsForFacadeExport(
							tower.Model,
							towerBreps,
							doc,
							out var towerMergedAway);
						// Counts raw floor breps before collapse, matching how the podium count is
						// taken.
						towerBrepsCount += towerCount;
						towerMergedAwayCount += towerMergedAway;
						zoneSpecs.Add(
							(
								tower.Model,
								tower.Model.Name,
								towerCollapsed,
								GarriZoPlugin.Instance.LayerUtils.MassingTowerLayer.Index));
					}
				}

				AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] fast_ui_batch_begin id={exportBuildingId} zones={zoneSpecs.Count}");
				// All zones in one UI invocation; if a retriable dispatcher error occurs, the
				// whole lambda is invoked again.
				await InvokeUiWithRetriesAsync(() =>
				{
					for (int i = 0; i < zoneSpecs.Count; i++)
					{
						var spec = zoneSpecs[i];
						// GUIDs stay index-aligned with spec.breps: a failed add still appends
						// Guid.Empty, and only successful adds are counted.
						var guids = new List<Guid>(spec.breps?.Count ?? 0);
						// Each zone's objects go on the layer recorded in its spec: the podium
						// layer or the tower layer.
						var podiumAttrs = new ObjectAttributes
						{
							LayerIndex = spec.layerIndex,
						};

						if (spec.breps is not null)
						{
							for (int j = 0; j < spec.breps.Count; j++)
							{
								var guid = AddBrepForFacadeExport(doc, spec.breps[j], podiumAttrs, ref addBrepRetryCount);
								guids.Add(guid);
								if (guid != Guid.Empty) addedDocBreps++;
							}
						}

						// The zone is created from the collapsed breps together with their
						// document GUIDs, then named after the massing and linked back to it.
						var view = facadeBuilding.AddFacadeZone(spec.breps, guids, false);
						ApplyExportedZoneName(view, spec.zoneName);
						SetZoneManagedExportLink(view?.Model, spec.source);
						// Any source that is not a PodiumMassing is counted as a tower zone.
						if (spec.source is not PodiumMassing) towerZoneCount++;
					}
					// The UI helper is generic over a result, so a dummy 0 is returned.
					return 0;
				}, "fast_ui_batch", 5).ConfigureAwait(false);
				AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] fast_ui_batch_done id={exportBuildingId}");
			}
			else
			{
				// The non-deferred helper is async and cannot take ref or out counters, so it
				// fills this shared object, which is copied back into the locals used by the
				// profile.
				var nonDeferredStats = new NonDeferredExportStats();
				await ExportFacadeZonesNonDeferredAsync(doc, facadeBuilding, exportBuildingId, nonDeferredStats).ConfigureAwait(false);
				addPodiumDocObjectsMs = nonDeferredStats.AddPodiumDocObjectsMs;
				addPodiumZoneMs = nonDeferredStats.AddPodiumZoneMs;
				addTowerDocObjectsMs = nonDeferredStats.AddTowerDocObjectsMs;
				addTowerZoneMs = nonDeferredStats.AddTowerZoneMs;
				addedDocBreps = nonDeferredStats.AddedDocBreps;
				podiumBrepsCount = nonDeferredStats.PodiumBrepsCount;
				towerBrepsCount = nonDeferredStats.TowerBrepsCount;
				towerZoneCount = nonDeferredStats.TowerZoneCount;
				addBrepRetryCount = nonDeferredStats.AddBrepRetryCount;
				podiumMergedAwayCount = nonDeferredStats.PodiumMergedAwayCount;
				towerMergedAwayCount = nonDeferredStats.TowerMergedAwayCount;
			}
			// Marks and rebuilds the new facade building's section and refreshes the building
			// list; the deferred path leaves this out.
			if (usedDeferredPath == false)
			{
                var swRebuildList = Stopwatch.StartNew();
				AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] rebuild_list_begin id={exportBuildingId}");
				await InvokeUiWithRetriesAsync(() =>
				{
					facadeBuilding?.Section?.MarkContentDirty();
					facadeBuilding?.Section?.Rebuild();
					GarriZoPlugin.Instance?.FacadeForm?.RebuildBuildingListOnly();
					return 0;
				}, "rebuild_list", 5).ConfigureAwait(false);
				swRebuildList.Stop();
				rebuildListMs = swRebuildList.ElapsedMilliseconds;
				AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] rebuild_list_done id={exportBuildingId} elapsedMs={rebuildListMs}");
			}

			// Stops at the first composite operation holding at least one operation: the inner
			// break exits the composite loop and the outer condition ends the zone loop. The flag
			// appears only in the profile line.
			var swHasOps = Stopwatch.StartNew();
			bool hasOperations = false;
			if (facadeBuilding?.FacadeZoneViews is not null)
			{
				for (int i = 0; i < facadeBuilding.FacadeZoneViews.Count && !hasOperations; i++)
				{
					var zone = facadeBuilding.FacadeZoneViews[i]?.Model;
					if (zone?.CompositeOperations is null) continue;
					for (int j = 0; j < zone.CompositeOperations.Count; j++)
					{
						var composite = zone.CompositeOperations[j];
						if (composite?.Operations is null) continue;
						if (composite.Operations.Count <= 0) continue;
						hasOperations = true;
						break;
					}
				}
			}
			swHasOps.Stop();
			hasOpsScanMs = swHasOps.ElapsedMilliseconds;

			if (usedDeferredPath == false)
			{
				var swPerformOps = Stopwatch.StartNew();
				AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] perform_ops_begin id={exportBuildingId}");
				// Running-task counts before, during and after are recorded only for the profile
				// line.
				runningTasksBeforePerformOps = GarriZoPlugin.Instance.ActionRunner.GetRunningTasks().Count;
				// Background options, with context values attached for diagnostics of the queued
				// PerformOperations run.
				var performOpsOptions = ActionRunOptionPresets.EtoUiBackground(true);
				performOpsOptions.Context["LastUiAction"] = "FacadeDesigner.PerformOperations.ExportFromMassing";
				performOpsOptions.Context["CurrentDocumentName"] = doc.Name ?? string.Empty;
				performOpsOptions.Context["CurrentDocumentPath"] = doc.Path ?? string.Empty;
				performOpsOptions.Context["ReproScope"] = "MassingExportToFacade";
				performOpsOptions.Context["BuildingName"] = Model?.Name ?? string.Empty;
				performOpsOptions.Context["PodiumBreps"] = podiumBrepsCount;
				performOpsOptions.Context["TowerBreps"] = towerBrepsCount;
				performOpsOptions.Context["TowerZoneCount"] = towerZoneCount;
				// Offsets on swPerformOps; they stay -1 if the delegate never starts.
				long performOpsDelegateStartMs = -1;
				long performOpsDelegateEndMs = -1;
				var swRunAsync = Stopwatch.StartNew();
				var performOpsTask = GarriZoPlugin.Instance.ActionRunner.RunAsync(
					"FacadeDesigner.PerformOperations.ExportFromMassing",
					async token =>
					{
						// CompareExchange writes the start offset only while it is still -1, so
						// just the first entry into the delegate is recorded.
						Interlocked.CompareExchange(ref performOpsDelegateStartMs, swPerformOps.ElapsedMilliseconds, -1);
						runningTasksAtDelegateStart = GarriZoPlugin.Instance?.ActionRunner?.GetRunningTasks().Count ?? -1;
						var swFacadeBody = Stopwatch.StartNew();
						// The work is enqueued again on the facade compute queue under a
						// facade-designer key with CoalesceLatest; the outer ActionRunner task
						// only finishes after this inner queued run is awaited.
						await FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
								"FacadeDesigner.PerformOperations.ExportFromMassing.Queued",
								FacadeActionRunHelpers.BuildFacadeDesignerActionKey("PerformOperations.ExportFromMassing"),
								DocumentActionDuplicatePolicy.CoalesceLatest,
								queueToken => GarriZoPlugin.Instance.FacadeDesigner.PerformOperationsAsync(
									true,
									queueToken),
								false,
								performOpsOptions.Context)
							.ConfigureAwait(false);
						swFacadeBody.Stop();
						performOpsFacadeBodyMs = swFacadeBody.ElapsedMilliseconds;
						performOpsDelegateEndMs = swPerformOps.ElapsedMilliseconds;
						runningTasksAtDelegateEnd = GarriZoPlugin.Instance?.ActionRunner?.GetRunningTasks().Count ?? -1;
					},
					performOpsOptions);
				swRunAsync.Stop();
				performOpsRunAsyncSetupMs = swRunAsync.ElapsedMilliseconds;
				// Records when the task completed, independently of when this method resumes. The
				// continuation may not have run by the check below, hence the >= 0 guard; e.g.
				// total 900 ms with completion at 880 ms gives an await gap of 20 ms.
				_ = performOpsTask.ContinueWith(_ =>
				{
					performOpsTaskCompleteMs = swPerformOps.ElapsedMilliseconds;
				}, TaskScheduler.Default);
				var performOpsResult = await performOpsTask.ConfigureAwait(false);
				swPerformOps.Stop();
				performOpsMs = swPerformOps.ElapsedMilliseconds;
				performOpsActionMs = performOpsResult?.ElapsedMs ?? 0;
				AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] perform_ops_done id={exportBuildingId} elapsedMs={performOpsMs} actionMs={performOpsActionMs}");
				runningTasksAfterPerformOps = GarriZoPlugin.Instance.ActionRunner.GetRunningTasks().Count;
				if (performOpsTaskCompleteMs >= 0)
				{
					performOpsAwaitGapMs = performOpsMs - performOpsTaskCompleteMs;
				}
				// Queue time is the delay before the delegate started; delegate time is end minus
				// start, e.g. start 120 ms and end 870 ms give 750 ms.
				if (performOpsDelegateStartMs >= 0)
				{
					performOpsQueueMs = performOpsDelegateStartMs;
				}
				if (performOpsDelegateStartMs >= 0 && performOpsDelegateEndMs >= performOpsDelegateStartMs)
				{
					performOpsDelegateMs = performOpsDelegateEndMs - performOpsDelegateStartMs;
				}

				AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] finalize_ui_begin id={exportBuildingId}");
				// One UI call that hides the three massing layers if they are visible, hides the
				// massing conduit, redraws only when a layer actually changed, selects tab index
				// 1, shows the facade preview and updates the preview toggle glyph.
				Task finalizeTask = InvokeUiWithRetriesAsync(() =>
				{
					var layerUtils = GarriZoPlugin.Instance.LayerUtils;
					var hideSw = Stopwatch.StartNew();
					// Each layer is changed and counted only if it is currently visible, so a
					// second export finds nothing to change and skips the redraw.
					if (layerUtils?.MassingPodiumLayer is not null && layerUtils.MassingPodiumLayer.IsVisible)
					{
						layerUtils.MassingPodiumLayer.IsVisible = false;
						layerVisibilityChanges++;
					}
					if (layerUtils?.MassingTowerLayer is not null && layerUtils.MassingTowerLayer.IsVisible)
					{
						layerUtils.MassingTowerLayer.IsVisible = false;
						layerVisibilityChanges++;
					}
					if (layerUtils?.MassingLayer is not null && layerUtils.MassingLayer.IsVisible)
					{
						layerUtils.MassingLayer.IsVisible = false;
						layerVisibilityChanges++;
					}

					if (GarriZoPlugin.Instance.MassingDesigner?.Conduit?.Enabled == true)
					{
						GarriZoPlugin.Instance.MassingDesigner.Conduit.Hide();
					}
					hideSw.Stop();
					hideLayersMs = hideSw.ElapsedMilliseconds;

					var redrawSw = Stopwatch.StartNew();
					if (layerVisibilityChanges > 0)
					{
						doc.Views.Redraw();
					}
					redrawSw.Stop();
					redrawMs = redrawSw.ElapsedMilliseconds;

					var toggleSw = Stopwatch.StartNew();
					var app = GarriZoPlugin.Instance;
					// Stores 1 as LastTabIndex and selects it only when a different tab is
					// showing.
					if (app?.UnifiedMassingPanel is UnifiedForm unifiedForm &&
					    unifiedForm.Tabs is not null &&
					    unifiedForm.Tabs.SelectedIndex != 1)
					{
						app.Settings.SetInteger("LastTabIndex", 1);
						unifiedForm.Tabs.SelectedIndex = 1;
						didTogglePreview = true;
					}

					// Switch from massing to facade preview.
					if (app is not null)
					{
						// The earlier hide does not set didTogglePreview; this check marks the
						// toggle whenever the conduit still reports itself enabled.
						if (GarriZoPlugin.Instance.MassingDesigner?.Conduit?.Enabled == true)
						{
							GarriZoPlugin.Instance.MassingDesigner.Conduit.Hide();
							didTogglePreview = true;
						}
					}
					// Turns on the facade preview only when it is off.
					if (GarriZoPlugin.Instance?.FacadeDesigner is not null &&
					    GarriZoPlugin.Instance.FacadeDesigner.IsPreviewVisible == false)
					{
						GarriZoPlugin.Instance.FacadeDesigner.SetPreviewVisible(true, true);
						didTogglePreview = true;
					}
					if (GarriZoPlugin.Instance?.FacadeForm?.ToggleConduitButton is not null &&
					    GarriZoPlugin.Instance?.FacadeDesigner is not null)
					{
						// The glyph is read back from IsPreviewVisible after the change above, so
						// it reflects the actual state.
						GarriZoPlugin.Instance.FacadeForm.ToggleConduitButton.Text = GarriZoPlugin.Instance.FacadeDesigner.IsPreviewVisible ? "👁" : "○";
					}
					toggleSw.Stop();
					togglePreviewMs = toggleSw.ElapsedMilliseconds;

					return 0;
				}, "finalize_ui", 5);
				await finalizeTask.ConfigureAwait(false);
				AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] finalize_ui_done id={exportBuildingId}");
			}

			swTotal.Stop();
			// One profile line holding every counter and timer; values left at -1 were not
			// measured on this run.
			var profileSb = new System.Text.StringBuilder();
			profileSb.Append($"[GarriZo][Massing->Facade][Profile] totalMs={swTotal.ElapsedMilliseconds} ");
			profileSb.Append($"addedDocBreps={addedDocBreps} podiumBreps={podiumBrepsCount} towerBreps={towerBrepsCount} towerZones={towerZoneCount} ");
			profileSb.Append($"podiumMergedAway={podiumMergedAwayCount} towerMergedAway={towerMergedAwayCount} ");
			profileSb.Append($"addBuildingMs={addBuildingMs} addPodiumDocObjectsMs={addPodiumDocObjectsMs} addPodiumZoneMs={addPodiumZoneMs} ");
			profileSb.Append($"addTowerDocObjectsMs={addTowerDocObjectsMs} addTowerZoneMs={addTowerZoneMs} hasOpsScanMs={hasOpsScanMs} ");
			profileSb.Append($"hasOperations={hasOperations} performOpsMs={performOpsMs} performOpsActionMs={performOpsActionMs} ");
			profileSb.Append($"performOpsTaskCompleteMs={performOpsTaskCompleteMs} performOpsAwaitGapMs={performOpsAwaitGapMs} ");
			profileSb.Append($"performOpsRunAsyncSetupMs={performOpsRunAsyncSetupMs} performOpsQueueMs={performOpsQueueMs} ");
			profileSb.Append($"performOpsDelegateMs={performOpsDelegateMs} performOpsFacadeBodyMs={performOpsFacadeBodyMs} ");
			profileSb.Append($"runningTasksBeforePerformOps={runningTasksBeforePerformOps} runningTasksAfterPerformOps={runningTasksAfterPerformOps} ");
			profileSb.Append($"runningTasksAtDelegateStart={runningTasksAtDelegateStart} runningTasksAtDelegateEnd={runningTasksAtDelegateEnd} ");
			profileSb.Append($"addBrepRetryCount={addBrepRetryCount} rebuildListMs={rebuildListMs} saveStateMs={saveStateMs} ");
			profileSb.Append($"hideLayersMs={hideLayersMs} layerVisibilityChanges={layerVisibilityChanges} redrawMs={redrawMs} ");
			profileSb.Append($"togglePreviewMs={togglePreviewMs} didTogglePreview={didTogglePreview} deferPostProcess={deferPostProcess}");
			AppendExportProfileLog(profileSb.ToString());
			AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] building_done id={exportBuildingId} totalMs={swTotal.ElapsedMilliseconds}");
			// A new managed link now exists, so update-button visibility is recomputed for every
			// building view on the UI thread.
			RefreshAllManagedFacadeUpdateButtons();
		}

		/// <summary>
		/// Public entry point; the default false selects the full non-deferred path.
		/// </summary>
		public async Task ExportToFacade(bool deferPostProcess = false)
		{
			await ExportToFacadeCoreAsync(deferPostProcess).ConfigureAwait(false);
		}

		/// <summary>
		/// Reduces a massing's floor breps to fewer solids per floor. Breps are grouped by floor
		/// id, taken from a user-string tag or from the floor band containing their centre height;
		/// each group is boolean-unioned and, if still in pieces, rebuilt from a plan-contour
		/// union. Slivers are filtered out. Returned breps are duplicates or newly built, so the
		/// input breps are not modified.
		/// </summary>
		private static List<Brep> CollapseFloorBrepsForFacadeExport(
			Massing model,
			List<Brep> breps,
			RhinoDoc doc,
			out int mergedAwayCount)
		{
			var collapseSw = Stopwatch.StartNew();
			mergedAwayCount = 0;
			// Null or empty input yields an empty list with nothing merged away.
			if (breps is null || breps.Count == 0) return new List<Brep>();

			// All thresholds scale with the document tolerance. With 0.001, zTol is max(0.01,
			// 0.0001) = 0.01 and minArea is max(0.00001, 0.000001) = 0.00001.
			double absTol = doc?.ModelAbsoluteTolerance ?? RhinoMath.SqrtEpsilon;
			double zTol = Math.Max(absTol * 10.0, 1e-4);
			double minArea = Math.Max(absTol * absTol * 10.0, 1e-6);

			// Boolean union with escalating tolerance, then a plain join, then the separate
			// duplicates; the first non-empty result wins. With tolerance 0.001 the three union
			// tolerances are 0.001, 0.01 and 0.05.
			List<Brep> TryUnion(List<Brep> source)
			{
				if (source is null || source.Count == 0) return new List<Brep>();
				// A single brep is duplicated without any boolean operation.
				if (source.Count == 1) return new List<Brep> { source[0].DuplicateBrep() };

				// Duplicates are worked on so the model's floor breps stay untouched; null inputs
				// and null duplicates are dropped.
				var normalized = source
					.Where(x => x is not null)
					.Select(x => x.DuplicateBrep())
					.Where(x => x is not null)
					.ToList();
				// One or zero usable breps after filtering need no union.
				if (normalized.Count <= 1) return normalized;

				double strictTol = Math.Max(absTol, RhinoMath.SqrtEpsilon);
				double looseTol = Math.Max(absTol * 10.0, strictTol);
				double rescueTol = Math.Max(absTol * 50.0, looseTol);

				var strictUnion = Brep.CreateBooleanUnion(normalized, strictTol);
				if (strictUnion is not null && strictUnion.Length > 0)
				{
					return strictUnion.Where(x => x is not null).ToList();
				}

				var relaxedUnion = Brep.CreateBooleanUnion(normalized, looseTol);
				if (relaxedUnion is not null && relaxedUnion.Length > 0)
				{
					return relaxedUnion.Where(x => x is not null).ToList();
				}

				var rescueUnion = Brep.CreateBooleanUnion(normalized, rescueTol);
				if (rescueUnion is not null && rescueUnion.Length > 0)
				{
					return rescueUnion.Where(x => x is not null).ToList();
				}

				// Joining only connects pieces along shared edges at the loose tolerance; it is
				// tried after all three unions have failed.
				var joined = Brep.JoinBreps(normalized, looseTol);
				if (joined is not null && joined.Length > 0)
				{
					return joined.Where(x => x is not null).ToList();
				}

				// If everything failed, the floor keeps its separate duplicates.
				return normalized;
			}

			// Bands keyed by floor id; when several bands share an id, the first is kept.
			Dictionary<int, FloorBand> canonicalByFloorId = (model?.GetCanonicalFloorBands() ?? new List<FloorBand>())
				.GroupBy(x => x.FloorId)
				.ToDictionary(g => g.Key, g => g.First());

			// A numeric user-string tag wins. Otherwise the first band in list order whose range,
			// widened by zTol on each side, holds the bounding-box centre height is taken. E.g.
			// bands 0–3 and 3–6 with zTol 0.01: a centre at 3.005 lies in both ranges and goes to
			// the first.
			int? ResolveFloorId(Brep brep)
			{
				if (brep is null) return null;
				// A missing or non-numeric tag fails TryParse and falls through to the geometric
				// match.
				if (int.TryParse(brep.GetUserString(FloorIdUserStringKey), out int tagged))
					return tagged;

				// Fetches the bands from the model on each call instead of using
				// canonicalByFloorId; with none available the brep ends up ungrouped.
				var canonical = model?.GetCanonicalFloorBands();
				if (canonical is null || canonical.Count == 0) return null;

				var bb = brep.GetBoundingBox(true);
				double centerZ = bb.Center.Z;
				for (int i = 0; i < canonical.Count; i++)
				{
					var band = canonical[i];
					if (centerZ >= band.BottomZ - zTol && centerZ <= band.TopZ + zTol)
						return band.FloorId;
				}
				return null;
			}

			// Cuts each brep at the band's mid height, cleans the section curves into closed
			// loops, unions them in plan and extrudes each loop from BottomZ by the band height.
			// E.g. a band from 3 to 6 is cut at 4.5; each loop is moved down by 1.5 to 3 and
			// extruded 3 units.
			List<Brep> TryRebuildFromPlanUnion(List<Brep> source, FloorBand band)
			{
				if (source is null || source.Count == 0 || band is null) return new List<Brep>();

				double designZ = (band.BottomZ + band.TopZ) * 0.5;
				var contourPlane = new Plane(new Point3d(0, 0, designZ), Vector3d.ZAxis);
				var contourCurves = new List<Curve>();
				for (int i = 0; i < source.Count; i++)
				{
					var brep = source[i];
					if (brep is null || brep.IsValid == false) continue;
					var curves = Brep.CreateContourCurves(brep, contourPlane);
					if (curves is null || curves.Length == 0) continue;

					for (int j = 0; j < curves.Length; j++)
					{
						var raw = curves[j];
						if (raw is null || raw.IsValid == false) continue;
						// Simplify may return null, in which case the raw contour is kept.
						var c = raw.Simplify(
							CurveSimplifyOptions.All,
							absTol,
							absTol) ?? raw;
						c.RemoveShortSegments(Math.Max(absTol, RhinoMath.SqrtEpsilon));
						// Open curves are passed to JoinCurves alone and kept only if that yields
						// a valid closed curve; otherwise they are dropped.
						if (c.IsClosed == false)
						{
							var joined = Curve.JoinCurves(new[] { c }, absTol);
							c = joined?.FirstOrDefault(x => x is not null && x.IsValid && x.IsClosed);
						}
						if (c is not null && c.IsValid && c.IsClosed)
						{
							contourCurves.Add(c);
						}
					}
				}

				if (contourCurves.Count == 0)
				{
					return new List<Brep>();
				}

				// If the planar union returns nothing, the individual contours are used as they
				// are, so overlapping loops stay separate.
				var unionCurves = Curve.CreateBooleanUnion(contourCurves, Math.Max(absTol, RhinoMath.SqrtEpsilon)) ?? Array.Empty<Curve>();
				if (unionCurves.Length == 0)
				{
					unionCurves = contourCurves.ToArray();
				}

				var rebuilt = new List<Brep>();
				double height = Math.Max(0.0, band.TopZ - band.BottomZ);
				// A band no taller than the tolerance yields no breps, and the caller then keeps
				// its union result.
				if (height <= absTol) return rebuilt;
				for (int i = 0; i < unionCurves.Length; i++)
				{
					var curve = unionCurves[i];
					if (curve is null || curve.IsValid == false || curve.IsClosed == false) continue;

					var localCurve = curve.DuplicateCurve();
					localCurve.Transform(Transform.Translation(0.0, 0.0, band.BottomZ - designZ));
					var extrusion = Surface.CreateExtrusion(localCurve, new Vector3d(0.0, 0.0, height));
					// Capping the extruded side surface closes the top and bottom; invalid results
					// are dropped.
					var brep = extrusion?.ToBrep()?.CapPlanarHoles(Math.Max(absTol, RhinoMath.SqrtEpsilon));
					if (brep is not null && brep.IsValid)
					{
						rebuilt.Add(brep);
					}
				}

				return rebuilt;
			}

			// Breps with a resolved floor id go to that floor's bucket; the rest are kept
			// ungrouped and are not unioned.
			var grouped = new Dictionary<int, List<Brep>>();
			var ungrouped = new List<Brep>();
			var groupingSw = Stopwatch.StartNew();
			for (int i = 0; i < breps.Count; i++)
			{
				var brep = breps[i];
				if (brep is null) continue;
				var floorId = ResolveFloorId(brep);
				if (floorId.HasValue == false)
				{
					ungrouped.Add(brep);
					continue;
				}

				if (grouped.TryGetValue(floorId.Value, out var bucket) == false)
				{
					bucket = new List<Brep>();
					grouped[floorId.Value] = bucket;
				}
				bucket.Add(brep);
			}
			groupingSw.Stop();

			var collapsed = new List<Brep>(breps.Count);

			long unionTimeMs = 0;
			long rebuildTimeMs = 0;
			int rebuildAttempts = 0;
			int rebuildApplied = 0;

			// Floors are processed in ascending id order, so output is ordered by floor, with
			// ungrouped breps appended after.
			foreach (var kvp in grouped.OrderBy(x => x.Key))
			{
				var swUnion = Stopwatch.StartNew();
				var unioned = TryUnion(kvp.Value);
				swUnion.Stop();
				unionTimeMs += swUnion.ElapsedMilliseconds;
				// The plan rebuild is tried only when the union left more than one piece and a
				// band is known for the floor.
				if (unioned.Count > 1 && canonicalByFloorId.TryGetValue(kvp.Key, out var band))
				{
					rebuildAttempts++;
					var swRebuild = Stopwatch.StartNew();
					var rebuilt = TryRebuildFromPlanUnion(kvp.Value, band);
					swRebuild.Stop();
					rebuildTimeMs += swRebuild.ElapsedMilliseconds;
					// The rebuild is accepted only if it is non-empty and has no more pieces than
					// the union: e.g. a union of 3 pieces against a rebuild of 1 takes the
					// rebuild, while a rebuild of 4 keeps the union.
					if (rebuilt.Count > 0 && rebuilt.Count <= unioned.Count)
					{
						unioned = rebuilt;
						rebuildApplied++;
					}
				}

				if (unioned.Count > 0)
				{
					int keptCount = 0;
					for (int i = 0; i < unioned.Count; i++)
					{
						var b = unioned[i];
						if (b is null) continue;
						// Tagging happens before the area filter, so every kept brep carries its
						// floor id for later ResolveFloorId calls.
						b.SetUserString(FloorIdUserStringKey, kvp.Key.ToString());
						// A failed area computation counts as 0 and the brep is dropped as debris.
						double area = AreaMassProperties.Compute(b)?.Area ?? 0.0;
						if (area <= minArea) continue;
						collapsed.Add(b);
						keptCount++;
					}

					// Never lose geometry for a floor if debris filtering removed everything.
					if (keptCount == 0)
					{
						// Duplicates of the uncollapsed inputs are used, tagged with the floor id,
						// and the fallback is logged.
						for (int i = 0; i < kvp.Value.Count; i++)
						{
							var fallbackBrep = kvp.Value[i]?.DuplicateBrep();
							if (fallbackBrep is null) continue;
							fallbackBrep.SetUserString(FloorIdUserStringKey, kvp.Key.ToString());
							collapsed.Add(fallbackBrep);
						}
						AppendExportProfileLog(
							$"[GarriZo][Massing->Facade][CollapseProfile] "
							+ $"zone={model?.Name ?? "<null>"} "
							+ $"floor={kvp.Key} "
							+ $"fallback=kept_original_after_debris_filter");
					}
				}
			}

			// Ungrouped breps are appended as duplicates without any union or tagging.
			for (int i = 0; i < ungrouped.Count; i++)
			{
				var b = ungrouped[i];
				if (b is null) continue;
				collapsed.Add(b.DuplicateBrep());
			}

			// E.g. 10 inputs and 4 outputs give 6 merged away; if the collapse produced more breps
			// than it received, the count is clamped to 0.
			mergedAwayCount = Math.Max(0, breps.Count - collapsed.Count);
			collapseSw.Stop();
			AppendExportProfileLog(
				$"[GarriZo][Massing->Facade][CollapseProfile] "
				+ $"zone={model?.Name ?? "<null>"} "
				+ $"inputBreps={breps.Count} outputBreps={collapsed.Count} mergedAway={mergedAwayCount} "
				+ $"groupMs={groupingSw.ElapsedMilliseconds} groupCount={grouped.Count} ungrouped={ungrouped.Count} "
				+ $"unionMsTotal={unionTimeMs} rebuildMsTotal={rebuildTimeMs} rebuildAttempts={rebuildAttempts} rebuildApplied={rebuildApplied} "
				+ $"totalMs={collapseSw.ElapsedMilliseconds}");
			return collapsed;
		}

		/// <summary>
		/// Returns the new object's id, or Guid.Empty if the document or brep is null or both
		/// attempts fail. retryCount goes up only when the second attempt with a duplicate is made.
		/// </summary>
		private static Guid AddBrepForFacadeExport(RhinoDoc doc, Brep brep, ObjectAttributes attributes, ref int retryCount)
		{
			if (doc is null || brep is null) return Guid.Empty;

			// Try as-is first; fall back to a duplicate on failure.
			var guid = doc.Objects.AddBrep(brep, attributes);
			if (guid != Guid.Empty) return guid;

			var duplicate = brep.DuplicateBrep();
			if (duplicate is null) return Guid.Empty;
			retryCount++;
			return doc.Objects.AddBrep(duplicate, attributes);
		}

		/// <summary>
		/// Blank names are ignored. Otherwise the name is written to the zone model, the section
		/// title and the title text box, so all three agree.
		/// </summary>
		private static void ApplyExportedZoneName(FacadeZoneView zoneView, string zoneName)
		{
			if (zoneView?.Model is null || string.IsNullOrWhiteSpace(zoneName)) return;
			zoneView.Model.Name = zoneName;
			if (zoneView.Section is null) return;
			zoneView.Section.Title = zoneName;
			if (zoneView.Section.TitleTextBox is not null)
			{
				zoneView.Section.TitleTextBox.Text = zoneName;
			}
		}

		private static void AppendExportProfileLog(string message)
		{
		}

		/// <summary>
		/// Podium first, then towers in list order. Each massing is collapsed on the calling
		/// thread, its breps are added to the document in one UI call and its zone is created in a
		/// second UI call, so the zone receives the finished GUID list. Timings and counts
		/// accumulate in stats.
		/// </summary>
		private async Task ExportFacadeZonesNonDeferredAsync(RhinoDoc doc, BuildingFacadeView facadeBuilding,
		                                                    int exportBuildingId, NonDeferredExportStats stats)
		{
			if (PodiumMassingView?.Model is not null)
			{
				AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] podium_begin id={exportBuildingId}");
				var podiumBreps = PodiumMassingView.Model.GetEffectiveFloorBrepsForOutput();
				stats.PodiumBrepsCount = podiumBreps?.Count ?? 0;
				var podiumCollapsed = CollapseFloorBrepsForFacadeExport(PodiumMassingView.Model, podiumBreps, doc, out var podiumMergedAway);
				stats.PodiumMergedAwayCount += podiumMergedAway;
				// Capacity uses the pre-collapse count; the list holds one entry per collapsed
				// brep.
				var podiumGuids = new List<Guid>(stats.PodiumBrepsCount);
				var podiumAttrs = new ObjectAttributes
				{
					LayerIndex = GarriZoPlugin.Instance.LayerUtils.MassingPodiumLayer.Index,
				};
				var swPodiumAdds = Stopwatch.StartNew();
				await InvokeUiWithRetriesAsync(() =>
				{
					for (int i = 0; i < podiumCollapsed.Count; i++)
					{
						// A field of the class instance can be passed by ref, which lets the retry
						// count accumulate in stats.
						var guid = AddBrepForFacadeExport(doc, podiumCollapsed[i], podiumAttrs, ref stats.AddBrepRetryCount);
						podiumGuids.Add(guid);
						if (guid != Guid.Empty) stats.AddedDocBreps++;
					}
					return 0;
				}, "podium_doc_add", 5).ConfigureAwait(false);
				swPodiumAdds.Stop();
				stats.AddPodiumDocObjectsMs = swPodiumAdds.ElapsedMilliseconds;
				AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] podium_doc_add_done id={exportBuildingId} elapsedMs={stats.AddPodiumDocObjectsMs} breps={podiumCollapsed.Count}");
				swPodiumAdds = Stopwatch.StartNew();
				await InvokeUiWithRetriesAsync(() =>
				{
					var podiumView = facadeBuilding.AddFacadeZone(podiumCollapsed, podiumGuids, false);
					ApplyExportedZoneName(podiumView, PodiumMassingView.Model.Name);
					SetZoneManagedExportLink(podiumView?.Model, PodiumMassingView.Model);
					return podiumView;
				}, "podium_zone_add", 5).ConfigureAwait(false);
				swPodiumAdds.Stop();
				stats.AddPodiumZoneMs = swPodiumAdds.ElapsedMilliseconds;
				AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] podium_zone_done id={exportBuildingId} elapsedMs={stats.AddPodiumZoneMs}");
			}

			if (TowerMassingViews is null) return;
			int towerIndex = 0;
			// towerIndex advances for skipped null entries too, so phase names and log indices
			// match positions in TowerMassingViews.
			while (towerIndex < TowerMassingViews.Count)
			{
				var towerView = TowerMassingViews[towerIndex];
				if (towerView?.Model is not null)
				{
					AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] tower_begin id={exportBuildingId} towerIndex={towerIndex}");
					var towerBreps = towerView.Model.GetEffectiveFloorBrepsForOutput();
					var towerCount = towerBreps?.Count ?? 0;
					var towerCollapsed = CollapseFloorBrepsForFacadeExport(towerView.Model, towerBreps, doc, out var towerMergedAway);
					stats.TowerBrepsCount += towerCount;
					stats.TowerMergedAwayCount += towerMergedAway;
					var towerGuids = new List<Guid>(towerCount);
					var towerAttrs = new ObjectAttributes
					{
						LayerIndex = GarriZoPlugin.Instance.LayerUtils.MassingTowerLayer.Index,
					};
					// This stopwatch times the tower's document adds, and is restarted below to
					// time its zone creation.
					var swPodiumAdds = Stopwatch.StartNew();
					await InvokeUiWithRetriesAsync(() =>
					{
						foreach (var b in towerCollapsed)
						{
							var guid = AddBrepForFacadeExport(doc, b, towerAttrs, ref stats.AddBrepRetryCount);
							towerGuids.Add(guid);
							if (guid != Guid.Empty) stats.AddedDocBreps++;
						}
						return 0;
					}, "tower_doc_add_" + towerIndex, 5).ConfigureAwait(false);
					swPodiumAdds.Stop();
					// Tower times accumulate across all towers, unlike the single podium timings,
					// which are assigned.
					stats.AddTowerDocObjectsMs += swPodiumAdds.ElapsedMilliseconds;
					AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] tower_doc_add_done id={exportBuildingId} towerIndex={towerIndex} elapsedMs={swPodiumAdds.ElapsedMilliseconds} breps={towerCollapsed.Count}");
					swPodiumAdds = Stopwatch.StartNew();
					await InvokeUiWithRetriesAsync(() =>
					{
						var towerCreatedView = facadeBuilding.AddFacadeZone(towerCollapsed, towerGuids, false);
						ApplyExportedZoneName(towerCreatedView, towerView.Model.Name);
						SetZoneManagedExportLink(towerCreatedView?.Model, towerView.Model);
						return towerCreatedView;
					}, "tower_zone_add_" + towerIndex, 5).ConfigureAwait(false);
					swPodiumAdds.Stop();
					stats.AddTowerZoneMs += swPodiumAdds.ElapsedMilliseconds;
					stats.TowerZoneCount++;
					AppendExportProfileLog($"[GarriZo][Massing->Facade][Phase] tower_zone_done id={exportBuildingId} towerIndex={towerIndex} elapsedMs={swPodiumAdds.ElapsedMilliseconds}");
				}
				towerIndex++;
			}
		}

		/// <summary>
		/// Runs the action on the UI thread, retrying only InvalidOperationExceptions whose message
		/// mentions suspended dispatcher processing or a NoGCRegion already in progress; any other
		/// exception propagates at once. Waits 25, 50, 75 ms and so on between attempts. If
		/// maxAttempts is 0 or less, no attempt is made and a new InvalidOperationException naming
		/// the phase is thrown.
		/// </summary>
		private async Task<T> InvokeUiWithRetriesAsync<T>(Func<T> action, string phase, int maxAttempts = 5)
		{
			if (action is null) throw new ArgumentNullException(nameof(action));
			Exception last = null;
			for (int attempt = 1; attempt <= maxAttempts; attempt++)
			{
				try
				{
					return await FormUiHelpers
						.InvokeOnUiThreadAsync(
							action,
							$"{nameof(FormUiHelpers)}.{nameof(FormUiHelpers.InvokeOnUiThreadAsync)}<T>")
						.ConfigureAwait(false);
				}
				catch (InvalidOperationException ex)
					when (ex.Message.IndexOf("dispatcher processing is suspended", StringComparison.OrdinalIgnoreCase) >= 0 ||
					      ex.Message.IndexOf("NoGCRegion mode was already in progress", StringComparison.OrdinalIgnoreCase) >= 0)
				{
					last = ex;
					AppendExportProfileLog(
						$"[GarriZo][Massing->Facade][Retry] phase={phase} attempt={attempt}/{maxAttempts} ex={ex.GetType().Name} msg={ex.Message}");
					// No delay after the final attempt; the loop ends and the last caught
					// exception is rethrown.
					if (attempt == maxAttempts) break;
					await Task.Delay(25 * attempt).ConfigureAwait(false);
				}
			}
			throw last ?? new InvalidOperationException($"UI invoke failed in phase={phase}");
		}

		/// <summary>
		/// First half of a two-step export that adds nothing to the document: it collapses the
		/// podium and each tower into zone plans carrying breps, names, layer index and a tower
		/// flag. Pair it with CommitFacadeExportPlanOnUiThread. Returns null when doc is null.
		/// </summary>
		public FacadeExportBuildingPlan PrepareFacadeExportPlan(RhinoDoc doc)
		{
			if (doc is null) return null;

			var swTotal = Stopwatch.StartNew();
			long podiumPrepMs = 0;
			long towerPrepMs = 0;
			int towerCount = 0;
			var plan = new FacadeExportBuildingPlan
			{
				SourceView = this,
				BuildingId = Model?.Id ?? -1,
				BuildingName = Model?.Name ?? "<null>",
			};

			if (PodiumMassingView?.Model is not null)
			{
				var swPodium = Stopwatch.StartNew();
				var podiumBreps = PodiumMassingView.Model.GetEffectiveFloorBrepsForOutput();
				plan.PodiumBrepsCount = podiumBreps?.Count ?? 0;
				var podiumCollapsed = CollapseFloorBrepsForFacadeExport(
					PodiumMassingView.Model,
					podiumBreps,
					doc,
					out var podiumMergedAway);
				plan.PodiumMergedAwayCount += podiumMergedAway;
				plan.Zones.Add(new FacadeExportZonePlan
				{
					Source = PodiumMassingView.Model,
					ZoneName = PodiumMassingView.Model.Name,
					Breps = podiumCollapsed,
					LayerIndex = GarriZoPlugin.Instance.LayerUtils.MassingPodiumLayer.Index,
					IsTower = false,
				});
				swPodium.Stop();
				podiumPrepMs = swPodium.ElapsedMilliseconds;
			}

			if (TowerMassingViews is not null)
			{
				for (int i = 0; i < TowerMassingViews.Count; i++)
				{
					// The stopwatch starts before the null check, but skipped towers add neither
					// time nor count.
					var swTower = Stopwatch.StartNew();
					var tower = TowerMassingViews[i];
					if (tower?.Model is null) continue;
					var towerBreps = tower.Model.GetEffectiveFloorBrepsForOutput();
					plan.TowerBrepsCount += towerBreps?.Count ?? 0;
					var towerCollapsed = CollapseFloorBrepsForFacadeExport(
						tower.Model,
						towerBreps,
						doc,
						out var towerMergedAway);
					plan.TowerMergedAwayCount += towerMergedAway;
					plan.Zones.Add(new FacadeExportZonePlan
					{
						Source = tower.Model,
						ZoneName = tower.Model.Name,
						Breps = towerCollapsed,
						LayerIndex = GarriZoPlugin.Instance.LayerUtils.MassingTowerLayer.Index,
						IsTower = true,
					});
					swTower.Stop();
					towerPrepMs += swTower.ElapsedMilliseconds;
					towerCount++;
				}
			}

			swTotal.Stop();
			AppendExportProfileLog(
				$"[GarriZo][Massing->Facade][PlanProfile] "
				+ $"buildingId={plan.BuildingId} "
				+ $"buildingName={plan.BuildingName} "
				+ $"zones={plan.Zones.Count} towerZones={towerCount} "
				+ $"podiumBreps={plan.PodiumBrepsCount} towerBreps={plan.TowerBrepsCount} "
				+ $"podiumMergedAway={plan.PodiumMergedAwayCount} towerMergedAway={plan.TowerMergedAwayCount} "
				+ $"podiumPrepMs={podiumPrepMs} towerPrepMs={towerPrepMs} totalMs={swTotal.ElapsedMilliseconds}");
			return plan;
		}

		/// <summary>
		/// Second half of the plan export, doing document and facade-model work without marshalling
		/// to the UI thread itself. It creates a linked facade building and, for each zone plan in
		/// order, adds the breps and a model-only zone. The name is assigned directly, so a blank
		/// plan name is written as well.
		/// </summary>
		public void CommitFacadeExportPlanOnUiThread(FacadeExportBuildingPlan plan, RhinoDoc doc)
		{
			if (plan is null || doc is null) return;

			var facadeBuilding = GarriZoPlugin.Instance.FacadeActions.AddNewBuilding(false);
			SetBuildingManagedExportLink(facadeBuilding?.Model, true, Model?.Id ?? -1);
			int addBrepRetryCount = 0;
			for (int i = 0; i < plan.Zones.Count; i++)
			{
				var zone = plan.Zones[i];
				var breps = zone.Breps ?? new List<Brep>();
				var guids = new List<Guid>(breps.Count);
				var attrs = new ObjectAttributes
				{
					LayerIndex = zone.LayerIndex,
				};
				for (int j = 0; j < breps.Count; j++)
				{
					var guid = AddBrepForFacadeExport(doc, breps[j], attrs, ref addBrepRetryCount);
					guids.Add(guid);
				}
				// Model-only zone creation; no FacadeZoneView or section title is touched here.
				var createdZone = facadeBuilding.AddFacadeZoneModelOnly(breps, guids);
				if (createdZone is not null)
				{
					createdZone.Name = zone.ZoneName;
					SetZoneManagedExportLink(createdZone, zone.Source);
				}
			}
		}
		/// <summary>
		/// BeginTearDown makes repeat calls return early. Queue feedback is unhooked first so no
		/// refresh reaches a half-torn view; child views are then torn down, all stored button
		/// handlers detached and the tooltip manager disposed, and the section and model go last.
		/// </summary>
		public void TearDown()
		{
			if (!BeginTearDown()) return;
			UnhookQueueFeedback();
			if (PodiumMassingView != null)
			{
				PodiumMassingView.TearDown();
				PodiumMassingView = null;
			}

			if (TowerMassingViews != null)
			{
				for (int i = 0; i < TowerMassingViews.Count; i++)
				{
					var tower = TowerMassingViews[i];
					if (tower is null) continue;
					tower.TearDown();
				}
				TowerMassingViews.Clear();
				TowerMassingViews = null;
			}
			ClearBuiltButtons();
			DetachButtonHandlers(ref _bakeButton, ref _onBakeClick, ref _onBakeEnter, ref _onBakeLeave);
			DetachButtonHandlers(ref _designFacadeButton, ref _onDesignFacadeClick, ref _onDesignFacadeEnter, ref _onDesignFacadeLeave);
			DetachButtonHandlers(ref _updateFacadeButton, ref _onUpdateFacadeClick, ref _onUpdateFacadeEnter, ref _onUpdateFacadeLeave);
			if (_tipMgr is not null)
			{
				// Dispose failures are swallowed so the rest of teardown still runs.
				try { _tipMgr.Dispose(); } catch { }
				_tipMgr = null;
			}
			TearDownSectionAndModel(() => Model?.TearDown());
		}
		/// <summary>
		/// Detaches every recorded add-button click handler, clears both references in each hook,
		/// then empties the list; unsubscribe failures are ignored.
		/// </summary>
		private void ClearBuiltButtons()
		{
			for (int i = 0; i < _builtButtons.Count; i++)
			{
				var hook = _builtButtons[i];
				if (hook is null)
				{
					continue;
				}
				if (hook.Button is not null && hook.ClickHandler is not null)
				{
					try { hook.Button.Click -= hook.ClickHandler; } catch { }
				}
				hook.Button = null;
				hook.ClickHandler = null;
			}
			_builtButtons.Clear();
		}
		/// <summary>
		/// Parameters are by ref so the caller's fields themselves end up null, not just local
		/// copies.
		/// </summary>
		private static void DetachButtonHandlers(ref Button button, ref EventHandler<EventArgs> onClick,
		                                        ref EventHandler<MouseEventArgs> onEnter,
		                                        ref EventHandler<MouseEventArgs> onLeave)
		{
			if (button is not null && onClick is not null) { try { button.Click -= onClick; } catch { } }
			if (button is not null && onEnter is not null) { try { button.MouseEnter -= onEnter; } catch { } }
			if (button is not null && onLeave is not null) { try { button.MouseLeave -= onLeave; } catch { } }
			onClick = null; onEnter = null; onLeave = null;
			button = null;
		}

		/// <summary>
		/// Prompts for exactly one brep (minimum and maximum both 1). Returns false when the prompt
		/// yields nothing, or when the brep or its object id is missing.
		/// </summary>
		private bool TrySelectSingleMassingBrep(string prompt, out Brep brep, out Guid guid)
		{
			brep = null;
			guid = Guid.Empty;

			var objRefs = GarriZoPlugin.Instance.MassingActions.CurrentSelectionService.GetObjects(
				prompt,
				Rhino.DocObjects.ObjectType.Brep,
				1,
				1,
				true,
				false);

			if (objRefs is null || objRefs.Length == 0)
			{
				return false;
			}

			brep = objRefs[0].Brep();
			guid = objRefs[0].ObjectId;
			return brep is not null && guid != Guid.Empty;
		}

		/// <summary>
		/// Expands the newly added child, rebuilds this section's content (which reruns
		/// BuildContents), refreshes layout widths and update-button visibility, then finalizes
		/// creation in the massing designer.
		/// </summary>
		private void RebuildAfterMassingStructureChange(MassingView expandedView)
		{
			if (expandedView?.Section is not null)
			{
				expandedView.Section.IsExpanded = true;
			}

			Section.MarkContentDirty();
			Section.Rebuild();
			GarriZoPlugin.Instance?.MassingPanel?.RefreshSavedDesignLayoutWidths();
			RefreshManagedFacadeUpdateButtonsRecursive();
			MassingCreationWorkflowHelper.FinalizeAfterCreation(
				GarriZoPlugin.Instance?.MassingDesigner,
				null,
				true);
		}

		/// <summary>
		/// Lazy sequence over the live list; a null list yields nothing and null entries are
		/// skipped.
		/// </summary>
		private IEnumerable<MassingView> EnumerateTowerViews()
		{
			if (TowerMassingViews is null) yield break;
			for (int i = 0; i < TowerMassingViews.Count; i++)
			{
				var tower = TowerMassingViews[i];
				if (tower is not null) yield return tower;
			}
		}

		public MassingView GetPodium()
		{
			return PodiumMassingView;
		}

		/// <summary>
		/// Width minus the inset, floored at 1: 300 gives 288 and 5 gives 1. The same width goes to
		/// this section and every child view.
		/// </summary>
		public void UpdateSavedDesignLayoutWidth(int width)
		{
			int usableWidth = Math.Max(1, width - OuterSectionRightInset);
			if (Section?.View is not null && usableWidth > 0)
			{
				Section.View.Width = usableWidth;
			}
			PodiumMassingView?.UpdateSavedDesignLayoutWidth(usableWidth);
			foreach (var tower in EnumerateTowerViews())
			{
				tower.UpdateSavedDesignLayoutWidth(usableWidth);
			}
		}

		/// <summary>
		/// The building's update button is shown only while a facade building links to this
		/// building's id; child views refresh their own buttons.
		/// </summary>
		public void RefreshManagedFacadeUpdateButtonsRecursive()
		{
			FormUiHelpers.SetHeaderButtonVisibleCompact(_updateFacadeButton, HasManagedFacadeBuildingExport());
			PodiumMassingView?.RefreshManagedFacadeUpdateButton();
			foreach (var tower in EnumerateTowerViews())
				tower.RefreshManagedFacadeUpdateButton();
		}

		/// <summary>
		/// Static, and marshalled with RhinoApp.InvokeOnUiThread, so it can be called from
		/// background export and update code; it refreshes every building view known to the massing
		/// designer.
		/// </summary>
		public static void RefreshAllManagedFacadeUpdateButtons()
		{
			RhinoApp.InvokeOnUiThread(new Action(() =>
			{
				var buildingViews = GarriZoPlugin.Instance?.MassingDesigner?.BuildingViews;
				if (buildingViews == null)
				{
					return;
				}

				for (int i = 0; i < buildingViews.Count; i++)
				{
					buildingViews[i]?.RefreshManagedFacadeUpdateButtonsRecursive();
				}
			}));
		}

		public bool HasManagedFacadeBuildingExport()
		{
			return GetManagedFacadeBuildingViews().Count > 0;
		}

		/// <summary>
		/// True when any facade zone in any facade building is linked to this building and to the
		/// given podium or tower.
		/// </summary>
		public bool HasManagedFacadeExportForMassing(Massing massing)
		{
			if (massing is null) return false;
			return GetManagedFacadeZoneViewsForMassing(massing).Count > 0;
		}

		/// <summary>
		/// Selects one brep, stores a duplicate with the original object id in a new podium and
		/// applies the direct-input setup. View and model are both set before the rebuild because
		/// BuildContents reads Model.PodiumMassing and then PodiumMassingView. Returns null if the
		/// selection failed.
		/// </summary>
		public MassingView SetPodium()
		{
			if (!TrySelectSingleMassingBrep("Select a single polysurface representing the podium.",
				out var selectedBrep,
				out var selectedGuid))
			{
				return null;
			}

			var podium = new PodiumMassing(new List<Brep> { selectedBrep.DuplicateBrep() }, new List<Guid> { selectedGuid }, Model);
			MassingInputSetupHelper.ApplyDirectBrepInput(podium, selectedBrep, selectedGuid);

			PodiumMassingView = new MassingView(podium, this);
			Model.PodiumMassing = podium;

			RebuildAfterMassingStructureChange(PodiumMassingView);

			return PodiumMassingView;
		}

		/// <summary>
		/// The id is used as a position in TowerMassingViews; anything outside 0 to Count−1, or a
		/// null list, gives null.
		/// </summary>
		public MassingView GetTowerById(int id)
		{
			if (TowerMassingViews is null || id < 0 || id >= TowerMassingViews.Count)
				return null;
			return TowerMassingViews[id];
		}

		/// <summary>
		/// Like SetPodium, but the new tower's id is the model's current tower count, e.g. 2 for a
		/// building that already has two towers. The view is appended to the list and the tower to
		/// the model before the rebuild.
		/// </summary>
		public MassingView AddTower()
		{
			if (!TrySelectSingleMassingBrep("Select a single polysurface representing the tower.",
				out var selectedBrep,
				out var selectedGuid))
			{
				return null;
			}

			var tower = new TowerMassing(
				Model.TowerMassing.Count,
				new List<Brep> { selectedBrep.DuplicateBrep() },
				new List<Guid> { selectedGuid },
				Model);
			MassingInputSetupHelper.ApplyDirectBrepInput(tower, selectedBrep, selectedGuid);

			var towerView = new MassingView(tower, this);
			TowerMassingViews.Add(towerView);

			Model.AddTower(tower);

			RebuildAfterMassingStructureChange(towerView);

			return towerView;
		}

		/// <summary>
		/// Replaces the link object. Source id: -1 when not managed; the given id when it is 0 or
		/// more; otherwise the id from the previous link, or -1. E.g. ClearFacadeBuildingZones
		/// passes no id, so the existing source building id survives.
		/// </summary>
		private static void SetBuildingManagedExportLink(BuildingFacade facadeBuilding, bool isManaged = true, int sourceBuildingId = -1)
		{
			if (facadeBuilding is null) return;
			facadeBuilding.ManagedExportLink = new FacadeManagedExportLinkData
			{
				IsManaged = isManaged,
				SourceBuildingId = !isManaged ? -1 : sourceBuildingId >= 0 ? sourceBuildingId : facadeBuilding.ManagedExportLink?.SourceBuildingId ?? -1,
				SourceKind = isManaged ? FacadeManagedExportSourceKind.Building : FacadeManagedExportSourceKind.None,
				SourceMassingId = -1,
			};
		}

		/// <summary>
		/// Zone links always carry this building's id plus the massing kind and id, so the update
		/// path can find the zone again. The base plane is stored only when valid, otherwise
		/// Plane.Unset with the flag false.
		/// </summary>
		private void SetZoneManagedExportLink(FacadeZone facadeZone, Massing massing)
		{
			if (facadeZone is null || massing is null) return;
			facadeZone.ManagedExportLink = new FacadeManagedExportLinkData
			{
				IsManaged = true,
				SourceBuildingId = Model.Id,
				SourceKind = GetSourceKind(massing),
				SourceMassingId = GetSourceMassingId(massing),
				HasSourceBasePlane = massing.BasePlane.IsValid,
				SourceBasePlane = massing.BasePlane.IsValid ? massing.BasePlane : Plane.Unset,
			};
		}

		private static FacadeManagedExportSourceKind GetSourceKind(Massing massing)
		{
			if (massing is PodiumMassing) return FacadeManagedExportSourceKind.Podium;
			if (massing is TowerMassing) return FacadeManagedExportSourceKind.Tower;
			return FacadeManagedExportSourceKind.None;
		}

		/// <summary>
		/// Only towers have an id here; podiums use -1, giving the snapshot key "Podium:-1".
		/// </summary>
		private static int GetSourceMassingId(Massing massing)
		{
			return massing is TowerMassing tower ? tower.Id : -1;
		}

		/// <summary>
		/// Any massing that is not a podium goes on the tower layer.
		/// </summary>
		private static int GetExportLayerIndex(Massing massing)
		{
			return massing is PodiumMassing
				? GarriZoPlugin.Instance.LayerUtils.MassingPodiumLayer.Index
				: GarriZoPlugin.Instance.LayerUtils.MassingTowerLayer.Index;
		}

		/// <summary>
		/// Records title, visibility and style data for managed zones under "Kind:MassingId" keys,
		/// compared without regard to case, e.g. "Tower:2". Unlinked zones are skipped, and a later
		/// zone with the same key overwrites an earlier one.
		/// </summary>
		private Dictionary<string, ManagedZoneStateSnapshot> CaptureManagedZoneStates(IEnumerable<FacadeZoneView> zoneViews)
		{
			var preservedStates = new Dictionary<string, ManagedZoneStateSnapshot>(StringComparer.OrdinalIgnoreCase);
			if (zoneViews is null) return preservedStates;

			foreach (var zoneView in zoneViews)
			{
				var zone = zoneView?.Model;
				var link = zone?.ManagedExportLink;
				if (zone is null || link is null || !link.IsManaged) continue;

				var key = GetManagedZoneStateKey(link.SourceKind, link.SourceMassingId);
				if (string.IsNullOrWhiteSpace(key)) continue;

				preservedStates[key] = new ManagedZoneStateSnapshot
				{
					Title = zone.Name,
					IsVisible = zone.IsVisible,
					StyleData = FacadeOperationFactory.FacadeZoneToStyleData(zone),
				};
			}
			return preservedStates;
		}

		/// <summary>
		/// Builds the same key from the massing; returns null when no snapshot was captured for it.
		/// </summary>
		private static ManagedZoneStateSnapshot GetManagedZoneStateSnapshot(
			Dictionary<string, ManagedZoneStateSnapshot> preservedStates,
			Massing massing)
		{
			if (preservedStates is null || massing is null) return null;
			var key = GetManagedZoneStateKey(GetSourceKind(massing), GetSourceMassingId(massing));
			preservedStates.TryGetValue(key, out var snapshot);
			return snapshot;
		}

		private static string GetManagedZoneStateKey(FacadeManagedExportSourceKind sourceKind, int sourceMassingId)
		{
			return string.Format("{0}:{1}", sourceKind, sourceMassingId);
		}

		/// <summary>
		/// Restores a snapshot onto a rebuilt zone. A blank title is not applied, visibility always
		/// is. Style data is queued as a fire-and-forget ActionRunner task when called from a
		/// background execution context with a runner available, and the method returns early;
		/// otherwise the method blocks on the style task.
		/// </summary>
		private static void ApplyManagedZoneState(FacadeZoneView zoneView, ManagedZoneStateSnapshot snapshot)
		{
			if (zoneView?.Model is null || snapshot is null) return;

			if (!string.IsNullOrWhiteSpace(snapshot.Title))
			{
				zoneView.Model.Name = snapshot.Title;
				if (zoneView.Section is not null)
				{
					zoneView.Section.Title = snapshot.Title;
					if (zoneView.Section.TitleTextBox is not null)
						zoneView.Section.TitleTextBox.Text = snapshot.Title;
				}
			}

			zoneView.Model.IsVisible = snapshot.IsVisible;
			zoneView.Section?.UpdateStatusFromModel();

			if (snapshot.StyleData is not null)
			{
                if (ActionRunner.IsBackgroundExecutionContext)
                {
                    var ar = GarriZoPlugin.Instance?.ActionRunner;
                    if (ar != null)
                    {
                        ForgetHelper.Forget(ar.RunAsync(
                            "BuildingMassingView.ApplyManagedZoneState",
                            async () =>
                            {
                                await zoneView.ApplyCompositeFacadeData(snapshot.StyleData, false, false)
                                              .ConfigureAwait(true);
                            },
                            ActionRunOptionPresets.OtherNoUserError()
                        ), "BuildingMassingView.ApplyManagedZoneState");
                        return;
                    }
                }

                zoneView.ApplyCompositeFacadeData(snapshot.StyleData, false, false)
                        .GetAwaiter().GetResult();
            }
        }

		/// <summary>
		/// Empties a facade building. Lists are copied first because the removals below change
		/// them. Views go through RemoveFacadeZones; zone models left over without views are then
		/// cleaned: managed input objects deleted, link state dropped, purges queued and the
		/// preview updated. Status, issue colour and text are refreshed and the building link is
		/// re-stamped.
		/// </summary>
		private static void ClearFacadeBuildingZones(BuildingFacadeView buildingView)
		{
			if (buildingView?.Model is null) return;

			var zoneViews = buildingView.FacadeZoneViews is null
				? new List<FacadeZoneView>()
				: new List<FacadeZoneView>(buildingView.FacadeZoneViews);
			if (zoneViews.Count > 0)
			{
				RemoveFacadeZones(buildingView, zoneViews);
			}

			var zones = buildingView.Model.FacadeZones is null
				? new List<FacadeZone>()
				: new List<FacadeZone>(buildingView.Model.FacadeZones);
			if (zones.Count > 0)
			{
				var managedInputGuids = new HashSet<Guid>();
				for (int i = 0; i < zones.Count; i++)
				{
					var zone = zones[i];
					if (zone is null) continue;
					CollectManagedExportInputGuids(zone, managedInputGuids);
					GarriZoPlugin.Instance.FacadeDesigner.RemoveZoneLinkState(zone);
					LayerUtils.EnqueueFacadePurgeForZone(GarriZoPlugin.Instance?.CurrentDocument, zone);
				}
				buildingView.Model.FacadeZones.Clear();
				DeleteManagedExportInputObjects(managedInputGuids);
				GarriZoPlugin.Instance.FacadeDesigner.ApplyPreviewDelta(null, zones, false);
			}

			buildingView.FacadeZoneViews?.Clear();
			buildingView.Model?.ComputeHasIssue();
			buildingView.Section?.UpdateStatusFromModel();
			buildingView.RefreshIssueIndicatorColor();
			buildingView.Section?.MarkContentDirty();
			LayerUtils.FlushPendingFacadePurgesWithPromptAsync(
				GarriZoPlugin.Instance?.CurrentDocument,
				"Purging zone blocks",
				null,
				true);
			GarriZoPlugin.Instance?.FacadeDesigner?.UpdateText();
			// Keeps the current managed flag and, since no id is passed, keeps the previous source
			// building id.
			SetBuildingManagedExportLink(buildingView.Model, buildingView.Model?.ManagedExportLink?.IsManaged == true);
		}

		/// <summary>
		/// Removes only views actually present in the building. For each, managed input GUIDs are
		/// collected, link state dropped and view and model removed from their lists. Then inputs
		/// are deleted, status refreshed, purges queued, the preview updated, and only after that
		/// are the views torn down and the purges flushed.
		/// </summary>
		private static void RemoveFacadeZones(BuildingFacadeView buildingView, IEnumerable<FacadeZoneView> zoneViews)
		{
			if (buildingView?.FacadeZoneViews is null || zoneViews is null) return;

			var removedViews = new List<FacadeZoneView>();
			var removedModels = new List<FacadeZone>();
			var managedInputGuids = new HashSet<Guid>();
			foreach (var zoneView in zoneViews)
			{
				if (zoneView?.Model is null) continue;
				if (!buildingView.FacadeZoneViews.Contains(zoneView)) continue;

				CollectManagedExportInputGuids(zoneView.Model, managedInputGuids);
				GarriZoPlugin.Instance.FacadeDesigner.RemoveZoneLinkState(zoneView.Model);
				buildingView.FacadeZoneViews.Remove(zoneView);
				buildingView.Model?.FacadeZones?.Remove(zoneView.Model);
				removedViews.Add(zoneView);
				removedModels.Add(zoneView.Model);
			}

			// Nothing matched, so no deletion, refresh or purge takes place.
			if (removedModels.Count == 0) return;

			DeleteManagedExportInputObjects(managedInputGuids);
			buildingView.Model?.ComputeHasIssue();
			buildingView.Section?.UpdateStatusFromModel();
			buildingView.RefreshIssueIndicatorColor();
			buildingView.Section?.MarkContentDirty();

			for (int i = 0; i < removedModels.Count; i++)
			{
				LayerUtils.EnqueueFacadePurgeForZone(GarriZoPlugin.Instance?.CurrentDocument, removedModels[i]);
			}

			GarriZoPlugin.Instance.FacadeDesigner.ApplyPreviewDelta(null, removedModels, false);

			for (int i = 0; i < removedViews.Count; i++)
			{
				removedViews[i]?.TearDown();
			}

			LayerUtils.FlushPendingFacadePurgesWithPromptAsync(
				GarriZoPlugin.Instance?.CurrentDocument,
				"Purging zone blocks",
				null,
				true);
			GarriZoPlugin.Instance?.FacadeDesigner?.UpdateText();
		}

		/// <summary>
		/// Zones without an active managed link contribute no GUIDs, so their input objects are not
		/// deleted by this code; Guid.Empty entries are skipped and duplicates collapse in the set.
		/// </summary>
		private static void CollectManagedExportInputGuids(FacadeZone zone, HashSet<Guid> guids)
		{
			if (zone is null || zone.ManagedExportLink?.IsManaged != true || guids is null)
			{
				return;
			}

			var inputGuids = zone.InputBrepGuids;
			if (inputGuids is null || inputGuids.Count == 0)
			{
				return;
			}

			for (int i = 0; i < inputGuids.Count; i++)
			{
				var guid = inputGuids[i];
				if (guid == Guid.Empty) continue;
				guids.Add(guid);
			}
		}

		/// <summary>
		/// Tries Delete by id, then by object with the further flag if the object is still found.
		/// An object counts as removed only if FindId returns null afterwards. Errors are swallowed
		/// per GUID, and the views are redrawn only when something was removed.
		/// </summary>
		private static void DeleteManagedExportInputObjects(HashSet<Guid> guids)
		{
			var doc = GarriZoPlugin.Instance?.CurrentDocument;
			if (doc is null || guids is null || guids.Count == 0) return;

			bool removedAny = false;
			foreach (var guid in guids)
			{
				try
				{
					if (guid == Guid.Empty) continue;
					var obj = doc.Objects.FindId(guid);
					if (obj is null) continue;

					bool deleted = doc.Objects.Delete(guid, true);
					if (!deleted && doc.Objects.FindId(guid) is not null)
					{
						deleted = doc.Objects.Delete(obj, true, true);
					}

					if (deleted && doc.Objects.FindId(guid) is null)
					{
						removedAny = true;
					}
				}
				catch
				{
				}
			}

			if (removedAny)
			{
				doc.Views.Redraw();
			}
		}

		/// <summary>
		/// Facade buildings whose active link is of kind Building and points at this building's id.
		/// </summary>
		private List<BuildingFacadeView> GetManagedFacadeBuildingViews()
		{
			var matches = new List<BuildingFacadeView>();
			var buildingViews = GarriZoPlugin.Instance?.FacadeDesigner?.BuildingFacadeViews;
			if (buildingViews is null) return matches;

			for (int i = 0; i < buildingViews.Count; i++)
			{
				var buildingView = buildingViews[i];
				var link = buildingView?.Model?.ManagedExportLink;
				if (link is null || !link.IsManaged) continue;
				if (link.SourceKind != FacadeManagedExportSourceKind.Building) continue;
				if (link.SourceBuildingId != Model.Id) continue;
				matches.Add(buildingView);
			}
			return matches;
		}

		/// <summary>
		/// Scans every facade building's zones for active links to this building with matching kind
		/// and massing id; a podium matches on kind Podium with id -1.
		/// </summary>
		private List<FacadeZoneView> GetManagedFacadeZoneViewsForMassing(Massing massing)
		{
			var matches = new List<FacadeZoneView>();
			if (massing is null) return matches;

			var buildingViews = GarriZoPlugin.Instance?.FacadeDesigner?.BuildingFacadeViews;
			if (buildingViews is null) return matches;

			var kind = GetSourceKind(massing);
			int sourceMassingId = GetSourceMassingId(massing);
			for (int i = 0; i < buildingViews.Count; i++)
			{
				var zoneViews = buildingViews[i]?.FacadeZoneViews;
				if (zoneViews is null) continue;
				for (int j = 0; j < zoneViews.Count; j++)
				{
					var zoneView = zoneViews[j];
					var link = zoneView?.Model?.ManagedExportLink;
					if (link is null || !link.IsManaged) continue;
					if (link.SourceBuildingId != Model.Id) continue;
					if (link.SourceKind != kind) continue;
					if (link.SourceMassingId != sourceMassingId) continue;
					matches.Add(zoneView);
				}
			}
			return matches;
		}

		/// <summary>
		/// Rebuilds the affected sections and the building list on the UI thread, runs facade
		/// operations, then saves state and selects tab index 1 on the UI thread, and finally
		/// refreshes every update button.
		/// </summary>
		private static async Task FinalizeManagedFacadeUpdateAsync(
			IReadOnlyList<BuildingFacadeView> affectedBuildings,
			RhinoDoc doc)
		{
			await FormUiHelpers.InvokeOnUiThreadAsync(() =>
			{
				if (affectedBuildings is not null)
				{
					for (int i = 0; i < affectedBuildings.Count; i++)
					{
						var buildingView = affectedBuildings[i];
						buildingView?.Section?.MarkContentDirty();
						buildingView?.Section?.Rebuild();
					}
				}
				GarriZoPlugin.Instance?.FacadeForm?.RebuildBuildingListOnly();
				return 0;
			}).ConfigureAwait(false);

			await FacadeActionRunHelpers.RunPerformOperationsAsync(
				"FacadeDesigner.PerformOperations.ManagedExportUpdate",
				true,
				true,
				false,
				new Dictionary<string, object>
				{
					["ReproScope"] = "MassingManagedFacadeUpdate",
				}).ConfigureAwait(false);

			await FormUiHelpers.InvokeOnUiThreadAsync(() =>
			{
				GarriZoPlugin.Instance.SaveStateToDocument();
				if (GarriZoPlugin.Instance?.UnifiedMassingPanel is UnifiedForm unifiedForm &&
				    unifiedForm.Tabs is not null &&
				    unifiedForm.Tabs.SelectedIndex != 1)
				{
					unifiedForm.Tabs.SelectedIndex = 1;
				}
				return 0;
			}).ConfigureAwait(false);

			RefreshAllManagedFacadeUpdateButtons();
		}

		/// <summary>
		/// Queues a full non-deferred export on the compute queue; the cancellation token is not
		/// passed on, and RejectIfQueuedOrRunning ignores repeated clicks while one export is
		/// pending.
		/// </summary>
		private void OnDesignFacadeClick(object sender, EventArgs e)
		{
			if (IsViewTornDown) return;
			var launchContext = new Dictionary<string, object>
			{
				["ReproScope"] = "MassingExportButtonClick",
				["BuildingName"] = Model?.Name ?? string.Empty,
			};
			ForgetHelper.Forget(
				MassingActionRunHelpers.EnqueueMassingComputeMutationAsync(
					"BuildingMassingView.ExportToFacade",
					MassingActionRunHelpers.BuildMassingViewActionKey("ExportToFacade", Model?.Name, "Building"),
					DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
					token => ExportToFacade(false),
					true,
					launchContext),
				"BuildingMassingView.ExportToFacade");
		}

		private void OnUpdateFacadeClick(object sender, EventArgs e)
		{
			if (IsViewTornDown) return;
			ForgetHelper.Forget(
				MassingActionRunHelpers.EnqueueMassingComputeMutationAsync(
					"BuildingMassingView.UpdateManagedFacade",
					MassingActionRunHelpers.BuildMassingViewActionKey("UpdateManagedFacade", Model?.Name, "Building"),
					DocumentActionDuplicatePolicy.RejectIfQueuedOrRunning,
					token => UpdateManagedFacadeAsync(),
					true,
					new Dictionary<string, object>
					{
						["ReproScope"] = "MassingManagedFacadeUpdate",
						["BuildingName"] = Model?.Name ?? string.Empty,
					}),
				"BuildingMassingView.UpdateManagedFacade");
		}

		/// <summary>
		/// Finalizes immediately after rebuilding.
		/// </summary>
		public async Task UpdateManagedFacadeAsync()
		{
			await UpdateManagedFacadeAsyncCore(deferFinalize: false, sharedAffectedBuildings: null).ConfigureAwait(false);
		}

		/// <summary>
		/// Leaves finalization to the caller, who collects affected buildings across calls in the
		/// shared set and passes them to FinalizeManagedFacadeUpdatesBatchAsync once.
		/// </summary>
		public async Task UpdateManagedFacadeAsyncDeferred(ISet<BuildingFacadeView> sharedAffectedBuildings)
		{
			await UpdateManagedFacadeAsyncCore(deferFinalize: true, sharedAffectedBuildings).ConfigureAwait(false);
		}

		/// <summary>
		/// Expected on a background thread. Each facade building linked to this building is emptied
		/// on the UI thread and then refilled with zones for the current podium and towers,
		/// restoring captured zone state. Returns early with no document or no linked building.
		/// </summary>
		private async Task UpdateManagedFacadeAsyncCore(bool deferFinalize, ISet<BuildingFacadeView> sharedAffectedBuildings)
		{
			ThreadSeparationGuard.ExpectBackground("BuildingMassingView.UpdateManagedFacadeAsync");
			var doc = GarriZoPlugin.Instance?.CurrentDocument;
			if (doc is null) return;

			var managedFacadeBuildings = GetManagedFacadeBuildingViews();
			if (managedFacadeBuildings.Count == 0)
			{
				return;
			}

			for (int i = 0; i < managedFacadeBuildings.Count; i++)
			{
				// State must be captured before the clear, which tears down the zone views it
				// reads.
				var preservedStates = CaptureManagedZoneStates(managedFacadeBuildings[i]?.FacadeZoneViews);
				await FormUiHelpers.InvokeOnUiThreadAsync(() =>
				{
					ClearFacadeBuildingZones(managedFacadeBuildings[i]);
					return 0;
				}).ConfigureAwait(false);
				await AddManagedZonesToFacadeBuildingAsync(managedFacadeBuildings[i], doc, preservedStates).ConfigureAwait(false);
			}

			// Only buildings that exist are added to the caller's set, which is left alone when
			// null.
			if (sharedAffectedBuildings is not null)
			{
				for (int i = 0; i < managedFacadeBuildings.Count; i++)
				{
					var buildingView = managedFacadeBuildings[i];
					if (buildingView is not null)
						sharedAffectedBuildings.Add(buildingView);
				}
			}

			if (!deferFinalize)
				await FinalizeManagedFacadeUpdateAsync(managedFacadeBuildings, doc).ConfigureAwait(false);
		}

		public async Task UpdateManagedFacadeForMassingAsync(Massing massing)
		{
			await UpdateManagedFacadeForMassingAsyncCore(massing, deferFinalize: false, sharedAffectedBuildings: null).ConfigureAwait(false);
		}

		public async Task UpdateManagedFacadeForMassingAsyncDeferred(Massing massing, ISet<BuildingFacadeView> sharedAffectedBuildings)
		{
			await UpdateManagedFacadeForMassingAsyncCore(massing, deferFinalize: true, sharedAffectedBuildings).ConfigureAwait(false);
		}

		/// <summary>
		/// Rebuilds only the zones linked to one massing. Affected buildings are recorded in
		/// first-seen order with the index of their first matching zone, state is captured, each
		/// zone is removed on the UI thread and a new one is inserted per building. E.g. a zone at
		/// index 2 is replaced at index 2; a building without a recorded index gets 0 from
		/// TryGetValue.
		/// </summary>
		private async Task UpdateManagedFacadeForMassingAsyncCore(
			Massing massing,
			bool deferFinalize,
			ISet<BuildingFacadeView> sharedAffectedBuildings)
		{
			ThreadSeparationGuard.ExpectBackground("BuildingMassingView.UpdateManagedFacadeForMassingAsync");
			if (massing is null) return;
			var doc = GarriZoPlugin.Instance?.CurrentDocument;
			if (doc is null) return;

			var matchingZones = GetManagedFacadeZoneViewsForMassing(massing);
			if (matchingZones.Count == 0)
			{
				return;
			}

			var affectedBuildings = new List<BuildingFacadeView>();
			var insertIndicesByBuilding = new Dictionary<BuildingFacadeView, int>();
			for (int i = 0; i < matchingZones.Count; i++)
			{
				var zoneView = matchingZones[i];
				var building = zoneView?.BuildingView;
				if (building is null || affectedBuildings.Contains(building)) continue;
				affectedBuildings.Add(building);
				int index = building.FacadeZoneViews?.IndexOf(zoneView) ?? -1;
				if (index >= 0) insertIndicesByBuilding[building] = index;
			}

			var preservedStates = CaptureManagedZoneStates(matchingZones);

			for (int i = 0; i < matchingZones.Count; i++)
			{
				var zoneView = matchingZones[i];
				if (zoneView is not null)
				{
					await FormUiHelpers.InvokeOnUiThreadAsync(() =>
					{
						RemoveFacadeZones(zoneView.BuildingView, new[] { zoneView });
						return 0;
					}).ConfigureAwait(false);
				}
			}

			for (int i = 0; i < affectedBuildings.Count; i++)
			{
				insertIndicesByBuilding.TryGetValue(affectedBuildings[i], out int insertIndex);
				await AddManagedZoneToFacadeBuildingAsync(
					affectedBuildings[i],
					massing,
					doc,
					preservedStates,
					insertIndex).ConfigureAwait(false);
			}

			if (sharedAffectedBuildings is not null)
			{
				for (int i = 0; i < affectedBuildings.Count; i++)
				{
					var building = affectedBuildings[i];
					if (building is not null)
						sharedAffectedBuildings.Add(building);
				}
			}

			if (!deferFinalize)
				await FinalizeManagedFacadeUpdateAsync(affectedBuildings, doc).ConfigureAwait(false);
		}

		/// <summary>
		/// Public static entry for the batch finalize after several deferred updates.
		/// </summary>
		public static async Task FinalizeManagedFacadeUpdatesBatchAsync(
			IReadOnlyList<BuildingFacadeView> affectedBuildings,
			RhinoDoc doc)
		{
			await FinalizeManagedFacadeUpdateAsync(affectedBuildings, doc).ConfigureAwait(false);
		}

		/// <summary>
		/// Re-stamps the building link to this building, then adds one managed zone for the podium
		/// and one per tower, without an insert index, restoring snapshots by key.
		/// </summary>
		private async Task AddManagedZonesToFacadeBuildingAsync(
			BuildingFacadeView facadeBuilding,
			RhinoDoc doc,
			Dictionary<string, ManagedZoneStateSnapshot> preservedStates)
		{
			if (facadeBuilding is null || doc is null) return;
			SetBuildingManagedExportLink(facadeBuilding.Model, true, Model?.Id ?? -1);
			if (PodiumMassingView?.Model is not null)
			{
				await AddManagedZoneToFacadeBuildingAsync(
					facadeBuilding,
					PodiumMassingView.Model,
					doc,
					preservedStates).ConfigureAwait(false);
			}

			foreach (var tower in EnumerateTowerViews())
			{
				var towerModel = tower.Model;
				if (towerModel is null) continue;
				await AddManagedZoneToFacadeBuildingAsync(facadeBuilding, towerModel, doc, preservedStates).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Collapses on the calling thread, discarding the merged count, then adds the breps in one
		/// UI call, each with its own retry counter, and in a second UI call creates the zone. The
		/// snapshot is applied after the massing name, so a preserved title wins.
		/// </summary>
		private async Task AddManagedZoneToFacadeBuildingAsync(
			BuildingFacadeView facadeBuilding,
			Massing massing,
			RhinoDoc doc,
			Dictionary<string, ManagedZoneStateSnapshot> preservedStates,
			int insertIndex = -1)
		{
			if (facadeBuilding is null || massing is null || doc is null) return;

			var breps = CollapseFloorBrepsForFacadeExport(massing, massing.GetEffectiveFloorBrepsForOutput(), doc, out _);
			var guids = new List<Guid>(breps.Count);
			var attrs = new ObjectAttributes
			{
				LayerIndex = GetExportLayerIndex(massing),
			};

			await FormUiHelpers.InvokeOnUiThreadAsync(() =>
			{
				for (int i = 0; i < breps.Count; i++)
				{
					var b = breps[i];
					int retry = 0;
					var guid = AddBrepForFacadeExport(doc, b, attrs, ref retry);
					guids.Add(guid);
				}
				return 0;
			}).ConfigureAwait(false);

			await FormUiHelpers.InvokeOnUiThreadAsync(() =>
			{
				var zoneView = facadeBuilding.AddFacadeZone(breps, guids, false, insertIndex);
				ApplyExportedZoneName(zoneView, massing.Name);
				SetZoneManagedExportLink(zoneView?.Model, massing);
				ApplyManagedZoneState(zoneView, GetManagedZoneStateSnapshot(preservedStates, massing));
				return 0;
			}).ConfigureAwait(false);
		}

		/// <summary>
		/// Pairs an add button with its click handler so the exact delegate can be unsubscribed
		/// later.
		/// </summary>
		private sealed class ButtonHook
		{
			public Button Button;
			public EventHandler<EventArgs> ClickHandler;
		}

		/// <summary>
		/// Subscribes to queue changes at most once, guarded by the handler field, then refreshes
		/// the remove button to show the current state.
		/// </summary>
		private void HookQueueFeedback()
		{
			if (_queueFeedbackChangedHandler != null)
			{
				return;
			}

			_queueFeedbackChangedHandler = OnQueueFeedbackChanged;
			var queue = GarriZoPlugin.Instance?.DocumentActionQueue;
			if (queue is not null)
			{
				queue.Changed += _queueFeedbackChangedHandler;
			}

			RefreshRemoveButtonQueueFeedback();
		}

		private void UnhookQueueFeedback()
		{
			var queue = GarriZoPlugin.Instance?.DocumentActionQueue;
			if (queue is not null && _queueFeedbackChangedHandler is not null)
			{
				queue.Changed -= _queueFeedbackChangedHandler;
			}
			_queueFeedbackChangedHandler = null;
		}

		/// <summary>
		/// Queue change events are answered by posting the refresh asynchronously to the Eto
		/// application thread.
		/// </summary>
		private void OnQueueFeedbackChanged(object sender, EventArgs e)
		{
			Application.Instance?.AsyncInvoke(() => RefreshRemoveButtonQueueFeedback());
		}

		/// <summary>
		/// Busy glyph and disabled button while the delete key is active in the queue; idle glyph
		/// and enabled otherwise. Does nothing once torn down or without a remove button.
		/// </summary>
		private void RefreshRemoveButtonQueueFeedback()
		{
			if (IsViewTornDown || Section?.RemoveButton is null)
			{
				return;
			}

			if (DocumentActionQueueFeedbackHelpers.TryGetActiveState(GetRemoveActionKey(), out var _))
			{
				Section.RemoveButton.Text = RemoveBuildingBusyText;
				Section.RemoveButton.Enabled = false;
				return;
			}

			Section.RemoveButton.Text = RemoveBuildingIdleText;
			Section.RemoveButton.Enabled = true;
		}

		/// <summary>
		/// The "Delete" key; RemoveAction enqueues with this key and the feedback check looks it
		/// up.
		/// </summary>
		private string GetRemoveActionKey()
		{
			return BuildBuildingActionKey("Delete");
		}

		/// <summary>
		/// User-string key under which CollapseFloorBrepsForFacadeExport reads and writes the floor
		/// id on breps.
		/// </summary>
		private static readonly string FloorIdUserStringKey = "GarriZo.FloorId";

		/// <summary>
		/// State of a managed zone kept across a rebuild: title, visibility and composite style
		/// data.
		/// </summary>
		private sealed class ManagedZoneStateSnapshot
		{
			public string Title;
			public bool IsVisible;
			public FacadeZoneStyleData StyleData;
		}

		/// <summary>
		/// Counters and timings filled by ExportFacadeZonesNonDeferredAsync; tower values are
		/// summed across towers.
		/// </summary>
		private sealed class NonDeferredExportStats
		{
			public long AddPodiumDocObjectsMs;
			public long AddPodiumZoneMs;
			public long AddTowerDocObjectsMs;
			public long AddTowerZoneMs;
			public int AddedDocBreps;
			public int PodiumBrepsCount;
			public int TowerBrepsCount;
			public int TowerZoneCount;
			public int AddBrepRetryCount;
			public int PodiumMergedAwayCount;
			public int TowerMergedAwayCount;
		}
	}
}
