/*
 * Contract for an action that events report on as its state updates, as input arrives and on
 * cancellation. Its methods move it through Activate, WaitForUserInput, Submit, Cancel and Finish.
 * IProcessingAction is a separate contract that exposes a Processing flag and a done event.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui
{
    public interface IAction
    {
        event System.Action OnStateUpdated;
        event OnUserInputDelegate OnUserInput;
        event OnCancelDelegate OnCancel;
        ActionState State { get; }
        ErrorMessage ErrorMessage { get; set; } // Current error message to show next to the input field.
        ErrorMessage LogoutErrorMessage { get; set; }

        void Activate();

        void Deactivate();

        void Submit();

        void Cancel();

        void Finish();

        void WaitForUserInput();

        void RemoveErrorMessage();
        List<string> GroupIds { get; set; }
    }

    public interface IProcessingAction
    {
        event ProcessingDoneDelegate OnProcessingDone;
        bool Processing { get; }
    }
}
