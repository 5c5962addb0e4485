/*
 * absent.c - stand-in for the product's native library "shim" (libshim.so): the parts that
 * cannot be had here, written from their C# callers (SslWrapper.cs, VpnDriverCommunication.cs,
 * AppSettings.cs, ApplicationContext.cs, ProxyVpnDevice.cs) and the project spec (gateway.md
 * 8(c), login.md 8.4); not the vendor's code.
 *
 * Each answers "not available" and never fakes success:
 *  - multi-user mode (MUM): shim_mum_* answer -2 (NO_DLL), which the callers take as "off";
 *  - FIDO2: only the log sink exists; there is no key to talk to;
 *  - local HTTP proxy (sdp_proxy_*): sdp_proxy_new answers NULL, which ProxyVpnDevice checks
 *    before running it; the others accept NULL and do nothing; add_gateway answers -1 (no id).
 */
#include "shim.h"

#include <stddef.h>

SHIM_EXPORT int shim_mum_enable(void)
{
    return SHIM_MUM_NO_DLL;
}

SHIM_EXPORT int shim_mum_add_mapping(const char *ip)
{
    (void)ip;
    return SHIM_MUM_NO_DLL;
}

SHIM_EXPORT int shim_mum_remove_mapping(void)
{
    return SHIM_MUM_NO_DLL;
}

static shim_log_cb fido2_log_cb;
static int fido2_log_level = -1;

SHIM_EXPORT void shim_fido2_set_log_callback(shim_log_cb cb, int level)
{
    fido2_log_cb = cb;
    fido2_log_level = level;
    if (fido2_log_cb && fido2_log_level >= 1)
        fido2_log_cb("FIDO2: no security key support in this shim stand-in");
}

/* ---- local HTTP proxy ---- */

SHIM_EXPORT void *sdp_proxy_new(void)
{
    shim_log(1, "local HTTP proxy (sdp_proxy) is not available in this shim stand-in");
    return NULL;
}

SHIM_EXPORT void sdp_proxy_free(void *proxy) { (void)proxy; }
SHIM_EXPORT int sdp_proxy_run(void *proxy) { (void)proxy; return -1; }
SHIM_EXPORT void sdp_proxy_stop(void *proxy) { (void)proxy; }
SHIM_EXPORT void sdp_proxy_reset(void *proxy) { (void)proxy; }
SHIM_EXPORT void sdp_proxy_set_listen_host(void *proxy, const char *host) { (void)proxy, (void)host; }
SHIM_EXPORT void sdp_proxy_set_pac_listen_host(void *proxy, const char *host) { (void)proxy, (void)host; }

SHIM_EXPORT void sdp_proxy_set_listen_port_range(void *proxy, uint16_t port, int8_t count)
{
    (void)proxy, (void)port, (void)count;
}

SHIM_EXPORT void sdp_proxy_set_pac_listen_port_range(void *proxy, uint16_t port, int8_t count)
{
    (void)proxy, (void)port, (void)count;
}

SHIM_EXPORT void sdp_proxy_set_logcallback(void *proxy, sdp_proxy_log_cb cb, int level)
{
    (void)proxy, (void)cb, (void)level;
}

SHIM_EXPORT void sdp_proxy_set_errorcallback(void *proxy, sdp_proxy_error_cb cb, void *param)
{
    (void)proxy, (void)cb, (void)param;
}

SHIM_EXPORT void sdp_proxy_set_paccallback(void *proxy, sdp_proxy_pac_cb cb) { (void)proxy, (void)cb; }
SHIM_EXPORT void sdp_proxy_set_current_pac_script(void *proxy, const char *s) { (void)proxy, (void)s; }
SHIM_EXPORT void sdp_proxy_update_current_pac_script(void *proxy, const char *s) { (void)proxy, (void)s; }
SHIM_EXPORT void sdp_proxy_set_default_proxy(void *proxy, const char *hp) { (void)proxy, (void)hp; }
SHIM_EXPORT void sdp_proxy_add_noproxy_regexp(void *proxy, const char *re) { (void)proxy, (void)re; }

SHIM_EXPORT int64_t sdp_proxy_add_gateway(void *proxy, const char *name, const char *ip4, const char *ip6,
                                          uint32_t tunnel, sdp_proxy_ctrl_cb ctrl_cb, void *ctrl_param,
                                          sdp_proxy_close_cb close_cb, void *close_param)
{
    (void)proxy, (void)name, (void)ip4, (void)ip6, (void)tunnel;
    (void)ctrl_cb, (void)ctrl_param, (void)close_cb, (void)close_param;
    return -1;
}

SHIM_EXPORT void sdp_proxy_del_gateway(void *proxy, int64_t id) { (void)proxy, (void)id; }

SHIM_EXPORT void sdp_proxy_add_route(void *proxy, const char *addr, const char *prefix_len, int64_t id)
{
    (void)proxy, (void)addr, (void)prefix_len, (void)id;
}

SHIM_EXPORT void sdp_proxy_del_route(void *proxy, const char *addr, const char *prefix_len, int64_t id)
{
    (void)proxy, (void)addr, (void)prefix_len, (void)id;
}

SHIM_EXPORT void sdp_proxy_add_excluded_route(void *proxy, const char *addr, const char *prefix_len, int64_t id)
{
    (void)proxy, (void)addr, (void)prefix_len, (void)id;
}

SHIM_EXPORT void sdp_proxy_del_excluded_route(void *proxy, const char *addr, const char *prefix_len, int64_t id)
{
    (void)proxy, (void)addr, (void)prefix_len, (void)id;
}

SHIM_EXPORT void sdp_proxy_add_dns_server(void *proxy, const char *server) { (void)proxy, (void)server; }
SHIM_EXPORT void sdp_proxy_add_dns_search_domain(void *proxy, const char *d) { (void)proxy, (void)d; }

SHIM_EXPORT void sdp_proxy_setup_dns_rewriter(void *proxy, const char *default_resolvers,
                                              const char *rewrite_domains)
{
    (void)proxy, (void)default_resolvers, (void)rewrite_domains;
}
