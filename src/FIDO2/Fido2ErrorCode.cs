/*
 * Result codes for FIDO2 operations. Zero is no error, negative values cover transfer and internal
 * failures, positive values are authenticator codes, and 999 is user cancellation.
 */
using System;

namespace Shared.FIDO2
{
    [Flags]
    public enum Fido2ErrorCode
    {
        NoError = 0,

        //
        // Usb Rx / Tx
        //
        FidoErrTx = -1,

        //
        // Usb Rx / Tx / Internal Error / Abort
        //
        FidoErrRx = -2,

        FidoErrInternal = -9,

        //
        // Fido Authenticator errors
        //
        FidoErrInvalidParameter = 0x02,
        /// <summary>
        /// PinInvalid is decimal 31 (0x1F), a separate value from FidoErrPinInvalid, which is 0x31
        /// (49).
        /// </summary>
        PinInvalid = 31,
        FidoErrInvalidCredential = 0x22,
        FidoErrNoCredentials = 0x2e,
        FidoErrOperationDenied = 0x27,
        FidoErrUserActionTimeout = 0x2f,
        FidoErrNotAllowed = 0x30,
        FidoErrPinRequired = 0x36,
        FidoErrPinInvalid = 0x31,
        FidoErrPinBlocked = 0x32,
        FidoErrPinAuthInvalid = 0x33,
        FidoErrPinAuthBlocked = 0x34,
        FidoErrActionTimeout = 0x3a,


        /// <summary>
        /// 999 lies far above the largest authenticator code here, 0x3a (58), so it cannot collide
        /// with them.
        /// </summary>
        UserCancelled = 999
    }
}
