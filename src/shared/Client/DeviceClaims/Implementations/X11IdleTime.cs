using System.Runtime.InteropServices;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// The user's idle time on the X display named by DISPLAY: the MIT-SCREEN-SAVER extension (libXss) of the X server.
/// </summary>
internal static class X11IdleTime
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXss = "libXss.so.1";

    [StructLayout(LayoutKind.Sequential)]
    private struct XScreenSaverInfo
    {
        public nuint Window;
        public int State;
        public int Kind;
        public nuint TilOrSince;
        public nuint Idle; // milliseconds
        public nuint EventMask;
    }

    [DllImport(LibX11)]
    private static extern IntPtr XOpenDisplay(string displayName);

    [DllImport(LibX11)]
    private static extern int XCloseDisplay(IntPtr display);

    [DllImport(LibX11)]
    private static extern nuint XDefaultRootWindow(IntPtr display);

    [DllImport(LibXss)]
    private static extern int XScreenSaverQueryExtension(IntPtr display, out int eventBase, out int errorBase);

    [DllImport(LibXss)]
    private static extern int XScreenSaverQueryInfo(IntPtr display, nuint drawable, out XScreenSaverInfo info);

    /// <summary>Seconds since the last input on the display; 0 when DISPLAY is not set or the display cannot tell.</summary>
    public static int Seconds()
    {
        // Named here: Xlib's own look-up (getenv) does not see what the process set.
        var displayName = Environment.GetEnvironmentVariable("DISPLAY");
        if (string.IsNullOrEmpty(displayName))
        {
            return 0;
        }

        try
        {
            var display = XOpenDisplay(displayName);
            if (display == IntPtr.Zero)
            {
                Log.Debug($"Cannot open the X display '{displayName}' for the idle time.");
                return 0;
            }

            try
            {
                if (XScreenSaverQueryExtension(display, out _, out _) == 0 ||
                    XScreenSaverQueryInfo(display, XDefaultRootWindow(display), out var info) == 0)
                {
                    Log.Debug("The X server has no MIT-SCREEN-SAVER extension: no idle time.");
                    return 0;
                }

                return (int)(info.Idle / 1000);
            }
            finally
            {
                XCloseDisplay(display);
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Debug($"No X libraries for the idle time: {e.Message}");
            return 0;
        }
    }
}
