/*
 * Base for views that host a DynamicUISection for a single model. CreateSection passes the remove,
 * expand and visibility hover handlers inherited from HighlightableViewBase into the section. The
 * other helpers change the model or the section state, call Section.Rebuild, and may then run a
 * caller callback. CreateSection only returns the section, so a derived class must assign Section
 * itself. Until it does, every helper silently does nothing. Teardown is meant to go through
 * BeginTearDown first and then TearDownSectionAndModel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GarriZo.Core;
using GarriZo.Facade;
using GarriZo.UI;
using GarriZo.Visualization;
using Eto.Forms;

namespace GarriZo.Rh
{
    /// <summary>
    /// Shared host wiring for entity <see cref="DynamicUISection"/> hosts.
    /// </summary>
    public abstract class EntitySectionViewBase<TModel> : HighlightableViewBase
        where TModel : GarriZoBase
    {
        /// <summary>
        /// Set by the constructor and set to null by TearDownSectionAndModel, so the helpers check
        /// it for null.
        /// </summary>
        public TModel Model { get; protected set; }
        /// <summary>
        /// Stays null until a derived class stores the result of CreateSection, and becomes null
        /// again after teardown.
        /// </summary>
        public DynamicUISection Section { get; protected set; }
        protected bool IsViewTornDown { get; private set; }

        protected EntitySectionViewBase(TModel model, string scope, Func<BrepPreviewConduit> getConduit)
            : base(model, scope, getConduit)
        {
            Model = model;
        }

        protected DynamicUISection CreateSection(
            Action<StackLayout> buildContents,
            Func<Task> removeAction,
            Action toggleExpanded,
            Action toggleVisibility,
            Action<string> setTitle,
            SectionType sectionType,
            Func<Task> setInputsAction = null,
            Action highlightSetInputs = null,
            Action unHighlightSetInputs = null,
            IEnumerable<Control> extraHeaderControls = null,
            bool initiallyExpanded = true)
        {
            // The three set-inputs delegates default to a completed task and empty actions, so the
            // section never gets null for them. To show a viewport cue for set-inputs, a caller
            // must pass HighlightSetInputs and UnHighlightSetInputs explicitly.
            return new DynamicUISection(
                Model,
                buildContents,
                removeAction,
                HighlightRemove,
                UnHighlightRemove,
                toggleExpanded,
                HighlightExpand,
                UnHighlightExpand,
                toggleVisibility,
                HighlightVisibility,
                UnHighlightVisibility,
                setInputsAction ?? (() => Task.CompletedTask),
                highlightSetInputs ?? (() => {}),
                unHighlightSetInputs ?? (() => {}),
                setTitle,
                sectionType,
                extraHeaderControls,
                initiallyExpanded);
        }

        protected void ToggleSectionExpanded()
        {
            if (Section == null) return;
            // Flips the stored state and then rebuilds, so the section's layout matches the new
            // state.
            Section.IsExpanded = !Section.IsExpanded;
            Section.Rebuild();
        }

        protected void SetSectionExpanded(bool expanded)
        {
            if (Section == null) return;
            Section.IsExpanded = expanded;
            Section.Rebuild();
        }

        protected void ToggleVisibilityAndRebuild(Action onUpdated)
        {
            if (Model == null || Section == null) return;

            // Flips first, then rebuilds, then calls onUpdated, so the callback sees both the
            // updated model and the updated UI.
            Model.IsVisible = !Model.IsVisible;
            Section.Rebuild();
            onUpdated?.Invoke();
        }

        protected void SetVisibilityAndRebuild(bool visible, Action onUpdated, bool onlyIfChanged = false)
        {
            if (Model == null || Section == null) return;
            // With onlyIfChanged, an unchanged value skips both the rebuild and the callback. For
            // example, visible=true on an already visible model returns here.
            if (onlyIfChanged && Model.IsVisible == visible) return;

            Model.IsVisible = visible;
            Section.Rebuild();
            onUpdated?.Invoke();
        }

        protected void ApplySectionTitle(string title)
        {
            if (Section == null || Model == null) return;

            Section.Title = title;
            // Keeps the editable title box, the section title and Model.Name in sync. The text box
            // is optional and is skipped when null.
            if (Section.TitleTextBox != null) Section.TitleTextBox.Text = title;
            Model.Name = title;
            Section.Rebuild();
        }

        protected void ApplySectionTitleAndNotify(string title, Action afterApply)
        {
            ApplySectionTitle(title);
            afterApply?.Invoke();
        }

        /// <summary>
        /// Idempotent teardown entry.
        /// Returns false when teardown was already performed.
        /// </summary>
        protected bool BeginTearDown()
        {
            // A second call returns false here, which lets callers avoid running teardown twice.
            if (IsViewTornDown) return false;

            IsViewTornDown = true;
            return true;
        }

        protected void TearDownSectionAndModel(Action tearDownModel)
        {
            // Tears the section down before the model callback. Model is cleared last, so
            // tearDownModel can still read it.
            Section?.TearDown();
            Section = null;
            tearDownModel?.Invoke();
            Model = null;
        }
    }
}
