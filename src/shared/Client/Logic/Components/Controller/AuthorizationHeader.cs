namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The full value of the HTTP Authorization header, e.g. "Bearer &lt;token&gt;".
/// </summary>
public class AuthorizationHeader(string authorization)
{
    public string Authorization { get; } = authorization;
}
