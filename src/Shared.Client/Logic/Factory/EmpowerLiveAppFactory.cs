/*
 * Captures a StatusProvider and a web flag once, and passes both into each EmpowerLiveApp it
 * creates for a given text communication channel.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

public class EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb)
{
    public EmpowerLiveApp Create(ITextMessageCommunication communication)
        => new(communication, statusProvider, isWeb);
}
