using System;
using System.Runtime.InteropServices;

namespace Shared.Proxy;

/// <summary>
/// The native local HTTP proxy (with PAC server and DNS rewriter) of the "shim" library. It carries the
/// traffic through the tunnels that shim_connect opened.
/// </summary>
public static class SdpProxyWrapper
{
    private const string DLLNAME = "shim";

    /// <summary>A control packet (type 250) arrived on the tunnel of the gateway with this id.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

    /// <summary>The tunnel of the gateway with this id was closed.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCloseCallback(long id, IntPtr param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyLogCallback(string message, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyErrorCallback(string message, IntPtr param);

    /// <summary>The proxy serves its PAC script at this URL.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyPacCallback(string pacUrl);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_new")]
    public static extern IntPtr sdp_proxy_new();

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_free")]
    public static extern void sdp_proxy_free(IntPtr proxy);

    /// <summary>Runs the proxy loop until stopped; 0 on a normal stop.</summary>
    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_run")]
    public static extern int sdp_proxy_run(IntPtr proxy);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_stop")]
    public static extern void sdp_proxy_stop(IntPtr proxy);

    /// <summary>Drops all gateways.</summary>
    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_reset")]
    public static extern void sdp_proxy_reset(IntPtr proxy);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_listen_host")]
    public static extern void sdp_proxy_set_listen_host(IntPtr proxy, string host);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_pac_listen_host")]
    public static extern void sdp_proxy_set_pac_listen_host(IntPtr proxy, string host);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_listen_port_range")]
    public static extern void sdp_proxy_set_listen_port_range(IntPtr proxy, ushort port, sbyte count);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_pac_listen_port_range")]
    public static extern void sdp_proxy_set_pac_listen_port_range(IntPtr proxy, ushort port, sbyte count);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_logcallback")]
    public static extern void sdp_proxy_set_logcallback(IntPtr proxy,
        [MarshalAs(UnmanagedType.FunctionPtr)] ProxyLogCallback callback, int level);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_errorcallback")]
    public static extern void sdp_proxy_set_errorcallback(IntPtr proxy,
        [MarshalAs(UnmanagedType.FunctionPtr)] ProxyErrorCallback callback, IntPtr param);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_paccallback")]
    public static extern void sdp_proxy_set_paccallback(IntPtr proxy,
        [MarshalAs(UnmanagedType.FunctionPtr)] ProxyPacCallback callback);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_current_pac_script")]
    public static extern void sdp_proxy_set_current_pac_script(IntPtr proxy, string script);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_update_current_pac_script")]
    public static extern void sdp_proxy_update_current_pac_script(IntPtr proxy, string script);

    /// <summary>Upstream proxy, "host:port".</summary>
    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_set_default_proxy")]
    public static extern void sdp_proxy_set_default_proxy(IntPtr proxy, string hostAndPort);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_noproxy_regexp")]
    public static extern void sdp_proxy_add_noproxy_regexp(IntPtr proxy, string regexp);

    /// <summary>
    /// Registers the tunnel of a site; returns the gateway id used by the routes and the callbacks.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_gateway")]
    public static extern long sdp_proxy_add_gateway(IntPtr proxy, string name, string ip4, string ip6, uint tunnel,
        [MarshalAs(UnmanagedType.FunctionPtr)] VpnCtrlCallback ctrlCallback, IntPtr ctrlParam,
        [MarshalAs(UnmanagedType.FunctionPtr)] VpnCloseCallback closeCallback, IntPtr closeParam);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_del_gateway")]
    public static extern void sdp_proxy_del_gateway(IntPtr proxy, long id);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_route")]
    public static extern void sdp_proxy_add_route(IntPtr proxy, string address, string prefixLength, long id);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_del_route")]
    public static extern void sdp_proxy_del_route(IntPtr proxy, string address, string prefixLength, long id);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_excluded_route")]
    public static extern void sdp_proxy_add_excluded_route(IntPtr proxy, string address, string prefixLength, long id);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_del_excluded_route")]
    public static extern void sdp_proxy_del_excluded_route(IntPtr proxy, string address, string prefixLength, long id);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_dns_server")]
    public static extern void sdp_proxy_add_dns_server(IntPtr proxy, string server);

    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_add_dns_search_domain")]
    public static extern void sdp_proxy_add_dns_search_domain(IntPtr proxy, string domain);

    /// <summary>Both arguments are comma separated lists.</summary>
    [DllImport(DLLNAME, EntryPoint = "sdp_proxy_setup_dns_rewriter")]
    public static extern void sdp_proxy_setup_dns_rewriter(IntPtr proxy, string defaultResolvers, string rewriteDomains);
}
