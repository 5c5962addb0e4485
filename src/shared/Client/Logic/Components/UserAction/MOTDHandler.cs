/*
 * Turns message-of-the-day consumables into at most one pending MessageOfTheDayAction request. A
 * message is skipped if it equals the last one accepted or the settings manager reports it
 * confirmed for its collective. ConsumeAsync replaces any queued action with the same Id, and
 * ProcessAsync removes the request once the action is processed.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

public class MOTDHandler : UserActionLifeCycleHandler
{
  private readonly ISettingsManager _settingsManager;

  /// <summary>
  /// Last message accepted by ConsumeAsync, compared against before consulting settings.
  /// </summary>
  private string? _lastMessage;

  public MOTDHandler(UserActionLifeCycleLogic logic, ISettingsManager settingsManager)
    : base(logic)
  {
    _settingsManager = settingsManager;
  }

  public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
  {
    if (action is not MotdConsumable motdConsumable)
    {
      return Task.CompletedTask;
    }

    if (motdConsumable.Message == _lastMessage || _settingsManager.IsConfirmedMessageOfTheDay(motdConsumable.Collective, motdConsumable.Message))
    {
      Log.Info("Motd already shown. Ignoring.");
      return Task.CompletedTask;
    }

    var motdAction = new MessageOfTheDayAction(motdConsumable.Collective, motdConsumable.Message)
    {
      ShowFullscreen = motdConsumable.ShowFullscreen
    };
    // Removing the queued action with the same Id first keeps a single MOTD request pending.
    if (Logic.GetActionWithLock(motdAction.Id, out var existingAction))
    {
      Logic.RemoveRequest(existingAction);
    }

    // Set before the empty check, so an empty message still clears the queued MOTD and becomes the
    // last message, without requesting anything new.
    _lastMessage = motdConsumable.Message;
    if (!string.IsNullOrEmpty(motdConsumable.Message))
    {
      RequestAction(motdAction, props);
    }

    return Task.CompletedTask;
  }

  public override Task ProcessAsync(IUserAction action)
  {
    if (action is MessageOfTheDayAction motdAction)
    {
      Logic.RemoveRequest(motdAction);
    }

    return Task.CompletedTask;
  }
}
