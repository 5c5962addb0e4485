using System.Collections.Generic;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AppsContract
{
    public Dictionary<string, AppContract>? Apps { get; set; }
}
