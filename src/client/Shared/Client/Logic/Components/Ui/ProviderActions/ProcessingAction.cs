/*
 * Tracks a busy flag for an action. SubmitWithProcessing sets it before calling Submit, and a
 * state change to Done or Cancelled clears it.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class ProcessingAction : ActionBase, IProcessingAction
{
    public event ProcessingDoneDelegate? OnProcessingDone;
    private bool _processing;

    public bool Processing
    {
        get => _processing;
        set
        {
            // Each assignment of false raises OnProcessingDone, even when the flag was already
            // false. Setting true raises nothing.
            _processing = value;
            if (!_processing)
            {
                OnProcessingDone?.Invoke();
            }
        }
    }

    protected ProcessingAction() : base()
    {
        OnStateChange += HandleStateChanged;
    }

    private void HandleStateChanged(ActionState state)
    {
        if (state is ActionState.Done or ActionState.Cancelled)
        {
            Processing = false;
        }
    }

    protected void SubmitWithProcessing()
    {
        Processing = true;
        Submit();
    }

}
