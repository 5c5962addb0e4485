/*
 * Do-nothing tools: always reports running, ignores writes to Pause and clears no cookies.
 */
namespace Shared.Client.App.Interfaces;

public class NullPlatformTools : IPlatformTools
{
    public virtual void ClearCookies()
    {
        
    }

    public bool ShouldIBeRunning => true;

    public bool Pause
    {
        set { }
    }
}
