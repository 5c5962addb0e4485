using Shared.Debug;
using System;
using System.Diagnostics;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
///     Abstraction implementation for how to handle URLs.
/// </summary>
public class WebShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    /// <summary>
    ///     Handle URLs starting with "https://" or "mailto:". Any other URLs will not be handled.
    /// </summary>
    public bool HandleUrl(string url)
    {
        if (!url.StartsWith("https://") && !url.StartsWith("mailto:"))
        {
            return false;
        }

        // Returns true even when no one subscribes.
        WeblinkActivated?.Invoke(url);
        return true;
    }
}

/// <summary>
///     Basic implementation for shortcut handling.
/// </summary>
public class BasicShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    /// <summary>
    ///     Assumes the url is handled if the process can start and that it hasn't exited with non-zero exit code by some fail.
    /// </summary>
    public bool HandleUrl(string url)
    {
        try
        {
            // The shell opens the URL with its default handler, using the user profile as the
            // working directory.
            using var process = Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true, WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) });
            if (process == null)
            {
                return false;
            }

            // Waits up to 300 ms. A process still running counts as handled, as does one that
            // exited with 0. A non-zero exit within the window returns false.
            process.WaitForExit(300);
            return process is not { HasExited: true, ExitCode: not 0 };
        }
        catch (Exception)
        {
            return false;
        }
    }
}

/// <summary>
///     Always approve shortcut and use start it in separate process
/// </summary>
public class AlwaysAcceptShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public bool HandleUrl(string url)
    {
        try
        {
            // Returns true once the start call does not throw, whatever the opened handler does.
            // The process handle is released at once.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true, WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) })?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn($"Shortcut '{url}' failed with error: {ex.Message}");
            return false;
        }
    }
}
