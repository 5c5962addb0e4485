/*
 * Base class for UI actions. It holds an ActionState that starts at WaitingForUserInput and
 * changes only through Finish, Submit, Cancel and WaitForUserInput, each of which goes through the
 * private State setter and so raises events to subscribers. Activate and Deactivate only raise
 * their events, and Deactivate also clears the error message.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui
{
    public abstract class ActionBase : IAction
    {
        private ActionState _state;
        public List<string> GroupIds { get; set; } = new List<string>();

        public event OnStateChangeDelegate OnStateChange;
        public event System.Action OnStateUpdated;
        public event OnActivateDelegate OnActivate;
        public event OnDeactivateDelegate OnDeactivate;
        public event OnUserInputDelegate OnUserInput;
        public event OnCancelDelegate OnCancel;

        public ActionState State
        {
            get => _state;
            // OnStateChange fires before the equality check, so it runs even when the value is
            // unchanged. OnStateUpdated and OnUserInput fire only on a real change, and
            // OnUserInput only when the new state is UserInputReceived.
            private set
            {
                OnStateChange?.Invoke(value);
                if (_state == value)
                {
                    return;
                }

                _state = value;
                OnStateUpdated?.Invoke();
                if (_state == ActionState.UserInputReceived)
                {
                    OnUserInput?.Invoke();
                }
            }
        }

        protected ActionBase()
        {
            _state = ActionState.WaitingForUserInput;
        }

        public ErrorMessage ErrorMessage { get; set; }
        public ErrorMessage LogoutErrorMessage { get; set; }

        public virtual void RemoveErrorMessage()
        {
            ErrorMessage = null;
        }

        public void Finish()
        {
            State = ActionState.Done;
        }

        public void Activate()
        {
            OnActivate?.Invoke();
        }

        public void Deactivate()
        {
            OnDeactivate?.Invoke();
            RemoveErrorMessage();
        }

        public void Submit()
        {
            State = ActionState.UserInputReceived;
        }

        public void Cancel()
        {
            // The state is set first, so OnStateUpdated subscribers already see Cancelled;
            // OnCancel is raised on every call, even when the action is already cancelled.
            State = ActionState.Cancelled;
            OnCancel?.Invoke();
        }

        public void WaitForUserInput()
        {
            State = ActionState.WaitingForUserInput;
        }

        /// <summary>
        /// OnStateChange and OnStateUpdated are not cleared here, so their subscribers stay
        /// attached.
        /// </summary>
        public void ResetEvents()
        {
            OnActivate = null;
            OnDeactivate = null;
            OnCancel = null; //This clears the event handlers on teh cancel button
            OnUserInput = null;
        }
    }
}
