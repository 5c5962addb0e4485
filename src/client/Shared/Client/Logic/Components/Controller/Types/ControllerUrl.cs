using System;
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Address of a controller (https://host[:port], or http:// for a plain-TCP controller) with its SPA settings.
/// </summary>
[method: JsonConstructor]
public class ControllerUrl(Uri url, SpaConfig? spa)
{
    public Uri Url { get; set; } = url;

    public SpaConfig? Spa { get; set; } = spa;

    public override string ToString() => Url.ToString();
}
