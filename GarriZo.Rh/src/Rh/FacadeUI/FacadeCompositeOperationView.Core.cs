/*
 * Shows the operations of one section (plate, glazing or offset) of a facade zone as a stack of
 * operation views. The constructor picks the composite operation from the zone model by section
 * type and builds one child view per operation before laying them out. Rebuild requests are
 * debounced on the UI thread and handed to the plugin's action runner, which queues an async
 * per-zone solve followed by a state save. Without a runner, the zone is solved synchronously.
 * TearDown sets a flag that the rebuild and expander-sync paths check, so callbacks arriving after
 * teardown do nothing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarriZo;
using GarriZo.Execution;
using Eto.Drawing;
using Eto.Forms;
using static GarriZo.FacadeUI.FacadeOperationView;
using GarriZo.Facade;
using GarriZo.Facade.Operation_Interfaces;
using GarriZo.FacadeUI;
using GarriZo.Rh;
using GarriZo.UI;
using Newtonsoft.Json;

namespace GarriZo.Rh.FacadeUI
{
    public partial class FacadeCompositeOperationView : CompositeOperationViewBase<GarriZo.FacadeUI.FacadeOperationView>
    {
        public SectionType SectionType { get; }
        public FacadeZoneSubview FacadeZoneSubview { get; private set; }

        public FacadeCompositeOperation CompositeOperation { get; set; }

        private UITooltip _tipMgr = new UITooltip(0.1);
        private GarriZo.Execution.ActionRunOptions _options = new GarriZo.Execution.ActionRunOptions { Source = GarriZo.Execution.ActionCallSource.EtoUI };

        public FacadeCompositeOperationView(FacadeZoneSubview facadeZoneSubview, SectionType sectionType)
        {
            var totalSw = Stopwatch.StartNew();
            Spacing = 4;
            Padding = new Padding(0, 4, 0, 0);
            StackView.Spacing = 4;
            FacadeZoneSubview = facadeZoneSubview;

            // Only Plate, Glazing and Offset select an operation set, and the loop below reads
            // CompositeOperation.Operations, so the section type must be one of these three.
            switch (sectionType)
            {
                case SectionType.Plate:
                    CompositeOperation = facadeZoneSubview.Model.PlateOperations;
                    break;
                case SectionType.Glazing:
                    CompositeOperation = facadeZoneSubview.Model.GlazingOperations;
                    break;
                case SectionType.Offset:
                    CompositeOperation = facadeZoneSubview.Model.OffsetOperations;
                    break;
            }

            SectionType = sectionType;
            var opsSw = Stopwatch.StartNew();
            foreach (var operation in CompositeOperation.Operations)
            {
                OperationViews.Add(new GarriZo.FacadeUI.FacadeOperationView(this, operation, null));
            }
            opsSw.Stop();
            LogOpViewProfile(string.Format(
                "facade_composite_ctor_ops section={0} zone={1} opCount={2} ms={3}",
                SectionType,
                FacadeZoneSubview?.ZoneView?.Model?.Name ?? "<null>",
                CompositeOperation.Operations.Count,
                opsSw.ElapsedMilliseconds));

            var rebuildSw = Stopwatch.StartNew();
            // RebuildDynamicUI lays out from OperationViews, so every child view has to exist
            // before this call, and StackView is added to Items only after it is filled.
            RebuildDynamicUI();
            Items.Add(StackView);
            rebuildSw.Stop();
            totalSw.Stop();
            LogOpViewProfile(string.Format(
                "facade_composite_ctor_end section={0} zone={1} totalMs={2} rebuildMs={3}",
                SectionType,
                FacadeZoneSubview?.ZoneView?.Model?.Name ?? "<null>",
                totalSw.ElapsedMilliseconds,
                rebuildSw.ElapsedMilliseconds));
        }

        private static void LogOpViewProfile(string message)
        {
        }
        protected override Control GetClearButtonOrNull() => null;

        /// <summary>
        /// Each operation view's ErrorBanner is placed beside it as its companion; a null view
        /// yields no companion.
        /// </summary>
        protected override Control GetCompanionControl(GarriZo.FacadeUI.FacadeOperationView view) => view?.ErrorBanner;

        private CancellationTokenSource _rebuildDebounceCts;
        private bool _isSyncingBlockStatsExpanders;
        private bool _isTornDown;
        internal bool IsSyncingBlockStatsExpanders => _isSyncingBlockStatsExpanders;

        public void TearDown()
        {
            // Repeated calls return here, so child views and the tooltip are torn down only once.
            if (_isTornDown)
                return;

            _isTornDown = true;

            // Cancelling the pending debounce keeps a queued rebuild from firing against a view
            // that is being dismantled.
            FormUiHelpers.CancelAndDispose(ref _rebuildDebounceCts);

            if (OperationViews != null)
            {
                for (var i = 0; i < OperationViews.Count; i++)
                {
                    OperationViews[i]?.TearDown();
                }
            }

            UiTeardownHelpers.TryDispose(_tipMgr);
            _tipMgr = null;

            OperationViews.Clear();
            UiTeardownHelpers.TryClearItems(StackView);

            FacadeZoneSubview = null;
            CompositeOperation = null;
        }

        public void RequestRebuildFacade(int debounceMs = 75)
        {
            if (_isTornDown)
                return;

            FormUiHelpers.RequestDebouncedOnUi(
                ref _rebuildDebounceCts,
                debounceMs,
                next =>
                {
                    if (_isTornDown)
                        return;
                    // Each new request replaces _rebuildDebounceCts, so a callback holding an
                    // older token source is stale and exits; only the latest request goes on to
                    // rebuild.
                    if (!ReferenceEquals(_rebuildDebounceCts, next))
                        return;

                    // The field is cleared before the work starts, so a request made during the
                    // rebuild begins a fresh debounce instead of matching this one.
                    _rebuildDebounceCts = null;
                    var runner = GarriZo.Rh.GarriZoPlugin.Instance?.ActionRunner;
                    if (runner == null)
                    {
                        // With no action runner, the zone is solved synchronously on this thread
                        // and the document state is not saved.
                        RebuildFacade();
                        return;
                    }

                    runner.Run("FacadeCompositeOperationView.RequestRebuildFacade", () =>
                    {
                        if (_isTornDown)
                            return;
                        // The returned task is not awaited here; ForgetHelper takes ownership of
                        // it, tagged with this label.
                        GarriZo.Execution.ForgetHelper.Forget(QueueRebuildFacade(), "FacadeCompositeOperationView.RequestRebuildFacade");
                    }, _options ?? GarriZo.Rh.ActionRunOptionPresets.EtoUi());
                },
                "FacadeCompositeOperationView.RequestRebuildFacade.UiDispatch",
                "FacadeCompositeOperationView.RequestRebuildFacade.Debounce");
        }

        private void RebuildFacade()
        {
            FacadeZoneSubview.ZoneView.SolveFacade(true);
        }

        private async Task RebuildFacadeAsync(CancellationToken token)
        {
            var zoneView = FacadeZoneSubview?.ZoneView;
            if (zoneView == null || token.IsCancellationRequested)
                return;
            // Because of ConfigureAwait(false), the state save below may continue off the UI
            // thread.
            await zoneView.SolveFacadeAsync(true, token).ConfigureAwait(false);
            GarriZoPlugin.Instance?.SaveStateToDocument();
        }

        public Task QueueRebuildFacade()
        {
            // The zone key makes the action key specific to this zone. Under CoalesceLatest,
            // repeated rebuilds of one zone are coalesced rather than each running in full.
            var zoneKey = GarriZo.Facade.FacadeDesignerManagedPreviewHelpers.GetZoneKey(FacadeZoneSubview?.Model);
            return FacadeActionRunHelpers.EnqueueFacadeComputeMutationAsync(
                "FacadeCompositeOperationView.RebuildFacade",
                FacadeActionRunHelpers.BuildFacadeZoneActionKey("Rebuild", zoneKey),
                GarriZo.Execution.DocumentActionDuplicatePolicy.CoalesceLatest,
                RebuildFacadeAsync,
                true,
                null);
        }

        internal void SyncBlockStatsExpanders(GarriZo.FacadeUI.FacadeOperationView source, bool expanded)
        {
            if (_isTornDown) return;

            // SetBlockStatsExpanded on a sibling can call back into this method. The flag stops
            // that recursion, and views can read it through IsSyncingBlockStatsExpanders.
            if (_isSyncingBlockStatsExpanders) return;
            if (OperationViews == null || OperationViews.Count == 0) return;

            _isSyncingBlockStatsExpanders = true;
            try
            {
                for (int i = 0; i < OperationViews.Count; i++)
                {
                    var view = OperationViews[i];
                    // The source view already shows the new state, so only the other views are
                    // updated.
                    if (view == null || ReferenceEquals(view, source)) continue;
                    view.SetBlockStatsExpanded(expanded);
                }
            }
            finally
            {
                // The flag is reset in finally, so an exception from one view does not block later
                // syncs.
                _isSyncingBlockStatsExpanders = false;
            }
        }

        public void ClearOps(bool solve)
        {
            // The purge for the zone's output is queued before the views and operations are
            // cleared, while the zone model is still reachable.
            LayerUtils.EnqueueFacadePurgeForZone(
                GarriZoPlugin.Instance?.CurrentDocument,
                FacadeZoneSubview?.Model);

            TearDownViewsAll(op => op?.TearDown());
            OperationViews.Clear();
            // Views are cleared first and then the model's operations, so RebuildDynamicUI lays
            // out an empty list.
            CompositeOperation.Clear();
            RebuildDynamicUI();
            if (solve) RebuildFacade();
        }
    }
}
