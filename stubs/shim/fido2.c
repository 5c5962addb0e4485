/*
 * fido2.c - stand-in for the product's native library "shim" (libshim.so): the FIDO2 security key, as a
 * software authenticator. Written from its C# callers (Fido2Wrapper.cs, Fido2ShimCommunication.cs,
 * Fido2Handler.cs, ApplicationContext.cs); not the vendor's code.
 *
 * The key is a text file: $SHIM_FIDO2_KEY_FILE, by default ~/.fido2-stand-in-key. Its first line "pin <PIN>" is
 * written by the user, which plugs the key in and sets its PIN; without the file there is no device. Then one
 * line per relying party: "<rpId> <credentialId> <base64 DER EC P-256 private key>".
 *
 * Requests are JSON objects {"rpId","challenge","pin"} (authentication: also "credentialId", optional).
 * shim_fido2_register makes a new key pair for rpId (it replaces the older one) and answers
 * {"credentialId","publicKey","signature"}; shim_fido2_authenticate signs with the key of rpId and answers
 * {"credentialId","signature"}. publicKey: base64 DER SubjectPublicKeyInfo; signature: base64 DER ECDSA
 * (SHA-256) over the UTF-8 bytes of "challenge".
 * Errors (Fido2ErrorCode): no key file -1 (the client retries), rpId or challenge missing 0x02, no "pin" 0x36,
 * wrong PIN 0x31, no key for rpId or another credentialId 0x2e.
 */
#include "shim.h"

#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#include <openssl/evp.h>
#include <openssl/rand.h>
#include <openssl/x509.h>

enum { FIDO_ERR_TX = -1, FIDO_ERR_INVALID_PARAMETER = 0x02, FIDO_ERR_NO_CREDENTIALS = 0x2e,
       FIDO_ERR_PIN_INVALID = 0x31, FIDO_ERR_PIN_REQUIRED = 0x36 };

static shim_log_cb fido2_log_cb;
static int fido2_log_level = -1;
static pthread_mutex_t key_lock = PTHREAD_MUTEX_INITIALIZER;

SHIM_EXPORT void shim_fido2_set_log_callback(shim_log_cb cb, int level)
{
    fido2_log_cb = cb;
    fido2_log_level = level;
}

static void fido2_log(int level, const char *fmt, ...) __attribute__((format(printf, 2, 3)));

static void fido2_log(int level, const char *fmt, ...)
{
    char line[512];
    va_list ap;

    if (!fido2_log_cb || fido2_log_level < level)
        return;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    fido2_log_cb(line);
}

static char *fail(Fido2Error *err, int code, const char *text)
{
    err->error_code = code;
    err->error_text = strdup(text);
    fido2_log(2, "FIDO2 stand-in key: %s", text);
    return NULL;
}

/* The string value of "name" in a JSON object (escapes decoded, \u up to U+FFFF), malloc'ed; NULL if absent. */
static char *json_str(const char *json, const char *name)
{
    size_t n = strlen(name);
    const char *p = json;

    while ((p = strchr(p, '"'))) {
        const char *q = p + 1 + n;
        p++;
        if (strncmp(p, name, n) || *q != '"')
            continue;
        for (q++; *q == ' ' || *q == '\t' || *q == '\n' || *q == '\r'; q++);
        if (*q++ != ':')
            continue;
        for (; *q == ' ' || *q == '\t' || *q == '\n' || *q == '\r'; q++);
        if (*q++ != '"')
            return NULL;
        char *out = malloc(strlen(q) * 3 + 1), *o = out;
        for (; out && *q && *q != '"'; q++) {
            unsigned c;
            if (*q != '\\') {
                *o++ = *q;
                continue;
            }
            switch (*++q) {
            case 'b': *o++ = '\b'; break;
            case 'f': *o++ = '\f'; break;
            case 'n': *o++ = '\n'; break;
            case 'r': *o++ = '\r'; break;
            case 't': *o++ = '\t'; break;
            case 'u':
                if (sscanf(q + 1, "%4x", &c) != 1 || c == 0 || (c >= 0xd800 && c < 0xe000))
                    goto bad;
                q += 4;
                if (c < 0x80) {
                    *o++ = (char)c;
                } else if (c < 0x800) {
                    *o++ = (char)(0xc0 | c >> 6);
                    *o++ = (char)(0x80 | (c & 0x3f));
                } else {
                    *o++ = (char)(0xe0 | c >> 12);
                    *o++ = (char)(0x80 | (c >> 6 & 0x3f));
                    *o++ = (char)(0x80 | (c & 0x3f));
                }
                break;
            case '\0': goto bad;
            default: *o++ = *q; break;
            }
        }
        if (out && *q == '"') {
            *o = '\0';
            return out;
        }
bad:
        free(out);
        return NULL;
    }
    return NULL;
}

static char *base64(const unsigned char *data, int len)
{
    char *s = malloc(4 * ((len + 2) / 3) + 1);

    if (s)
        EVP_EncodeBlock((unsigned char *)s, data, len);
    return s;
}

/* The base64 DER ECDSA signature of text with key, malloc'ed; NULL on failure. */
static char *sign(EVP_PKEY *key, const char *text)
{
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    unsigned char sig[128];
    size_t len = sizeof sig;
    char *s = NULL;

    if (ctx && EVP_DigestSignInit(ctx, NULL, EVP_sha256(), NULL, key) == 1 &&
        EVP_DigestSign(ctx, sig, &len, (const unsigned char *)text, strlen(text)) == 1)
        s = base64(sig, (int)len);
    EVP_MD_CTX_free(ctx);
    return s;
}

static const char *key_path(void)
{
    static char path[1024];
    const char *file = getenv("SHIM_FIDO2_KEY_FILE");

    if (file && *file)
        return file;
    snprintf(path, sizeof path, "%s/.fido2-stand-in-key", getenv("HOME") ? getenv("HOME") : ".");
    return path;
}

/* The whole key file, malloc'ed; NULL when there is none. */
static char *read_key_file(const char *path)
{
    FILE *f = fopen(path, "r");
    char *text = NULL;
    size_t len = 0, n;
    char chunk[4096];

    if (!f)
        return NULL;
    while ((n = fread(chunk, 1, sizeof chunk, f)) > 0) {
        char *more = realloc(text, len + n + 1);
        if (!more)
            break;
        text = more;
        memcpy(text + len, chunk, n);
        len += n;
    }
    fclose(f);
    if (!text)
        text = calloc(1, 1);
    else
        text[len] = '\0';
    return text;
}

/* Register (make the key pair of rpId) or authenticate (sign with it): the answer JSON, malloc'ed, or NULL and err. */
static char *use_key(const char *request, Fido2Error *err, int registering)
{
    const char *path = key_path();
    char *rp = json_str(request, "rpId"), *challenge = json_str(request, "challenge");
    char *pin = json_str(request, "pin"), *wanted = json_str(request, "credentialId");
    char *file = NULL, *line, *next, *answer = NULL, *signature = NULL, *public_key = NULL;
    char cred_id[33] = "", *key_b64 = NULL;
    EVP_PKEY *key = NULL;

    err->error_code = 0;
    err->error_text = NULL;
    pthread_mutex_lock(&key_lock);
    if (!(file = read_key_file(path))) {
        char text[1100];
        snprintf(text, sizeof text, "no security key (no key file %s)", path);
        fail(err, FIDO_ERR_TX, text);
        goto out;
    }
    if (!rp || !*rp || !challenge || !*challenge) {
        fail(err, FIDO_ERR_INVALID_PARAMETER, "rpId or challenge missing");
        goto out;
    }
    if (!pin) {
        fail(err, FIDO_ERR_PIN_REQUIRED, "PIN required");
        goto out;
    }
    line = strtok_r(file, "\r\n", &next);
    if (!line || strncmp(line, "pin ", 4) || strcmp(line + 4, pin)) {
        fail(err, FIDO_ERR_PIN_INVALID, "PIN invalid");
        goto out;
    }

    if (registering) {
        unsigned char id[16], *der = NULL;
        int der_len;
        FILE *f;
        if (!(key = EVP_EC_gen("P-256")) || RAND_bytes(id, sizeof id) != 1 ||
            (der_len = i2d_PrivateKey(key, &der)) <= 0) {
            fail(err, -9, "cannot make a key pair");
            goto out;
        }
        for (int i = 0; i < 16; i++)
            sprintf(cred_id + 2 * i, "%02x", id[i]);
        key_b64 = base64(der, der_len);
        OPENSSL_free(der);
        if (!key_b64 || !(f = fopen(path, "w"))) {
            fail(err, -9, "cannot write the key file");
            goto out;
        }
        fprintf(f, "%s\n", line);
        while ((line = strtok_r(NULL, "\r\n", &next))) {
            size_t n = strlen(rp);
            if (strncmp(line, rp, n) || line[n] != ' ')
                fprintf(f, "%s\n", line);
        }
        fprintf(f, "%s %s %s\n", rp, cred_id, key_b64);
        fclose(f);
    } else {
        while ((line = strtok_r(NULL, "\r\n", &next))) {
            char name[512], id[33], b64[512];
            unsigned char der[384];
            const unsigned char *p = der;
            int len;
            if (sscanf(line, "%511s %32s %511s", name, id, b64) != 3 || strcmp(name, rp) ||
                (wanted && *wanted && strcmp(id, wanted)))
                continue;
            if ((len = EVP_DecodeBlock(der, (const unsigned char *)b64, (int)strlen(b64))) > 0 &&
                (key = d2i_AutoPrivateKey(NULL, &p, len)))
                snprintf(cred_id, sizeof cred_id, "%s", id);
            break;
        }
        if (!key) {
            fail(err, FIDO_ERR_NO_CREDENTIALS, "no credential for this relying party on the key");
            goto out;
        }
    }

    if (!(signature = sign(key, challenge))) {
        fail(err, -9, "cannot sign");
        goto out;
    }
    if (registering) {
        unsigned char *der = NULL;
        int der_len = i2d_PUBKEY(key, &der);
        public_key = der_len > 0 ? base64(der, der_len) : NULL;
        OPENSSL_free(der);
    }
    size_t size = strlen(signature) + (public_key ? strlen(public_key) : 0) + 128;
    if ((answer = malloc(size)))
        snprintf(answer, size, "{\"credentialId\":\"%s\",%s%s%s\"signature\":\"%s\"}", cred_id,
                 public_key ? "\"publicKey\":\"" : "", public_key ? public_key : "", public_key ? "\"," : "", signature);
    fido2_log(1, "FIDO2 stand-in key: %s for '%s' with credential %s", registering ? "registered" : "signed", rp, cred_id);

out:
    pthread_mutex_unlock(&key_lock);
    EVP_PKEY_free(key);
    free(rp), free(challenge), free(pin), free(wanted), free(file), free(key_b64), free(signature), free(public_key);
    return answer;
}

SHIM_EXPORT char *shim_fido2_register(const char *request, Fido2Error *err)
{
    return use_key(request ? request : "", err, 1);
}

SHIM_EXPORT char *shim_fido2_authenticate(const char *request, Fido2Error *err)
{
    return use_key(request ? request : "", err, 0);
}
