/*
 * Shared, prebuilt JSON-RPC results that handlers return instead of building their own: one
 * success carrying true and a set of errors, each pairing a negative code with a localized display
 * message.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

public static class EmpowerJsonRpcReturnCodes
{
    public const int FunctionErrorReturnCode = -10;
    public static readonly EmpowerJsonRpcResult GeneralSuccess                = EmpowerJsonRpcResult.CreateResult(true);
    /// <summary>
    /// Error codes are grouped by range: -1 to -4 for general failures, -101 for an invalid login
    /// state, -200 for a malformed URI and -2001 for a user action id that is not found.
    /// </summary>
    public static readonly EmpowerJsonRpcResult GeneralError                  = EmpowerJsonRpcResult.CreateError(-1, Client.Resources.DisplayMessages.JsonRpcErrorRequestFailed);
    public static readonly EmpowerJsonRpcResult InternalError                 = EmpowerJsonRpcResult.CreateError(-2, Client.Resources.DisplayMessages.JsonRpcErrorInternalError);
    public static readonly EmpowerJsonRpcResult NotImplementedError           = EmpowerJsonRpcResult.CreateError(-3, Client.Resources.DisplayMessages.JsonRpcErrorNotImplemented);
    public static readonly EmpowerJsonRpcResult TimeoutError                  = EmpowerJsonRpcResult.CreateError(-4, Client.Resources.DisplayMessages.JsonRpcErrorTimeout);
    public static readonly EmpowerJsonRpcResult LoginStateInvalid             = EmpowerJsonRpcResult.CreateError(-101, Client.Resources.DisplayMessages.JsonRpcLoginStateInvalid);
    public static readonly EmpowerJsonRpcResult BadUriFormatError             = EmpowerJsonRpcResult.CreateError(-200, Client.Resources.DisplayMessages.JsonRpcBadUriFormat);
    public static readonly EmpowerJsonRpcResult UaRequestNotFoundError        = EmpowerJsonRpcResult.CreateError(-2001, Client.Resources.DisplayMessages.JsonRpcUaRequestNotFound);

}
