namespace Shared.FIDO2.Data
{
    public struct Fido2Error
    {
        public Fido2ErrorCode error_code;
        public string error_text;

        public bool IsPinInvalid()
        {
            return error_code == Fido2ErrorCode.PinInvalid
                   || error_code == Fido2ErrorCode.FidoErrPinInvalid
                   || error_code == Fido2ErrorCode.FidoErrPinAuthInvalid
                   || error_code == Fido2ErrorCode.FidoErrPinAuthBlocked;
        }

        public bool IsPinRequired()
        {
            return error_code == Fido2ErrorCode.FidoErrPinRequired;
        }

        public bool IsInvalidKey()
        {
            return error_code == Fido2ErrorCode.FidoErrInvalidCredential
                   || error_code == Fido2ErrorCode.FidoErrNoCredentials;
        }

        public bool ShouldRetry()
        {
            return error_code == Fido2ErrorCode.FidoErrTx
                   || error_code == Fido2ErrorCode.FidoErrRx
                   || error_code == Fido2ErrorCode.FidoErrUserActionTimeout
                   || error_code == Fido2ErrorCode.FidoErrActionTimeout;
        }
    }
}
