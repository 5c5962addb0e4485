/*
 * Immutable pairing of a request's result value with the exception it failed with, if any.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class AsyncRequestResult<T>
{
    public readonly Exception Exception;
    public readonly T Result;

    public AsyncRequestResult(T result, Exception exception)
    {
        Exception = exception;
        Result = result;
    }
}
