/*
 * shim.h - stand-in for the product's native library "shim" (libshim.so).
 *
 * Written from its C# callers (src/client/Shared/Ssl/SslWrapper.cs, SslSocket.cs,
 * Shared/Proxy/VpnProxySite.cs, Shared/Proxy/ProxyVpnDevice.cs, ApplicationContext.cs, Fido2Wrapper.cs).
 * Not the vendor's code.
 *
 * Marshalling rules the C# side relies on: cdecl, strings are UTF-8 char*, C# bool fields
 * in structs are 4-byte ints, functions that return a string return malloc'ed memory
 * that the .NET runtime frees with free().
 */
#ifndef SHIM_H
#define SHIM_H

#include <stdint.h>

#define SHIM_EXPORT __attribute__((visibility("default")))

/* Shared.Vpn.VpnErrorCode */
enum {
    VPN_ERR_NONE = 0,
    VPN_ERR_UNKNOWN = 1,
    VPN_ERR_CONNECTION_FAILED = 2,
    VPN_ERR_TIMEOUT = 3,
    VPN_ERR_DNS_LOOKUP_FAILED = 4,
    VPN_ERR_BAD_CLIENT_CERTIFICATE = 5,
    VPN_ERR_BAD_SERVER_CERTIFICATE = 6,
    VPN_ERR_BAD_CA_CERTIFICATE = 7,
    VPN_ERR_SERVER_NAME_ERROR = 8,
    VPN_ERR_CRL_MISSING = 9,
    VPN_ERR_CRL_CERT_REVOKED = 10,
    VPN_ERR_SPA_FAILED = 11,
    VPN_ERR_CONNECTION_CLOSED = 12
};

/* Shared.Vpn.VpnDriverError: [StructLayout(Sequential, CharSet=Ansi)]
 * { VpnErrorCode VpnErrorCode; int Detail; [ByValTStr, SizeConst=256] string Message; } */
typedef struct {
    int32_t code;
    int32_t detail;
    char message[256];
} VpnDriverError;

/* SslWrapper.ConnectArgs (default sequential layout; bool = 4-byte int). */
typedef struct {
    const char *id;
    const char *hostname;      /* SNI and name to verify; "" for IP URLs */
    const char *ip;            /* address to connect to, no brackets */
    int32_t port;
    int32_t timeout;           /* seconds */
    int32_t tunnel;
    int32_t dtls;
    int32_t quic;
    int32_t no_crl;
    const char *p12;           /* base64 PKCS#12 client certificate, no password, or NULL */
    const char *ca;            /* CA certificate(s): base64 DER or PEM, or NULL = accept any */
    const char *realip;        /* source address to bind, or NULL */
    const char *clientVersion;
} ConnectArgs;

/* SslWrapper.SpaArgs */
typedef struct {
    const char *mode;          /* "none" or "udp-tcp" */
    const char *name;
    const char *key;
} SpaArgs;

/* SslWrapper.ShimMumResult */
enum { SHIM_MUM_OK = 0, SHIM_MUM_NO_SYSTEM_DIR = -1, SHIM_MUM_NO_DLL = -2, SHIM_MUM_BAD_DLL = -3,
       SHIM_MUM_FILTER_INIT = -4, SHIM_MUM_UNKNOWN = -99 };

typedef void (*shim_log_cb)(const char *text);

/* shim.c: log, version, TLS connections */
SHIM_EXPORT void shim_set_log_callback(shim_log_cb cb, int level);
SHIM_EXPORT void shim_log_device(const char *msg);
SHIM_EXPORT char *shim_get_ssl_version(void);
SHIM_EXPORT uint32_t shim_connect(const ConnectArgs *args, const SpaArgs *spa, VpnDriverError *err);
SHIM_EXPORT int shim_read(uint32_t h, uint8_t *buf, int len, int timeout_s);
SHIM_EXPORT int shim_write(uint32_t h, const uint8_t *buf, int len, int timeout_s);
SHIM_EXPORT void shim_disconnect(uint32_t h);
SHIM_EXPORT void shim_get_last_error(uint32_t h, VpnDriverError *err);

/* pack.c: zlib */
SHIM_EXPORT int shim_pack(uint8_t alg, const uint8_t *in, int inlen, uint8_t *out, int outpos, int outlen);
SHIM_EXPORT int shim_unpack(uint8_t alg, const uint8_t *in, int inpos, int inlen, uint8_t *out, int outlen);

/* absent.c: what cannot be had here (MUM) */
SHIM_EXPORT int shim_mum_enable(void);
SHIM_EXPORT int shim_mum_add_mapping(const char *ip);
SHIM_EXPORT int shim_mum_remove_mapping(void);

/* fido2.c: the security key, a software authenticator. Shared.FIDO2.Data.Fido2Error
 * { Fido2ErrorCode error_code; string error_text; }: error_text is malloc'ed (the runtime frees it) or NULL. */
typedef struct {
    int32_t error_code;
    char *error_text;
} Fido2Error;

SHIM_EXPORT void shim_fido2_set_log_callback(shim_log_cb cb, int level);
SHIM_EXPORT char *shim_fido2_register(const char *request, Fido2Error *err);
SHIM_EXPORT char *shim_fido2_authenticate(const char *request, Fido2Error *err);

/* proxy.c: the local HTTP proxy and PAC server over the gateways' tunnels */

typedef void (*sdp_proxy_log_cb)(const char *msg, int level);
typedef void (*sdp_proxy_error_cb)(const char *msg, void *param);
typedef void (*sdp_proxy_pac_cb)(const char *pac_url);
typedef void (*sdp_proxy_ctrl_cb)(int64_t id, uint8_t *buf, int len, void *param);
typedef void (*sdp_proxy_close_cb)(int64_t id, void *param);

SHIM_EXPORT void *sdp_proxy_new(void);
SHIM_EXPORT void sdp_proxy_free(void *proxy);
SHIM_EXPORT int sdp_proxy_run(void *proxy);
SHIM_EXPORT void sdp_proxy_stop(void *proxy);
SHIM_EXPORT void sdp_proxy_reset(void *proxy);
SHIM_EXPORT void sdp_proxy_set_listen_host(void *proxy, const char *host);
SHIM_EXPORT void sdp_proxy_set_pac_listen_host(void *proxy, const char *host);
SHIM_EXPORT void sdp_proxy_set_listen_port_range(void *proxy, uint16_t port, int8_t count);
SHIM_EXPORT void sdp_proxy_set_pac_listen_port_range(void *proxy, uint16_t port, int8_t count);
SHIM_EXPORT void sdp_proxy_set_logcallback(void *proxy, sdp_proxy_log_cb cb, int level);
SHIM_EXPORT void sdp_proxy_set_errorcallback(void *proxy, sdp_proxy_error_cb cb, void *param);
SHIM_EXPORT void sdp_proxy_set_paccallback(void *proxy, sdp_proxy_pac_cb cb);
SHIM_EXPORT void sdp_proxy_set_current_pac_script(void *proxy, const char *script);
SHIM_EXPORT void sdp_proxy_update_current_pac_script(void *proxy, const char *script);
SHIM_EXPORT void sdp_proxy_set_default_proxy(void *proxy, const char *host_port);
SHIM_EXPORT void sdp_proxy_add_noproxy_regexp(void *proxy, const char *regexp);
SHIM_EXPORT int64_t sdp_proxy_add_gateway(void *proxy, const char *name, const char *ip4, const char *ip6,
                                          uint32_t tunnel, sdp_proxy_ctrl_cb ctrl_cb, void *ctrl_param,
                                          sdp_proxy_close_cb close_cb, void *close_param);
SHIM_EXPORT void sdp_proxy_del_gateway(void *proxy, int64_t id);
SHIM_EXPORT void sdp_proxy_add_route(void *proxy, const char *addr, const char *prefix_len, int64_t id);
SHIM_EXPORT void sdp_proxy_del_route(void *proxy, const char *addr, const char *prefix_len, int64_t id);
SHIM_EXPORT void sdp_proxy_add_excluded_route(void *proxy, const char *addr, const char *prefix_len, int64_t id);
SHIM_EXPORT void sdp_proxy_del_excluded_route(void *proxy, const char *addr, const char *prefix_len, int64_t id);
SHIM_EXPORT void sdp_proxy_add_dns_server(void *proxy, const char *server);
SHIM_EXPORT void sdp_proxy_add_dns_search_domain(void *proxy, const char *domain);
SHIM_EXPORT void sdp_proxy_setup_dns_rewriter(void *proxy, const char *default_resolvers,
                                              const char *rewrite_domains);

/* internal: log through the callback set by shim_set_log_callback (level 1 or 2) */
void shim_log(int level, const char *fmt, ...) __attribute__((format(printf, 2, 3)));

#endif
