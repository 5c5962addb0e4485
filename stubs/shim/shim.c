/*
 * shim.c - stand-in for the product's native library "shim" (libshim.so): logging, the
 * OpenSSL version and TLS client connections (shim_connect/read/write/disconnect/get_last_error).
 *
 * Written from its C# callers (SslWrapper.cs, SslSocket.cs, VpnProxySite.cs,
 * ApplicationContext.cs); not the vendor's code.
 *
 * A connection is a TCP socket to ip:port wrapped in an OpenSSL client. The server is verified
 * against `ca` (base64 DER or PEM) when one is given, any server is accepted otherwise. No SPA
 * packet is sent and DTLS/QUIC are not available: such a connect fails with VPN_ERR_UNKNOWN.
 */
#include "shim.h"

#include <errno.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/provider.h>
#include <openssl/rsa.h>
#include <openssl/ssl.h>
#include <openssl/x509v3.h>
#include <zlib.h>

/* ---- logging ---- */

static shim_log_cb log_cb;
static int log_level = -1;

SHIM_EXPORT void shim_set_log_callback(shim_log_cb cb, int level)
{
    log_cb = cb;
    log_level = level;
}

void shim_log(int level, const char *fmt, ...)
{
    shim_log_cb cb = log_cb;
    char line[1024];
    va_list ap;

    if (!cb || log_level < level)
        return;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    cb(line);
}

SHIM_EXPORT void shim_log_device(const char *msg)
{
    if (log_cb)
        shim_log(1, "device: %s", msg ? msg : "");
    else
        fprintf(stderr, "shim device: %s\n", msg ? msg : "");
}

SHIM_EXPORT char *shim_get_ssl_version(void)
{
    const char *v = OpenSSL_version(OPENSSL_VERSION);
    size_t n = strlen(v) + 64;
    char *s = malloc(n);

    if (s)
        snprintf(s, n, "%s, zlib %s (shim stand-in)", v, zlibVersion());
    return s;
}

/* ---- helpers ---- */

static void set_err(VpnDriverError *err, int code, int detail, const char *fmt, ...)
{
    va_list ap;

    err->code = code;
    err->detail = detail;
    va_start(ap, fmt);
    vsnprintf(err->message, sizeof err->message, fmt, ap);
    va_end(ap);
}

static long long now_ms(void)
{
    struct timespec ts;

    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

/* timeout_s <= 0: no limit (-1) */
static long long deadline_of(int timeout_s)
{
    return timeout_s > 0 ? now_ms() + timeout_s * 1000LL : -1;
}

/* 1 = ready, 0 = deadline passed, -1 = error */
static int wait_fd(int fd, short events, long long deadline)
{
    struct pollfd p = { .fd = fd, .events = events };
    int r;

    do {
        long long left = deadline < 0 ? -1 : deadline - now_ms();
        if (deadline >= 0 && left < 0)
            left = 0;
        r = poll(&p, 1, (int)left);
    } while (r < 0 && errno == EINTR);
    return r > 0 ? 1 : r;
}

/* base64 text (whitespace allowed) -> malloc'ed bytes */
static unsigned char *b64_decode(const char *s, int *outlen)
{
    int n = (int)strlen(s), l1 = 0, l2 = 0;
    unsigned char *out = malloc(n + 4);
    EVP_ENCODE_CTX *ctx = EVP_ENCODE_CTX_new();

    if (out && ctx) {
        EVP_DecodeInit(ctx);
        if (EVP_DecodeUpdate(ctx, out, &l1, (const unsigned char *)s, n) < 0 ||
            EVP_DecodeFinal(ctx, out + l1, &l2) < 0 || l1 + l2 == 0) {
            free(out);
            out = NULL;
        }
    }
    EVP_ENCODE_CTX_free(ctx);
    *outlen = l1 + l2;
    return out;
}

/* certificates given as PEM (one or more) or as base64 DER (one) */
static STACK_OF(X509) *parse_certs(const char *text)
{
    STACK_OF(X509) *certs = sk_X509_new_null();
    X509 *x;

    if (strstr(text, "-----BEGIN")) {
        BIO *b = BIO_new_mem_buf(text, -1);
        while ((x = PEM_read_bio_X509(b, NULL, NULL, NULL)))
            sk_X509_push(certs, x);
        BIO_free(b);
    } else {
        int len;
        unsigned char *der = b64_decode(text, &len);
        const unsigned char *p = der;
        if (der && (x = d2i_X509(NULL, &p, len)))
            sk_X509_push(certs, x);
        free(der);
    }
    ERR_clear_error();
    return certs;
}

/* ---- connections ---- */

typedef struct conn {
    struct conn *next;
    uint32_t handle;
    int refs;          /* table entry + each call in progress */
    int closed;
    int fd;
    SSL_CTX *ctx;
    SSL *ssl;
    pthread_mutex_t mu; /* guards ssl and err */
    VpnDriverError err;
} conn;

static pthread_mutex_t table_mu = PTHREAD_MUTEX_INITIALIZER;
static conn *conns;
static uint32_t next_handle = 1;

static conn *find(uint32_t h)
{
    conn *c;

    for (c = conns; c && c->handle != h; c = c->next)
        ;
    return c;
}

static void conn_free(conn *c)
{
    SSL_free(c->ssl);
    SSL_CTX_free(c->ctx);
    if (c->fd >= 0)
        close(c->fd);
    pthread_mutex_destroy(&c->mu);
    free(c);
}

static conn *conn_get(uint32_t h)
{
    conn *c;

    pthread_mutex_lock(&table_mu);
    if ((c = find(h)))
        c->refs++;
    pthread_mutex_unlock(&table_mu);
    return c;
}

static void conn_put(conn *c)
{
    int last;

    pthread_mutex_lock(&table_mu);
    last = --c->refs == 0;
    pthread_mutex_unlock(&table_mu);
    if (last)
        conn_free(c);
}

/* Map an OpenSSL failure (e = SSL_get_error) to a VpnDriverError. */
static void ssl_fail(SSL *ssl, int e, VpnDriverError *err, int code, const char *what)
{
    int sys = errno;
    unsigned long l = ERR_peek_error();
    int reason = ERR_GET_REASON(l);
    long v = SSL_get_verify_result(ssl);
    char text[200];

    ERR_error_string_n(l, text, sizeof text);
    if (e == SSL_ERROR_ZERO_RETURN) {
        set_err(err, VPN_ERR_CONNECTION_CLOSED, 0, "%s: connection closed by the server", what);
    } else if (e == SSL_ERROR_SSL && reason == SSL_R_CERTIFICATE_VERIFY_FAILED && v != X509_V_OK) {
        code = v == X509_V_ERR_HOSTNAME_MISMATCH || v == X509_V_ERR_IP_ADDRESS_MISMATCH ? VPN_ERR_SERVER_NAME_ERROR
             : v == X509_V_ERR_UNABLE_TO_GET_CRL ? VPN_ERR_CRL_MISSING
             : v == X509_V_ERR_CERT_REVOKED ? VPN_ERR_CRL_CERT_REVOKED
             : VPN_ERR_BAD_SERVER_CERTIFICATE;
        set_err(err, code, (int)v, "%s: server certificate: %s", what, X509_verify_cert_error_string(v));
    } else if (e == SSL_ERROR_SSL &&
               (reason == SSL_R_SSLV3_ALERT_BAD_CERTIFICATE || reason == SSL_R_SSLV3_ALERT_CERTIFICATE_UNKNOWN ||
                reason == SSL_R_SSLV3_ALERT_CERTIFICATE_EXPIRED || reason == SSL_R_SSLV3_ALERT_CERTIFICATE_REVOKED ||
                reason == SSL_R_SSLV3_ALERT_UNSUPPORTED_CERTIFICATE || reason == SSL_R_TLSV1_ALERT_UNKNOWN_CA ||
                reason == SSL_R_TLSV13_ALERT_CERTIFICATE_REQUIRED)) {
        set_err(err, VPN_ERR_BAD_CLIENT_CERTIFICATE, reason, "%s: server refused the client certificate: %s",
                what, text);
    } else if (e == SSL_ERROR_SSL && reason == SSL_R_UNEXPECTED_EOF_WHILE_READING) {
        set_err(err, VPN_ERR_CONNECTION_CLOSED, 0, "%s: connection closed by the server", what);
    } else if (e == SSL_ERROR_SYSCALL && l == 0) {
        if (sys)
            set_err(err, VPN_ERR_CONNECTION_FAILED, sys, "%s: %s", what, strerror(sys));
        else
            set_err(err, VPN_ERR_CONNECTION_CLOSED, 0, "%s: connection closed by the server", what);
    } else {
        set_err(err, code, (int)l, "%s: %s", what, text);
    }
    ERR_clear_error();
}

static int tcp_connect(conn *c, const ConnectArgs *a, const char *ip, long long deadline, VpnDriverError *err)
{
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *ai = NULL, *src = NULL;
    char port[16];
    int rc, so = 0;
    socklen_t len = sizeof so;

    if (a->port <= 0 || a->port > 65535) {
        set_err(err, VPN_ERR_CONNECTION_FAILED, a->port, "invalid port %d", a->port);
        return 0;
    }
    snprintf(port, sizeof port, "%d", a->port);
    if ((rc = getaddrinfo(ip, port, &hints, &ai))) {
        set_err(err, VPN_ERR_DNS_LOOKUP_FAILED, rc, "cannot resolve '%s': %s", ip, gai_strerror(rc));
        return 0;
    }
    c->fd = socket(ai->ai_family, SOCK_STREAM | SOCK_NONBLOCK | SOCK_CLOEXEC, 0);
    if (c->fd < 0) {
        set_err(err, VPN_ERR_CONNECTION_FAILED, errno, "socket: %s", strerror(errno));
        goto out;
    }
    if (a->realip && *a->realip) {
        struct addrinfo h2 = { .ai_family = ai->ai_family, .ai_socktype = SOCK_STREAM,
                               .ai_flags = AI_NUMERICHOST | AI_PASSIVE };
        if ((rc = getaddrinfo(a->realip, NULL, &h2, &src)) || bind(c->fd, src->ai_addr, src->ai_addrlen) < 0) {
            set_err(err, VPN_ERR_CONNECTION_FAILED, rc ? rc : errno, "cannot use source address '%s': %s",
                    a->realip, rc ? gai_strerror(rc) : strerror(errno));
            goto out;
        }
    }
    if (connect(c->fd, ai->ai_addr, ai->ai_addrlen) < 0) {
        if (errno != EINPROGRESS) {
            set_err(err, VPN_ERR_CONNECTION_FAILED, errno, "connect %s:%d: %s", ip, a->port, strerror(errno));
            goto out;
        }
        rc = wait_fd(c->fd, POLLOUT, deadline);
        if (rc == 0) {
            set_err(err, VPN_ERR_TIMEOUT, ETIMEDOUT, "connect %s:%d: no answer within %d s", ip, a->port,
                    a->timeout);
            goto out;
        }
        if (rc < 0 || getsockopt(c->fd, SOL_SOCKET, SO_ERROR, &so, &len) < 0 || so) {
            so = so ? so : errno;
            set_err(err, so == ETIMEDOUT ? VPN_ERR_TIMEOUT : VPN_ERR_CONNECTION_FAILED, so, "connect %s:%d: %s",
                    ip, a->port, strerror(so));
            goto out;
        }
    }
    rc = -1;
out:
    if (src)
        freeaddrinfo(src);
    freeaddrinfo(ai);
    return rc == -1;
}

/* PKCS#12 files made with older algorithms (RC2) need it; "default" must then be named too. */
static void load_providers(void)
{
    OSSL_PROVIDER_load(NULL, "legacy");
    OSSL_PROVIDER_load(NULL, "default");
}

static void load_legacy_provider(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;

    pthread_once(&once, load_providers);
}

static int use_p12(SSL_CTX *ctx, const char *b64, VpnDriverError *err)
{
    int len, ok = 0, i;
    unsigned char *der = b64_decode(b64, &len);
    const unsigned char *p = der;
    PKCS12 *p12 = der ? d2i_PKCS12(NULL, &p, len) : NULL;
    EVP_PKEY *key = NULL;
    X509 *cert = NULL;
    STACK_OF(X509) *chain = NULL;

    if (p12 && !PKCS12_parse(p12, "", &key, &cert, &chain)) {
        load_legacy_provider();
        PKCS12_parse(p12, "", &key, &cert, &chain);
    }
    if (key && cert && SSL_CTX_use_certificate(ctx, cert) == 1 && SSL_CTX_use_PrivateKey(ctx, key) == 1 &&
        SSL_CTX_check_private_key(ctx) == 1) {
        ok = 1;
        for (i = 0; i < sk_X509_num(chain); i++)
            SSL_CTX_add1_chain_cert(ctx, sk_X509_value(chain, i));
    } else {
        set_err(err, VPN_ERR_BAD_CLIENT_CERTIFICATE, 0, "client certificate (base64 PKCS#12) cannot be used");
    }
    ERR_clear_error();
    sk_X509_pop_free(chain, X509_free);
    X509_free(cert);
    EVP_PKEY_free(key);
    PKCS12_free(p12);
    free(der);
    return ok;
}

static int tls_connect(conn *c, const ConnectArgs *a, const char *host, long long deadline, VpnDriverError *err)
{
    int verify = a->ca && *a->ca, r, e, w, i;

    c->ctx = SSL_CTX_new(TLS_client_method());
    if (!c->ctx) {
        set_err(err, VPN_ERR_UNKNOWN, 0, "SSL_CTX_new failed");
        return 0;
    }
    if (verify) {
        STACK_OF(X509) *cas = parse_certs(a->ca);
        X509_STORE *store = SSL_CTX_get_cert_store(c->ctx);
        int n = sk_X509_num(cas);
        for (i = 0; i < n; i++)
            X509_STORE_add_cert(store, sk_X509_value(cas, i));
        sk_X509_pop_free(cas, X509_free);
        if (n <= 0) {
            set_err(err, VPN_ERR_BAD_CA_CERTIFICATE, 0, "the CA certificate cannot be read");
            return 0;
        }
        SSL_CTX_set_verify(c->ctx, SSL_VERIFY_PEER, NULL);
    } else {
        SSL_CTX_set_verify(c->ctx, SSL_VERIFY_NONE, NULL);
    }
    if (a->p12 && *a->p12 && !use_p12(c->ctx, a->p12, err))
        return 0;

    c->ssl = SSL_new(c->ctx);
    if (!c->ssl || SSL_set_fd(c->ssl, c->fd) != 1) {
        set_err(err, VPN_ERR_UNKNOWN, 0, "SSL_new failed");
        return 0;
    }
    if (*host) {
        SSL_set_tlsext_host_name(c->ssl, host);
        if (verify)
            SSL_set1_host(c->ssl, host);
    }
    for (;;) {
        ERR_clear_error();
        if ((r = SSL_connect(c->ssl)) == 1)
            return 1;
        e = SSL_get_error(c->ssl, r);
        if (e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE) {
            ssl_fail(c->ssl, e, err, VPN_ERR_CONNECTION_FAILED, "TLS handshake");
            return 0;
        }
        w = wait_fd(c->fd, e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, deadline);
        if (w == 0) {
            set_err(err, VPN_ERR_TIMEOUT, ETIMEDOUT, "TLS handshake: no answer within %d s", a->timeout);
            return 0;
        }
        if (w < 0) {
            set_err(err, VPN_ERR_CONNECTION_FAILED, errno, "TLS handshake: %s", strerror(errno));
            return 0;
        }
    }
}

SHIM_EXPORT uint32_t shim_connect(const ConnectArgs *a, const SpaArgs *spa, VpnDriverError *err)
{
    VpnDriverError scratch;
    const char *host, *ip;
    long long deadline;
    conn *c;

    if (!err)
        err = &scratch;
    memset(err, 0, sizeof *err);
    if (!a) {
        set_err(err, VPN_ERR_UNKNOWN, 0, "no connect arguments");
        return 0;
    }
    host = a->hostname ? a->hostname : "";
    ip = a->ip && *a->ip ? a->ip : host;
    shim_log(1, "connect '%s': %s (%s) port %d, timeout %d s%s", a->id ? a->id : "", host, ip, a->port,
             a->timeout, a->tunnel ? ", tunnel" : "");
    if (a->dtls || a->quic) {
        set_err(err, VPN_ERR_UNKNOWN, 0, "%s is not available in this shim stand-in", a->dtls ? "DTLS" : "QUIC");
        return 0;
    }
    if (spa && spa->mode && strcmp(spa->mode, "none"))
        shim_log(2, "SPA mode '%s' (key name '%s'): this stand-in sends no SPA packet", spa->mode,
                 spa->name ? spa->name : "");

    deadline = deadline_of(a->timeout);
    c = calloc(1, sizeof *c);
    if (!c) {
        set_err(err, VPN_ERR_UNKNOWN, ENOMEM, "out of memory");
        return 0;
    }
    c->fd = -1;
    c->refs = 1;
    pthread_mutex_init(&c->mu, NULL);
    if (!tcp_connect(c, a, ip, deadline, err) || !tls_connect(c, a, host, deadline, err)) {
        shim_log(1, "connect '%s' failed: %s", a->id ? a->id : "", err->message);
        conn_free(c);
        return 0;
    }

    pthread_mutex_lock(&table_mu);
    do
        c->handle = next_handle++;
    while (c->handle == 0 || find(c->handle));
    c->next = conns;
    conns = c;
    pthread_mutex_unlock(&table_mu);
    shim_log(1, "connect '%s': handle %u, %s", a->id ? a->id : "", c->handle, SSL_get_version(c->ssl));
    return c->handle;
}

SHIM_EXPORT void shim_disconnect(uint32_t h)
{
    conn *c, **pp;

    pthread_mutex_lock(&table_mu);
    for (pp = &conns; *pp && (*pp)->handle != h; pp = &(*pp)->next)
        ;
    if ((c = *pp))
        *pp = c->next;
    pthread_mutex_unlock(&table_mu);
    if (!c)
        return;
    pthread_mutex_lock(&c->mu);
    c->closed = 1;
    SSL_shutdown(c->ssl); /* one try at close_notify, the socket is non-blocking */
    ERR_clear_error();
    pthread_mutex_unlock(&c->mu);
    shutdown(c->fd, SHUT_RDWR); /* wakes a read or write waiting in another thread */
    shim_log(2, "disconnect handle %u", h);
    conn_put(c);
}

SHIM_EXPORT void shim_get_last_error(uint32_t h, VpnDriverError *err)
{
    conn *c = conn_get(h);

    if (!err)
        return;
    memset(err, 0, sizeof *err);
    if (!c) {
        set_err(err, VPN_ERR_CONNECTION_CLOSED, 0, "no connection with handle %u", h);
        return;
    }
    pthread_mutex_lock(&c->mu);
    *err = c->err;
    pthread_mutex_unlock(&c->mu);
    conn_put(c);
}

/* One SSL_read or SSL_write at a time per connection; waits happen outside the lock, so that
 * a read and a write from two threads can both be pending. Returns bytes, 0 at a clean close
 * (read), -1 on error or timeout; the reason is kept for shim_get_last_error. */
static int ssl_io(uint32_t h, uint8_t *rbuf, const uint8_t *wbuf, int len, int timeout_s)
{
    const char *what = rbuf ? "read" : "write";
    long long deadline = deadline_of(timeout_s);
    conn *c = conn_get(h);
    int n = -1, e, w;

    if (!c)
        return -1;
    if ((!rbuf && !wbuf) || len <= 0) {
        pthread_mutex_lock(&c->mu);
        set_err(&c->err, VPN_ERR_UNKNOWN, len, "%s: bad buffer or length %d", what, len);
        pthread_mutex_unlock(&c->mu);
        conn_put(c);
        return len == 0 ? 0 : -1;
    }
    for (;;) {
        pthread_mutex_lock(&c->mu);
        if (c->closed) {
            set_err(&c->err, VPN_ERR_CONNECTION_CLOSED, 0, "%s: disconnected", what);
            pthread_mutex_unlock(&c->mu);
            n = -1;
            break;
        }
        ERR_clear_error();
        errno = 0;
        n = rbuf ? SSL_read(c->ssl, rbuf, len) : SSL_write(c->ssl, wbuf, len);
        e = n > 0 ? SSL_ERROR_NONE : SSL_get_error(c->ssl, n);
        if (n <= 0 && e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE)
            ssl_fail(c->ssl, e, &c->err, VPN_ERR_CONNECTION_FAILED, what);
        pthread_mutex_unlock(&c->mu);
        if (n > 0)
            break;
        if (e != SSL_ERROR_WANT_READ && e != SSL_ERROR_WANT_WRITE) {
            n = e == SSL_ERROR_ZERO_RETURN ? 0 : -1;
            break;
        }
        w = wait_fd(c->fd, e == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, deadline);
        if (w <= 0) {
            pthread_mutex_lock(&c->mu);
            if (w == 0)
                set_err(&c->err, VPN_ERR_TIMEOUT, ETIMEDOUT, "%s: nothing within %d s", what, timeout_s);
            else
                set_err(&c->err, VPN_ERR_CONNECTION_FAILED, errno, "%s: %s", what, strerror(errno));
            pthread_mutex_unlock(&c->mu);
            n = -1;
            break;
        }
    }
    conn_put(c);
    return n;
}

SHIM_EXPORT int shim_read(uint32_t h, uint8_t *buf, int len, int timeout_s)
{
    return ssl_io(h, buf, NULL, len, timeout_s);
}

/* Without SSL_MODE_ENABLE_PARTIAL_WRITE, SSL_write sends all of buf or fails: returns len. */
SHIM_EXPORT int shim_write(uint32_t h, const uint8_t *buf, int len, int timeout_s)
{
    return ssl_io(h, NULL, buf, len, timeout_s);
}
