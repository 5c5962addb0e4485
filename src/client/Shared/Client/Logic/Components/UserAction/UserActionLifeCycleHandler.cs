/*
 * Base class for the handlers that UserActionLifeCycleLogic runs over each consumable and each
 * submitted action. The default ConsumeAsync and ProcessAsync do nothing, so a subclass overrides
 * only the stages it handles. RequestAction registers a new action and wires its events:
 * submitting queues it for processing, and finishing or cancelling notifies the end listener. For
 * an id already in the action center, RequestAction only merges options into the existing action.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public abstract class UserActionLifeCycleHandler
    {
        protected readonly UserActionLifeCycleLogic Logic;

        protected UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
        {
            Logic = logic;
        }

        public virtual Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            return Task.CompletedTask;
        }

        public virtual Task ProcessAsync(IUserAction action)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing is shown again when both props and groupIds are null. An empty DisplayName keeps
        /// the current Source, and ids already present are skipped, so merging ["a"] into ["a","b"]
        /// leaves ["a","b"].
        /// </summary>
        private void UpdateConsumableProps(IUserAction action, ConsumableProperties props, List<string> groupIds)
        {
            var triggerShowFullScreenChange = false;
            if (props != null)
            {
                action.ShowFullscreen = props.ShowFullscreen;
                action.Source = string.IsNullOrEmpty(props.DisplayName) ? action.Source : props.DisplayName;
                action.Dismissable = props.Dismissible;
                triggerShowFullScreenChange = true;
            }

            if (groupIds != null)
            {
                foreach (var groupId in groupIds.Where(groupId => !action.GroupIds.Contains(groupId)))
                {
                    action.GroupIds.Add(groupId);
                }

                triggerShowFullScreenChange = true;
            }

            if (!triggerShowFullScreenChange)
            {
                return;
            }

            //trigger a notification for the new props and restore the fullscreen/processing state
            Logic.RequestNewInput(action, action.Processing);

            //reset showFullscreen once the fullscreen request has been shown
            if (props != null && props.ShowFullscreen)
            {
                // This second request uses the default processing flag, so after a fullscreen
                // request Processing ends up false.
                action.ShowFullscreen = false;
                Logic.RequestNewInput(action);
            }
        }

        protected void RequestAction(IUserAction action, ConsumableProperties props)
        {
            // For a known id the incoming action object is dropped: it gets no subscriptions and
            // is not shown, and only its group ids are merged.
            if (Logic.GetActionWithLock(action.Id, out var existingUserAction))
            {
                UpdateConsumableProps(existingUserAction, props, action.GroupIds);
                return;
            }

            //add the consumable properties from backend if they exist
            UpdateConsumableProps(action, props, null);

            //Subscription/Registration of the state updated
            action.OnStateUpdated += () =>
            {
                // UserInputReceived marks the action as processing and queues it for
                // UserActionLifeCycleLogic.ProcessAsync; Done notifies and clears the end
                // listener.
                var state = action.State;
                if (state == ActionState.UserInputReceived)
                {
                    action.Processing = true;
                    Logic.EnqueueAction(action);
                }
                if (state == ActionState.Done)
                {
                    Logic.FinishUserActionListener();
                }
            };
            // Subscription/Registration of Cancel Event
            action.OnCancel += () => { RemoveCancelledAction(action); };
            InitiateAction(action);
        }

        protected virtual void InitiateAction(IUserAction action)
        {
            //this makes the action show up in UI
            Logic.RequestNewInput(action);
        }

        protected void RemoveCancelledAction(IUserAction action)
        {
            // The regex adds a space at each word boundary in the type name, so MOTDAction becomes
            // "MOTD Action".
            Log.Info($"{Regex.Replace(action.GetType().Name, "([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 ")} with message '{action.Message}' has been cancelled by the user.");
            Logic.RemoveRequest(action);
            Logic.FinishUserActionListener();
        }

        protected void ShowSuccessfulFeedback(IUserAction action)
        {
            // The delay is not awaited: the method returns at once, and after 2000 ms a
            // thread-pool continuation removes the action and notifies the end listener. The
            // request here also resets Processing to false.
            action.ShowSuccessfulCheck = true;
            Logic.RequestNewInput(action);
            
            //Show successful feedback for 2000 milliseconds
            Task.Delay(2000).ContinueWith(_ =>
            {
                Logic.RemoveRequest(action);
                Logic.FinishUserActionListener();
            }, TaskScheduler.Default);
        }
    }
}
