using System.Runtime.InteropServices;

namespace Shared.Vpn;

/// <summary>
/// Error filled in by the native shim. Native layout: <c>int code; int detail; char message[256];</c>
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode;

    public int Detail;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Message;

    public string ToLogString() => $"Error '{VpnErrorCode}' ({(int)VpnErrorCode}/{Detail}): '{Message}'";
}
