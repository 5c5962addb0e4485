/*
 * pack.c - stand-in for the product's native library "shim" (libshim.so): compression of
 * tunnel control payloads, written from its C# caller (VpnProxySite.cs); not the vendor's code.
 *
 * Algorithm 2 = zlib (RFC 1950 stream, as zlib's compress2/uncompress make and read it),
 * algorithm 0 = stored as is. Anything else, or data that does not fit, answers -1.
 */
#include "shim.h"

#include <stdlib.h>
#include <string.h>
#include <zlib.h>

#define ALG_NONE 0
#define ALG_ZLIB 2

/* Packs in[0..inlen) into out[outpos..outpos+outlen); returns the packed length, or -1 when it
 * does not fit (out is then left as it was: the caller sends it uncompressed) or on error. */
SHIM_EXPORT int shim_pack(uint8_t alg, const uint8_t *in, int inlen, uint8_t *out, int outpos, int outlen)
{
    uLongf n;
    Bytef *tmp;
    int r = -1;

    if (!in || !out || inlen < 0 || outpos < 0 || outlen < 0)
        return -1;
    if (alg == ALG_NONE) {
        if (inlen > outlen)
            return -1;
        memmove(out + outpos, in, inlen);
        return inlen;
    }
    if (alg != ALG_ZLIB)
        return -1;
    n = compressBound(inlen);
    if (!(tmp = malloc(n)))
        return -1;
    if (compress2(tmp, &n, in, inlen, Z_DEFAULT_COMPRESSION) == Z_OK && n <= (uLongf)outlen) {
        memcpy(out + outpos, tmp, n);
        r = (int)n;
    }
    free(tmp);
    return r;
}

/* Unpacks in[inpos..inpos+inlen) into out[0..outlen); returns the unpacked length, -1 on error. */
SHIM_EXPORT int shim_unpack(uint8_t alg, const uint8_t *in, int inpos, int inlen, uint8_t *out, int outlen)
{
    uLongf n = (uLongf)outlen;

    if (!in || !out || inpos < 0 || inlen < 0 || outlen < 0)
        return -1;
    if (alg == ALG_NONE) {
        if (inlen > outlen)
            return -1;
        memmove(out, in + inpos, inlen);
        return inlen;
    }
    if (alg != ALG_ZLIB || uncompress(out, &n, in + inpos, (uLong)inlen) != Z_OK)
        return -1;
    return (int)n;
}
