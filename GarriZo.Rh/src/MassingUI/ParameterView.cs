using Eto.Forms;
using GarriZo.Execution;
using GarriZo.Parameter_Interfaces;
using GarriZo.Rh;

namespace GarriZo.MassingUI
{
    /// <summary>
    /// Abstract class of Parameter View, including Value Field and Widgets,
    /// HOW TO USE: Populate the Value Field and Layout it
    /// </summary>
    public abstract class ParameterView
    {
        public IUIParameter Parameter { get; protected set; }
        public bool IsTornDown { get; protected set; }
        readonly System.Collections.Generic.List<System.Action> _teardown = new System.Collections.Generic.List<System.Action>();

        public ParameterView(IUIParameter parameter)
        {
            Parameter = parameter;
        }

        /// <summary>
        /// Null actions are skipped; registered actions run in order on TearDown.
        /// </summary>
        protected void RegisterTeardown(System.Action action)
        {
            if (action != null)
                _teardown.Add(action);
        }

        public void TearDown()
        {
            if (IsTornDown)
                return;

            IsTornDown = true;
            // Each cleanup runs even if an earlier one throws; after teardown the list is empty
            // and Parameter is null.
            for (int i = 0; i < _teardown.Count; i++)
            {
                try { _teardown[i](); } catch { }
            }
            _teardown.Clear();
            Parameter = null;
        }

        /// <summary>
        /// Queues the widget mutation when
        /// <see cref="GarriZo.Rh.ParameterViewRebuildHelpers.ShouldQueueParameterMutation"/>
        /// asks for it; otherwise runs <paramref name="action"/> through the action runner, or directly.
        /// </summary>
        protected bool RunUiGuarded(string actionName, System.Action action, System.Action onBlocked = null, System.Action cleanup = null)
        {
            if (action == null)
                return false;
            // cleanup runs after the body, even when it throws, and stands in for onBlocked when
            // the edit cannot begin.
            if (cleanup != null)
            {
                var body = action;
                action = () => { try { body(); } finally { cleanup(); } };
                onBlocked = onBlocked ?? cleanup;
            }
            // When an edit cannot begin, onBlocked runs (its exceptions swallowed) and false
            // reports that the action did not run.
            if (!ParameterViewRebuildHelpers.TryBeginParameterEdit(actionName, Parameter?.Parent))
            {
                try { onBlocked?.Invoke(); } catch { }
                return false;
            }

            if (ParameterViewRebuildHelpers.ShouldQueueParameterMutation(Parameter?.Parent))
            {
                try { ForgetHelper.Forget(ParameterViewRebuildHelpers.EnqueueParameterUiMutationAsync(actionName, Parameter?.Parent, action), actionName); }
                catch (System.Exception ex) { CrashReporter.TryWriteReport(actionName, ex, ActionRunOptionPresets.EtoUi()); }
                // Returns true once the mutation is queued, before it has run.
                return true;
            }
            var runner = GarriZo.Rh.GarriZoPlugin.Instance?.ActionRunner;
            if (runner != null)
                runner.Run(actionName, action, ActionRunOptionPresets.EtoUi());
            else
            {
                try { action(); }
                catch (System.Exception ex) { CrashReporter.TryWriteReport(actionName, ex, ActionRunOptionPresets.EtoUi()); }
            }
            return true;
        }

        public abstract void BuildContent(StackLayout paramLayout, System.Action<object> rebuildCallback);
    }
}
