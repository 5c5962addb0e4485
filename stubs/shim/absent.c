/*
 * absent.c - stand-in for the product's native library "shim" (libshim.so): the parts that
 * cannot be had here, written from their C# callers (SslWrapper.cs, VpnDriverCommunication.cs,
 * AppSettings.cs, ApplicationContext.cs) and the project spec (gateway.md 8(c), login.md 8.4);
 * not the vendor's code.
 *
 * Each answers "not available" and never fakes success:
 *  - multi-user mode (MUM): shim_mum_* answer -2 (NO_DLL), which the callers take as "off";
 *  - FIDO2: only the log sink exists; there is no key to talk to.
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

static shim_log_cb fido2_log_cb;
static int fido2_log_level = -1;

SHIM_EXPORT void shim_fido2_set_log_callback(shim_log_cb cb, int level)
{
    fido2_log_cb = cb;
    fido2_log_level = level;
    if (fido2_log_cb && fido2_log_level >= 1)
        fido2_log_cb("FIDO2: no security key support in this shim stand-in");
}
