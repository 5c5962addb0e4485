using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

public class EmpowerJsonRpcResult
{
    private readonly object? _result;
    private readonly int _errorCode;
    private readonly string? _errorMessage;
    private readonly bool _isError;

    private EmpowerJsonRpcResult(object? result, bool isError, int errorCode, string? errorMessage)
    {
        _result = result;
        _isError = isError;
        _errorCode = errorCode;
        _errorMessage = errorMessage;
    }

    public static EmpowerJsonRpcResult CreateResult(object? result) => new(result, false, 0, null);

    public static EmpowerJsonRpcResult CreateError(int code, string message) => new(null, true, code, message);

    public static EmpowerJsonRpcResult CreateErrorWithCustomMessage(string message) =>
        CreateError(EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode, message);

    /// <summary>
    /// Returns the value for the JSON-RPC result; an error is thrown so that the UI receives it as JSON-RPC error.
    /// </summary>
    public object? GetResultObject()
    {
        if (_isError)
            throw new LocalRpcException(_errorMessage) { ErrorCode = _errorCode };

        return _result;
    }
}
