using System;

namespace Shared.Client.Url;

/// <summary>
/// A profile link that cannot be used, with the text to show to the user.
/// </summary>
public class UrlException : Exception
{
    public string UserFriendlyError { get; }

    public UrlException(string message, string userFriendlyError) : base(message)
    {
        UserFriendlyError = userFriendlyError;
    }
}
