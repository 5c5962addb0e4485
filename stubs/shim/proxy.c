/*
 * proxy.c - stand-in for the local HTTP proxy of the product's native library "shim" (libshim.so),
 * the sdp_proxy_* exports, written from their C# callers (SdpProxyWrapper.cs, ProxyVpnDevice.cs,
 * VpnProxySite.cs); not the vendor's code.
 *
 *  - sdp_proxy_add_gateway reads the gateway's tunnel (a shim_connect handle), splits the control packets
 *    [250, subtype, lenHi, lenLo, payload] and hands each to the control callback; at the end of the stream
 *    it calls the close callback. A packet of another type also ends it: the code knows no other format.
 *  - Routes and excluded routes are kept per gateway; the most recently added rule that matches an address
 *    decides (the callers add excluded routes after routes, and dynamic routes last, to override).
 *  - sdp_proxy_run serves HTTP proxy requests (CONNECT and plain absolute-URI requests) on the first free port
 *    of the listen range, and the PAC script on the first free port of the PAC range, whose URL it reports
 *    through the PAC callback. The PAC script sends routed networks to the proxy and the rest to the existing
 *    PAC script or DIRECT.
 *  - A request for a routed network is forwarded straight to its destination: there is no format for data
 *    inside a tunnel in the code, so no traffic goes through the gateway. Other requests go to the default
 *    proxy when one is set and no no-proxy rule matches the host, else straight to their destination too.
 *  - DNS servers, search domains and the DNS rewriter are only logged: names are resolved by the system.
 */
#define _GNU_SOURCE /* pipe2, accept4 */
#include "shim.h"

#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <regex.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <unistd.h>

enum { L_DUMP, L_TRACE, L_DEBUG, L_INFO, L_WARN, L_ERROR }; /* Shared.Debug.LogLevel */
#define CTRL_TYPE 250
#define HEAD_MAX 16384

typedef struct rule {
    struct rule *next;
    int64_t gw;
    int excluded, family, prefix;
    unsigned char addr[16];
} rule;

typedef struct noproxy {
    struct noproxy *next;
    regex_t re;
} noproxy;

typedef struct gateway {
    struct gateway *next;
    struct proxy *p;
    int64_t id;
    char *name;
    uint32_t tunnel;
    sdp_proxy_ctrl_cb ctrl_cb;
    void *ctrl_param;
    sdp_proxy_close_cb close_cb;
    void *close_param;
    int deleted, refs; /* refs: the gateway list and the tunnel reader */
} gateway;

typedef struct proxy {
    pthread_mutex_t mu;
    char *host, *pac_host, *pac_script, *default_proxy;
    uint16_t port, pac_port;
    int count, pac_count, bound_port;
    sdp_proxy_log_cb log_cb;
    int log_level;
    sdp_proxy_error_cb err_cb;
    void *err_param;
    sdp_proxy_pac_cb pac_cb;
    gateway *gateways;
    int64_t next_id;
    rule *rules;
    noproxy *noproxies;
    int wake[2];
    int busy; /* tunnel readers and requests that still read the proxy's settings */
} proxy;

static void plog(proxy *p, int level, const char *fmt, ...) __attribute__((format(printf, 3, 4)));
static void plog(proxy *p, int level, const char *fmt, ...)
{
    char line[1024];
    va_list ap;

    if (!p->log_cb || level < p->log_level)
        return;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    p->log_cb(line, level);
}

static void perr(proxy *p, const char *what)
{
    plog(p, L_ERROR, "%s", what);
    if (p->err_cb)
        p->err_cb(what, p->err_param);
}

static void set_str(proxy *p, char **field, const char *value)
{
    pthread_mutex_lock(&p->mu);
    free(*field);
    *field = value && *value ? strdup(value) : NULL;
    pthread_mutex_unlock(&p->mu);
}

static void busy_add(proxy *p, int n)
{
    pthread_mutex_lock(&p->mu);
    p->busy += n;
    pthread_mutex_unlock(&p->mu);
}

SHIM_EXPORT void *sdp_proxy_new(void)
{
    proxy *p = calloc(1, sizeof *p);

    if (!p)
        return NULL;
    if (pipe2(p->wake, O_CLOEXEC) < 0) {
        free(p);
        return NULL;
    }
    pthread_mutex_init(&p->mu, NULL);
    p->host = strdup("localhost");
    p->pac_host = strdup("localhost");
    p->port = 3128;
    p->pac_port = 3198;
    p->count = p->pac_count = 10;
    p->log_level = L_INFO;
    p->next_id = 1;
    return p;
}

SHIM_EXPORT void sdp_proxy_stop(void *proxy_)
{
    proxy *p = proxy_;

    if (p && write(p->wake[1], "s", 1) < 0)
        perr(p, "cannot wake the proxy loop");
}

static void gw_put(gateway *g) /* p->mu held */
{
    if (--g->refs == 0) {
        free(g->name);
        free(g);
    }
}

static void drop_rules(proxy *p, int64_t gw) /* p->mu held; gw 0 = all */
{
    rule **pp = &p->rules, *r;

    while ((r = *pp)) {
        if (!gw || r->gw == gw) {
            *pp = r->next;
            free(r);
        } else {
            pp = &r->next;
        }
    }
}

SHIM_EXPORT void sdp_proxy_del_gateway(void *proxy_, int64_t id)
{
    proxy *p = proxy_;
    gateway **pp, *g;

    if (!p)
        return;
    pthread_mutex_lock(&p->mu);
    for (pp = &p->gateways; *pp && (*pp)->id != id; pp = &(*pp)->next)
        ;
    if ((g = *pp)) {
        *pp = g->next;
        g->deleted = 1;
        plog(p, L_INFO, "gateway '%s' (id %lld) removed", g->name, (long long)id);
        gw_put(g);
    }
    drop_rules(p, id);
    pthread_mutex_unlock(&p->mu);
}

SHIM_EXPORT void sdp_proxy_reset(void *proxy_)
{
    proxy *p = proxy_;
    gateway *g;

    if (!p)
        return;
    pthread_mutex_lock(&p->mu);
    while ((g = p->gateways)) {
        p->gateways = g->next;
        g->deleted = 1;
        gw_put(g);
    }
    drop_rules(p, 0);
    pthread_mutex_unlock(&p->mu);
    plog(p, L_INFO, "all gateways removed");
}

SHIM_EXPORT void sdp_proxy_free(void *proxy_)
{
    proxy *p = proxy_;
    noproxy *n;

    if (!p)
        return;
    sdp_proxy_reset(p);
    for (;;) { /* tunnel readers see the reset within a second */
        pthread_mutex_lock(&p->mu);
        int busy = p->busy;
        pthread_mutex_unlock(&p->mu);
        if (!busy)
            break;
        usleep(100000);
    }
    while ((n = p->noproxies)) {
        p->noproxies = n->next;
        regfree(&n->re);
        free(n);
    }
    close(p->wake[0]);
    close(p->wake[1]);
    free(p->host);
    free(p->pac_host);
    free(p->pac_script);
    free(p->default_proxy);
    pthread_mutex_destroy(&p->mu);
    free(p);
}

SHIM_EXPORT void sdp_proxy_set_listen_host(void *proxy, const char *host)
{
    if (proxy && host && *host)
        set_str(proxy, &((struct proxy *)proxy)->host, host);
}

SHIM_EXPORT void sdp_proxy_set_pac_listen_host(void *proxy, const char *host)
{
    if (proxy && host && *host)
        set_str(proxy, &((struct proxy *)proxy)->pac_host, host);
}

SHIM_EXPORT void sdp_proxy_set_listen_port_range(void *proxy_, uint16_t port, int8_t count)
{
    proxy *p = proxy_;

    if (p) {
        p->port = port;
        p->count = count > 0 ? count : 1;
    }
}

SHIM_EXPORT void sdp_proxy_set_pac_listen_port_range(void *proxy_, uint16_t port, int8_t count)
{
    proxy *p = proxy_;

    if (p) {
        p->pac_port = port;
        p->pac_count = count > 0 ? count : 1;
    }
}

SHIM_EXPORT void sdp_proxy_set_logcallback(void *proxy_, sdp_proxy_log_cb cb, int level)
{
    proxy *p = proxy_;

    if (p) {
        p->log_cb = cb;
        p->log_level = level;
    }
}

SHIM_EXPORT void sdp_proxy_set_errorcallback(void *proxy_, sdp_proxy_error_cb cb, void *param)
{
    proxy *p = proxy_;

    if (p) {
        p->err_cb = cb;
        p->err_param = param;
    }
}

SHIM_EXPORT void sdp_proxy_set_paccallback(void *proxy_, sdp_proxy_pac_cb cb)
{
    if (proxy_)
        ((proxy *)proxy_)->pac_cb = cb;
}

/* The existing PAC script (the operating system's, or the policy's): what the PAC script falls back to. */
SHIM_EXPORT void sdp_proxy_set_current_pac_script(void *proxy, const char *script)
{
    if (proxy)
        set_str(proxy, &((struct proxy *)proxy)->pac_script, script);
}

SHIM_EXPORT void sdp_proxy_update_current_pac_script(void *proxy, const char *script)
{
    sdp_proxy_set_current_pac_script(proxy, script);
}

SHIM_EXPORT void sdp_proxy_set_default_proxy(void *proxy, const char *host_port)
{
    if (proxy)
        set_str(proxy, &((struct proxy *)proxy)->default_proxy, host_port);
}

SHIM_EXPORT void sdp_proxy_add_noproxy_regexp(void *proxy_, const char *regexp)
{
    proxy *p = proxy_;
    noproxy *n;

    if (!p || !regexp || !(n = calloc(1, sizeof *n)))
        return;
    if (regcomp(&n->re, regexp, REG_EXTENDED | REG_ICASE | REG_NOSUB)) {
        plog(p, L_WARN, "no-proxy rule '%s' is not a regular expression: left out", regexp);
        free(n);
        return;
    }
    pthread_mutex_lock(&p->mu);
    n->next = p->noproxies;
    p->noproxies = n;
    pthread_mutex_unlock(&p->mu);
}

/* ---- tunnels ---- */

static int gw_deleted(gateway *g)
{
    pthread_mutex_lock(&g->p->mu);
    int d = g->deleted;
    pthread_mutex_unlock(&g->p->mu);
    return d;
}

static void *tunnel_reader(void *arg)
{
    gateway *g = arg;
    proxy *p = g->p;
    int cap = 2 * (4 + 65535), have = 0, off, len, n;
    uint8_t *buf = malloc(cap);
    VpnDriverError err;

    while (buf) {
        n = shim_read(g->tunnel, buf + have, cap - have, 1);
        if (n < 0) {
            shim_get_last_error(g->tunnel, &err);
            if (err.code == VPN_ERR_TIMEOUT && !gw_deleted(g))
                continue;
            plog(p, L_INFO, "tunnel of gateway '%s': %s", g->name, err.message);
        }
        if (n <= 0)
            break;
        for (have += n, off = 0; have - off >= 4; off += len) {
            if (buf[off] != CTRL_TYPE) {
                plog(p, L_ERROR, "tunnel of gateway '%s': packet of type %d, only control packets (%d) are known",
                     g->name, buf[off], CTRL_TYPE);
                goto end;
            }
            len = 4 + (buf[off + 2] << 8 | buf[off + 3]);
            if (have - off < len)
                break;
            plog(p, L_DEBUG, "tunnel of gateway '%s': control packet subtype %d, %d bytes", g->name, buf[off + 1], len);
            if (!gw_deleted(g))
                g->ctrl_cb(g->id, buf + off, len, g->ctrl_param);
        }
        memmove(buf, buf + off, have - off);
        have -= off;
    }
end:
    free(buf);
    if (!gw_deleted(g)) {
        plog(p, L_INFO, "tunnel of gateway '%s' (id %lld) ended", g->name, (long long)g->id);
        g->close_cb(g->id, g->close_param);
    }
    pthread_mutex_lock(&p->mu);
    gw_put(g);
    p->busy--;
    pthread_mutex_unlock(&p->mu);
    return NULL;
}

static int spawn(void *(*fn)(void *), void *arg)
{
    pthread_t t;
    pthread_attr_t a;
    int rc;

    pthread_attr_init(&a);
    pthread_attr_setdetachstate(&a, PTHREAD_CREATE_DETACHED);
    rc = pthread_create(&t, &a, fn, arg);
    pthread_attr_destroy(&a);
    return rc == 0;
}

SHIM_EXPORT int64_t sdp_proxy_add_gateway(void *proxy_, const char *name, const char *ip4, const char *ip6,
                                          uint32_t tunnel, sdp_proxy_ctrl_cb ctrl_cb, void *ctrl_param,
                                          sdp_proxy_close_cb close_cb, void *close_param)
{
    proxy *p = proxy_;
    gateway *g;

    if (!p || !tunnel || !ctrl_cb || !close_cb || !(g = calloc(1, sizeof *g)))
        return -1;
    g->p = p;
    g->name = strdup(name ? name : "");
    g->tunnel = tunnel;
    g->ctrl_cb = ctrl_cb;
    g->ctrl_param = ctrl_param;
    g->close_cb = close_cb;
    g->close_param = close_param;
    g->refs = 2;
    pthread_mutex_lock(&p->mu);
    g->id = p->next_id++;
    g->next = p->gateways;
    p->gateways = g;
    p->busy++;
    pthread_mutex_unlock(&p->mu);
    plog(p, L_INFO, "gateway '%s' (id %lld): tunnel %u, address %s %s", g->name, (long long)g->id, tunnel,
         ip4 && *ip4 ? ip4 : "-", ip6 && *ip6 ? ip6 : "-");
    if (!spawn(tunnel_reader, g)) {
        perr(p, "cannot start a tunnel reader");
        pthread_mutex_lock(&p->mu);
        p->busy--;
        gw_put(g);
        pthread_mutex_unlock(&p->mu);
        sdp_proxy_del_gateway(p, g->id);
        return -1;
    }
    return g->id;
}

/* ---- routes ---- */

static int parse_rule(const char *addr, const char *prefix, rule *r)
{
    char *end;
    long n;

    if (!addr || !prefix || !*prefix)
        return 0;
    if (inet_pton(AF_INET, addr, r->addr) == 1)
        r->family = AF_INET;
    else if (inet_pton(AF_INET6, addr, r->addr) == 1)
        r->family = AF_INET6;
    else
        return 0;
    n = strtol(prefix, &end, 10);
    r->prefix = (int)n;
    return !*end && n >= 0 && n <= (r->family == AF_INET ? 32 : 128);
}

static void route(proxy *p, const char *addr, const char *prefix, int64_t gw, int excluded, int add)
{
    rule r = { .gw = gw, .excluded = excluded }, **pp, *x;

    if (!p)
        return;
    if (!parse_rule(addr, prefix, &r)) {
        plog(p, L_WARN, "route '%s/%s' is not an address and prefix length: left out", addr ? addr : "",
             prefix ? prefix : "");
        return;
    }
    pthread_mutex_lock(&p->mu);
    for (pp = &p->rules; *pp; pp = &(*pp)->next)
        if (!add && (*pp)->gw == gw && (*pp)->excluded == excluded && (*pp)->family == r.family &&
            (*pp)->prefix == r.prefix && !memcmp((*pp)->addr, r.addr, 16))
            break;
    if (add && (x = malloc(sizeof *x))) {
        *x = r;
        *pp = x; /* the end of the list: the newest rule */
    } else if (!add && (x = *pp)) {
        *pp = x->next;
        free(x);
    }
    pthread_mutex_unlock(&p->mu);
    plog(p, L_DEBUG, "%s %sroute %s/%s of gateway %lld", add ? "added" : "removed", excluded ? "excluded " : "",
         addr, prefix, (long long)gw);
}

SHIM_EXPORT void sdp_proxy_add_route(void *proxy, const char *addr, const char *prefix_len, int64_t id)
{
    route(proxy, addr, prefix_len, id, 0, 1);
}

SHIM_EXPORT void sdp_proxy_del_route(void *proxy, const char *addr, const char *prefix_len, int64_t id)
{
    route(proxy, addr, prefix_len, id, 0, 0);
}

SHIM_EXPORT void sdp_proxy_add_excluded_route(void *proxy, const char *addr, const char *prefix_len, int64_t id)
{
    route(proxy, addr, prefix_len, id, 1, 1);
}

SHIM_EXPORT void sdp_proxy_del_excluded_route(void *proxy, const char *addr, const char *prefix_len, int64_t id)
{
    route(proxy, addr, prefix_len, id, 1, 0);
}

/* The gateway whose network holds the address, or 0. p->mu held. */
static int64_t routed(proxy *p, const struct sockaddr *sa)
{
    const unsigned char *a = sa->sa_family == AF_INET ? (const void *)&((const struct sockaddr_in *)sa)->sin_addr
                                                      : (const void *)&((const struct sockaddr_in6 *)sa)->sin6_addr;
    int64_t gw = 0;
    rule *r;

    for (r = p->rules; r; r = r->next) {
        int full = r->prefix / 8, bits = r->prefix % 8;
        if (r->family == sa->sa_family && !memcmp(a, r->addr, full) &&
            (!bits || !((a[full] ^ r->addr[full]) & (0xff00 >> bits) & 0xff)))
            gw = r->excluded ? 0 : r->gw;
    }
    return gw;
}

SHIM_EXPORT void sdp_proxy_add_dns_server(void *proxy, const char *server)
{
    if (proxy)
        plog(proxy, L_INFO, "DNS server %s: not used, this stand-in resolves names with the system", server);
}

SHIM_EXPORT void sdp_proxy_add_dns_search_domain(void *proxy, const char *domain)
{
    if (proxy)
        plog(proxy, L_INFO, "DNS search domain %s: not used, this stand-in resolves names with the system", domain);
}

SHIM_EXPORT void sdp_proxy_setup_dns_rewriter(void *proxy, const char *default_resolvers,
                                              const char *rewrite_domains)
{
    if (proxy)
        plog(proxy, L_INFO, "DNS rewriter (resolvers '%s', domains '%s'): not available in this stand-in",
             default_resolvers ? default_resolvers : "", rewrite_domains ? rewrite_domains : "");
}

/* ---- HTTP ---- */

static int send_all(int fd, const char *b, size_t n)
{
    ssize_t w;

    for (; n > 0; b += w, n -= (size_t)w)
        if ((w = send(fd, b, n, MSG_NOSIGNAL)) <= 0)
            return 0;
    return 1;
}

static void reply(int fd, const char *status, const char *type, const char *body)
{
    char head[256];

    snprintf(head, sizeof head, "HTTP/1.1 %s\r\nContent-Type: %s\r\nContent-Length: %zu\r\nConnection: close\r\n\r\n",
             status, type, strlen(body));
    if (send_all(fd, head, strlen(head)))
        send_all(fd, body, strlen(body));
}

/* Reads up to the end of the request head; returns its length (buf is NUL-terminated), *got = bytes read. */
static int read_head(int fd, char *buf, int cap, int *got)
{
    char *end;
    ssize_t n;

    for (*got = 0; *got < cap - 1;) {
        if ((n = recv(fd, buf + *got, (size_t)(cap - 1 - *got), 0)) <= 0)
            return -1;
        *got += (int)n;
        buf[*got] = 0;
        if ((end = strstr(buf, "\r\n\r\n")))
            return (int)(end + 4 - buf);
    }
    return -1;
}

static int dial(const char *host, const char *port)
{
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *ai, *a;
    struct timeval tv = { 10, 0 };
    int fd = -1;

    if (getaddrinfo(host, port, &hints, &ai))
        return -1;
    for (a = ai; a && fd < 0; a = a->ai_next) {
        if ((fd = socket(a->ai_family, SOCK_STREAM | SOCK_CLOEXEC, 0)) < 0)
            continue;
        setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
        if (connect(fd, a->ai_addr, a->ai_addrlen) < 0) {
            close(fd);
            fd = -1;
        }
    }
    freeaddrinfo(ai);
    return fd;
}

/* "host:port", "[v6]:port" or "host" -> host and port (default def) */
static int split_host_port(const char *s, char *host, size_t hostcap, char *port, const char *def)
{
    const char *colon = strrchr(s, ':'), *close_ = strchr(s, ']');
    size_t n;

    if (*s == '[') {
        if (!close_)
            return 0;
        s++;
        n = (size_t)(close_ - s);
        colon = close_[1] == ':' ? close_ + 1 : NULL;
    } else {
        if (colon && strchr(s, ':') != colon)
            colon = NULL; /* a bare IPv6 address */
        n = colon ? (size_t)(colon - s) : strlen(s);
    }
    if (n == 0 || n >= hostcap)
        return 0;
    memcpy(host, s, n);
    host[n] = 0;
    snprintf(port, 8, "%s", colon && colon[1] ? colon + 1 : def);
    return 1;
}

/* Copies both ways until both sides have ended (or one fails). */
static void relay(int a, int b)
{
    struct pollfd f[2] = { { .fd = a, .events = POLLIN }, { .fd = b, .events = POLLIN } };
    char buf[16384];
    ssize_t n;
    int i;

    while ((f[0].fd >= 0 || f[1].fd >= 0) && poll(f, 2, 300000) > 0) {
        for (i = 0; i < 2; i++) {
            int to = i ? a : b;
            if (f[i].fd < 0 || !f[i].revents)
                continue;
            if ((n = recv(f[i].fd, buf, sizeof buf, 0)) == 0) {
                shutdown(to, SHUT_WR);
                f[i].fd = -1;
            } else if (n < 0 || !send_all(to, buf, (size_t)n)) {
                return;
            }
        }
    }
}

/* Writes the request head for a server: origin-form target, no proxy headers, one request per connection. */
static void origin_head(FILE *out, const char *method, const char *path, const char *version, const char *head)
{
    const char *line = strstr(head, "\r\n") + 2, *next;

    fprintf(out, "%s %s %s\r\n", method, path, version);
    for (; (next = strstr(line, "\r\n")) && next != line; line = next + 2)
        if (strncasecmp(line, "Proxy-", 6) && strncasecmp(line, "Connection:", 11) && strncasecmp(line, "Keep-Alive:", 11))
            fprintf(out, "%.*s\r\n", (int)(next - line), line);
    fprintf(out, "Connection: close\r\n\r\n");
}

static void serve_proxy(proxy *p, int fd, char *buf, int head, int got)
{
    static const char established[] = "HTTP/1.1 200 Connection established\r\n\r\n";
    char method[16], target[2048], version[16], host[512], port[8], site[128] = "", *upstream = NULL, *out = NULL;
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *ai = NULL;
    const char *path = target;
    int connect_ = 0, server = -1, rc, ok = 0;
    int64_t gw = 0;
    size_t outlen;
    noproxy *n;
    FILE *f;

    if (sscanf(buf, "%15s %2047s %15s", method, target, version) == 3) {
        connect_ = !strcmp(method, "CONNECT");
        if (connect_) {
            ok = split_host_port(target, host, sizeof host, port, "443");
        } else if (!strncasecmp(target, "http://", 7)) {
            size_t len = strcspn(target + 7, "/");
            char authority[600];
            path = target[7 + len] ? target + 7 + len : "/";
            snprintf(authority, sizeof authority, "%.*s", (int)len, target + 7);
            ok = len < sizeof authority && split_host_port(authority, host, sizeof host, port, "80");
        }
    }
    if (!ok) {
        busy_add(p, -1);
        reply(fd, "400 Bad Request", "text/plain", "expected CONNECT host:port or an absolute http:// URI\n");
        return;
    }

    rc = getaddrinfo(host, port, &hints, &ai);
    pthread_mutex_lock(&p->mu);
    if (rc == 0 && (gw = routed(p, ai->ai_addr))) {
        gateway *g;
        for (g = p->gateways; g && g->id != gw; g = g->next)
            ;
        snprintf(site, sizeof site, "%s", g ? g->name : "");
    }
    for (n = p->noproxies; n && regexec(&n->re, host, 0, NULL, 0); n = n->next)
        ;
    if (!gw && p->default_proxy && !n)
        upstream = strdup(p->default_proxy);
    p->busy--;
    pthread_mutex_unlock(&p->mu);
    if (ai)
        freeaddrinfo(ai);

    if (gw)
        plog(p, L_INFO, "%s %s: network of '%s' (gateway %lld), sent straight to the destination (no tunnel data format)",
             method, target, site, (long long)gw);
    else
        plog(p, L_INFO, "%s %s: not routed, sent %s", method, target, upstream ? upstream : "straight to the destination");
    if (upstream) {
        char uhost[512], uport[8];
        server = split_host_port(upstream, uhost, sizeof uhost, uport, "8080") ? dial(uhost, uport) : -1;
    } else if (rc == 0) {
        server = dial(host, port);
    }
    ok = 0;
    if (server < 0) {
        plog(p, L_WARN, "%s %s: cannot connect to %s", method, target, upstream ? upstream : host);
        reply(fd, "502 Bad Gateway", "text/plain", rc && !upstream ? "cannot resolve the host\n" : "cannot connect\n");
    } else if (upstream) {
        ok = send_all(server, buf, (size_t)got);
    } else if (connect_) {
        ok = send_all(fd, established, strlen(established)) && send_all(server, buf + head, (size_t)(got - head));
    } else if ((f = open_memstream(&out, &outlen))) {
        origin_head(f, method, path, version, buf);
        ok = fclose(f) == 0 && send_all(server, out, outlen) && send_all(server, buf + head, (size_t)(got - head));
    }
    if (ok)
        relay(fd, server);
    free(out);
    free(upstream);
    if (server >= 0)
        close(server);
}

/* The PAC script: routed networks (newest rule first) to the proxy, the rest to the existing script or DIRECT. */
static void pac_script(proxy *p, FILE *f)
{
    rule *r, *seen;

    if (p->pac_script)
        fprintf(f, "var sdpExisting = (function () {\n%s\nreturn FindProxyForURL;\n})();\n\n", p->pac_script);
    fprintf(f, "function FindProxyForURL(url, host) {\n    var ip = dnsResolve(host);\n");
    for (seen = NULL; seen != p->rules;) {
        char a[INET6_ADDRSTRLEN], to[600];
        for (r = p->rules; r->next != seen; r = r->next)
            ;
        seen = r;
        inet_ntop(r->family, r->addr, a, sizeof a);
        if (r->excluded)
            snprintf(to, sizeof to, "sdpRest(url, host)");
        else
            snprintf(to, sizeof to, "\"PROXY %s:%d\"", p->host, p->bound_port);
        if (r->family == AF_INET) {
            uint32_t mask = r->prefix ? 0xffffffffu << (32 - r->prefix) : 0;
            fprintf(f, "    if (ip && isInNet(ip, \"%s\", \"%u.%u.%u.%u\")) return %s;\n", a, mask >> 24,
                    mask >> 16 & 255, mask >> 8 & 255, mask & 255, to);
        } else {
            fprintf(f, "    if (typeof isInNetEx == \"function\" && isInNetEx(host, \"%s/%d\")) return %s;\n", a,
                    r->prefix, to);
        }
    }
    fprintf(f, "    return sdpRest(url, host);\n}\n\nfunction sdpRest(url, host) {\n    return %s;\n}\n",
            p->pac_script ? "sdpExisting(url, host)" : "\"DIRECT\"");
}

static void serve_pac(proxy *p, int fd, char *buf)
{
    char method[16], path[1024], *body = NULL;
    size_t len;
    FILE *f;

    if (sscanf(buf, "%15s %1023s", method, path) == 2 && !strcmp(method, "GET") &&
        !strncmp(path, "/sdp_proxy_pac_", 15) && (f = open_memstream(&body, &len))) {
        pthread_mutex_lock(&p->mu);
        pac_script(p, f);
        p->busy--;
        pthread_mutex_unlock(&p->mu);
        fclose(f);
        plog(p, L_DEBUG, "PAC script served to a client");
        reply(fd, "200 OK", "application/x-ns-proxy-autoconfig", body);
        free(body);
    } else {
        busy_add(p, -1);
        reply(fd, "404 Not Found", "text/plain", "the PAC script is at /sdp_proxy_pac_<port>.pac\n");
    }
}

typedef struct {
    proxy *p;
    int fd, pac;
} job;

static void *serve(void *arg)
{
    job j = *(job *)arg;
    struct timeval tv = { 30, 0 };
    char *buf = malloc(HEAD_MAX);
    int got, head;

    free(arg);
    setsockopt(j.fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
    if (!buf || (head = read_head(j.fd, buf, HEAD_MAX, &got)) < 0)
        busy_add(j.p, -1);
    else if (j.pac)
        serve_pac(j.p, j.fd, buf);
    else
        serve_proxy(j.p, j.fd, buf, head, got);
    free(buf);
    close(j.fd);
    return NULL;
}

/* Listens on the first free port of [port, port + count); returns the socket, *bound = its port. */
static int listen_range(proxy *p, const char *host, uint16_t port, int count, int *bound)
{
    struct addrinfo hints = { .ai_family = AF_INET, .ai_socktype = SOCK_STREAM }, *ai;
    int i, fd, one = 1;

    if (getaddrinfo(host, NULL, &hints, &ai)) {
        hints.ai_family = AF_INET6;
        if (getaddrinfo(host, NULL, &hints, &ai)) {
            plog(p, L_ERROR, "cannot resolve the listen host '%s'", host);
            return -1;
        }
    }
    for (i = 0; i < count && port + i <= 65535; i++) {
        if ((fd = socket(ai->ai_family, SOCK_STREAM | SOCK_CLOEXEC, 0)) < 0)
            break;
        setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
        if (ai->ai_family == AF_INET)
            ((struct sockaddr_in *)ai->ai_addr)->sin_port = htons(port + i);
        else
            ((struct sockaddr_in6 *)ai->ai_addr)->sin6_port = htons(port + i);
        if (bind(fd, ai->ai_addr, ai->ai_addrlen) == 0 && listen(fd, 64) == 0) {
            *bound = port + i;
            freeaddrinfo(ai);
            return fd;
        }
        close(fd);
    }
    freeaddrinfo(ai);
    plog(p, L_ERROR, "no free port on %s from %d to %d", host, port, port + count - 1);
    return -1;
}

SHIM_EXPORT int sdp_proxy_run(void *proxy_)
{
    proxy *p = proxy_;
    struct pollfd f[3];
    char url[600], c;
    int pac_port = 0, i;

    if (!p)
        return -1;
    f[0] = (struct pollfd){ .fd = p->wake[0], .events = POLLIN };
    f[1] = (struct pollfd){ .fd = listen_range(p, p->host, p->port, p->count, &p->bound_port), .events = POLLIN };
    if (f[1].fd < 0) {
        perr(p, "the local HTTP proxy cannot listen");
        return -1;
    }
    f[2] = (struct pollfd){ .fd = listen_range(p, p->pac_host, p->pac_port, p->pac_count, &pac_port), .events = POLLIN };
    plog(p, L_INFO, "local HTTP proxy on %s:%d", p->host, p->bound_port);
    if (f[2].fd < 0) {
        perr(p, "the PAC server cannot listen: no PAC script");
    } else {
        snprintf(url, sizeof url, "http://%s:%d/sdp_proxy_pac_%d.pac", p->pac_host, pac_port, p->bound_port);
        plog(p, L_INFO, "PAC script at %s", url);
        if (p->pac_cb)
            p->pac_cb(url);
    }
    for (;;) {
        if (poll(f, 3, -1) < 0) {
            if (errno == EINTR)
                continue;
            perr(p, "the local HTTP proxy cannot wait for requests");
            break;
        }
        if (f[0].revents) {
            if (read(p->wake[0], &c, 1) < 0)
                perr(p, "cannot read the stop signal");
            break;
        }
        for (i = 1; i < 3; i++) {
            job *j;
            int fd;
            if (!f[i].revents || (fd = accept4(f[i].fd, NULL, NULL, SOCK_CLOEXEC)) < 0)
                continue;
            if (!(j = malloc(sizeof *j))) {
                close(fd);
                continue;
            }
            *j = (job){ p, fd, i == 2 };
            busy_add(p, 1);
            if (!spawn(serve, j)) {
                busy_add(p, -1);
                close(fd);
                free(j);
            }
        }
    }
    close(f[1].fd);
    if (f[2].fd >= 0)
        close(f[2].fd);
    plog(p, L_INFO, "local HTTP proxy stopped");
    return 0;
}
