/*
 * Headless tools that keep running until Pause is set true; clearing cookies does nothing.
 */
namespace Shared.Client.App.Interfaces;

public class AlwaysOnHeadlessPlatformTools : IPlatformTools
{
    public bool ShouldIBeRunning => !Pause;
    public void ClearCookies()
    {
        
    }

    public bool Pause { get; set; } = false;
}
