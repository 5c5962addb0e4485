/*
 * Pairs an error type with its message. Both are fixed at construction.
 */
namespace Shared.Service;

/// <summary>
/// TErrorEnum must have a parameterless constructor.
/// </summary>
public class ServiceError<TErrorEnum> where TErrorEnum:new()
{
    public ServiceError(TErrorEnum errorType, string errorMessage)
    {
        ErrorType = errorType;
        ErrorMessage = errorMessage;
    }

    public TErrorEnum ErrorType { get; }

    public string ErrorMessage { get; }
}
