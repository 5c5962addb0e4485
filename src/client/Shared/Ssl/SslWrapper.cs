/*
 * Declares the P/Invoke entry points of the native "shim" library, plus one managed helper that
 * packs connection settings into marshalled structs. The entry points cover the connection
 * lifecycle (connect, read, write, last error, disconnect), key and PKCS#12 helpers, packet
 * compression, a logging callback, the mum mapping calls and a DNS rewrite context. Connections
 * are uint handles returned by shim_connect and passed to the read, write, error and disconnect
 * calls. DNS rewrite contexts are IntPtr values from shim_dns_rewrite_create, used by the request
 * and reply calls and released by shim_dns_rewrite_destroy.
 */
using Shared.Vpn;
using System;
using System.Runtime.InteropServices;

namespace Shared.Ssl;

public static class SslWrapper
{
    /// <summary>
    /// Resolved by the runtime's native library probing, which adds the platform prefix and
    /// extension.
    /// </summary>
    private const string DLLNAME = "shim";

    /// <summary>
    /// Result of shim_mum_enable: 0 is success, and each negative value is a distinct failure kind.
    /// </summary>
    public enum ShimMumResult : int
    {
        OK = 0,
        NO_SYSTEM_DIR = -1,
        NO_DLL = -2,
        BAD_DLL = -3,
        FILTER_INIT = -4,
        UNKNOWN = -99
    }

    public enum ShimLogLevel : int
    {
        NoLog = -1,
        Level1 = 1,
        Level2 = 2
    }

    /// <summary>
    /// The native side calls back through a function pointer, so callers must keep the delegate
    /// referenced while it is registered, or the GC may collect it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void LogCallback(string output);

    /// <summary>
    /// For a string return value, the marshaller copies the native string and frees the native
    /// memory with CoTaskMemFree, so the native side must allocate it in a compatible way.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_pkcs12_create")]
    public static extern string shim_pkcs12_create(string clientCertificate,
        string clientPrivateKey);

    [DllImport(DLLNAME, EntryPoint = "shim_rsa_keygen")]
    public static extern string shim_rsa_keygen(int keySize);

    /// <summary>
    /// Both structs are passed by reference. Their field order must match the native layout,
    /// because structs marshal sequentially by default.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_connect")]
    public static extern uint
        shim_connect_native(ref ConnectArgs args, ref SpaArgs spa,
            out VpnDriverError vpnDriverError);

    /* Connect and return an integer that identifies the connection. */

    public static uint shim_connect(string id,
        string hostname,
        string ip,
        int port,
        int timeout,
        bool tunnel,
        bool dtls,
        bool quic,
        string? clientP12,
        string? caCertificate,
        string spaMode,
        string? spaName,
        string? spaKey,
        string? overrideSrcIp,
        string? clientVersion,
        out VpnDriverError vpnDriverError)
    {
        // Maps the flat parameters onto ConnectArgs. no_crl is always false, and overrideSrcIp
        // travels as realip.
        var args = new ConnectArgs
        {
            id = id,
            hostname = hostname,
            ip = ip,
            port = port,
            timeout = timeout,
            tunnel = tunnel,
            dtls = dtls,
            quic = quic,
            no_crl = false,
            p12 = clientP12,
            ca = caCertificate,
            realip = overrideSrcIp,
            clientVersion = clientVersion,
        };
        var spa = new SpaArgs
        {
            mode = spaMode,
            name = spaName,
            key = spaKey
        };
        
        // SslSocket treats a returned 0 as failure and then reads vpnDriverError.
        return shim_connect_native(ref args, ref spa, out vpnDriverError);
    }

    [DllImport(DLLNAME, EntryPoint = "shim_disconnect")]
    public static extern void shim_disconnect(uint handle);

    [DllImport(DLLNAME, EntryPoint = "shim_get_last_error")]
    public static extern void shim_get_last_error(uint handle, out VpnDriverError error);

    /// <summary>
    /// Unlike shim_read, this takes an int file descriptor rather than a connection handle.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_fd_read")]
    public static extern int
        shim_fd_read(int fd, byte[] buf, int len, int timeout);

    /// <summary>
    /// Returns a byte count. SslSocket treats zero or negative as failure and reads details through
    /// shim_get_last_error.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_read")]
    public static extern int shim_read(uint handle, byte[] buf, int len, int timeout);

    /// <summary>
    /// SslSocket counts any return other than len as a failed write.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_write")]
    public static extern int
        shim_write(uint handle, byte[] buf, int len, int timeout);

    [DllImport(DLLNAME, EntryPoint = "shim_set_log_callback")]
    public static extern void shim_set_log_callback(
        [MarshalAs(UnmanagedType.FunctionPtr)]
        LogCallback callbackPointer, ShimLogLevel logLevel);

    /* The version of the SSL library that is in use */
    [DllImport(DLLNAME, EntryPoint = "shim_get_ssl_version")]
    public static extern string shim_get_ssl_version();

    [DllImport(DLLNAME, EntryPoint = "shim_read_packet")]
    public static extern int shim_read_packet(uint handle, byte[] buf, int len, int timeout);

    /// <summary>
    /// Reads inlen bytes starting at inpos in inbuf and writes into outbuf, whose capacity is
    /// outlen.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_unpack")]
    public static extern int shim_unpack(
        byte compressionAlgorithm,
        byte[] inbuf, int inpos, int inlen,
        byte[] outbuf, int outlen);

    /// <summary>
    /// Counterpart of shim_unpack: the input starts at index 0, and output is written starting at
    /// outpos.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_pack")]
    public static extern int shim_pack(
        byte compressionAlgorithm,
        byte[] inbuf, int inlen,
        byte[] outbuf, int outpos, int outlen);

    [DllImport(DLLNAME, EntryPoint = "shim_log_device")]
    public static extern void shim_log_device(string msg);

    [DllImport(DLLNAME, EntryPoint = "shim_mum_enable")]
    public static extern ShimMumResult shim_mum_enable();

    [DllImport(DLLNAME, EntryPoint = "shim_mum_add_mapping")]
    public static extern int shim_mum_add_mapping(string ip);

    [DllImport(DLLNAME, EntryPoint = "shim_mum_remove_mapping")]
    public static extern int shim_mum_remove_mapping();

    /// <summary>
    /// Returns an opaque context that must later be released with shim_dns_rewrite_destroy.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_create")]
    public static extern IntPtr shim_dns_rewrite_create(string dns_servers, string search_domains);
    
    /// <summary>
    /// A blittable byte[] is pinned during the call, so any changes the native code makes to pkt
    /// are visible to the caller.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_request")]
    public static extern void shim_dns_rewrite_request(IntPtr ctx, byte[] pkt, int pktlen);

    [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_reply")]
    public static extern void shim_dns_rewrite_reply(IntPtr ctx, byte[] pkt, int pktlen);

    [DllImport(DLLNAME, EntryPoint = "shim_dns_rewrite_destroy")]
    public static extern void shim_dns_rewrite_destroy(IntPtr ctx);
    
    /// <summary>
    /// Field order is part of the native contract. bool fields marshal as 4-byte BOOL values by
    /// default, so the native struct must match that.
    /// </summary>
    public struct ConnectArgs
    {
        public string id;
        public string hostname;
        public string ip;
        public int port;
        public int timeout;
        public bool tunnel;
        public bool dtls;
        public bool quic;
        public bool no_crl;
        public string? p12;
        public string? ca;
        public string? realip;
        public string? clientVersion;
    }

    public struct SpaArgs
    {
        public string mode;
        public string? name;
        public string? key;
    }
}
