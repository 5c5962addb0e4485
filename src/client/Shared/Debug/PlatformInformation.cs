/*
 * Reports the running OS as one of three values: Windows, Osx, or Linux for anything else.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Shared.Debug;

public static class PlatformInformation
{
    public static OperatingSystem DetectOs()
    {
        if (System.OperatingSystem.IsWindows())
        {
            return OperatingSystem.Windows;
        }

        return System.OperatingSystem.IsMacOS() ? OperatingSystem.Osx : OperatingSystem.Linux;
    }

    public static string PrintOs()
    {
        // Returns the enum member name, such as "Osx".
        return DetectOs().ToString();
    }

    [DllImport("libc")]
    private static extern int uname(IntPtr buf);
}
