/*
 * Describes an update outcome: a bare state, or a completed download ready to install.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public class UpdateClientResult
{
    public UpdateClientState State { get; }
    public StartUpdatingDelegate? StartUpdateAction { get; }
    public string? UpdateLink { get; }
    public bool IsUpgradableGnomeSoftware { get; }

    /// <summary>
    /// This constructor always sets the state to Complete; the other leaves the action and link
    /// null.
    /// </summary>
    public UpdateClientResult(StartUpdatingDelegate startUpdating, string? updateLink, bool isUpgradableGnomeSoftware = false)
    {
        State = UpdateClientState.Complete;
        StartUpdateAction = startUpdating;
        UpdateLink = updateLink;
        IsUpgradableGnomeSoftware = isUpgradableGnomeSoftware;
    }

    public UpdateClientResult(UpdateClientState state)
    {
        State = state;
    }
}
