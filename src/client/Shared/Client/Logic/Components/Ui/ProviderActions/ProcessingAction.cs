using Shared.Client.Logic.Components.Ui.Collectives;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class ProcessingAction : Action, IProcessingAction
{
    public event ProcessingDoneDelegate? OnProcessingDone;
    private bool _processing;

    public bool Processing
    {
        get => _processing;
        set
        {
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
        if (state is ActionState.Ended or ActionState.Rejected)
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
