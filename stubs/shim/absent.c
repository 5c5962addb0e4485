/*
 * absent.c - stand-in for the product's native library "shim" (libshim.so): the parts that
 * cannot be had here, written from their C# callers (SslWrapper.cs, VpnDriverCommunication.cs,
 * AppSettings.cs); not the vendor's code.
 *
 * Each answers "not available" and never fakes success:
 *  - multi-user mode (MUM): shim_mum_* answer -2 (NO_DLL), which the callers take as "off".
 * (The FIDO2 key is a software authenticator in fido2.c.)
 */
#include "shim.h"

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
