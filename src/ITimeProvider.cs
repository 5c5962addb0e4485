using System;

namespace Shared.Client.DeviceClaims.Implementations;

public interface ITimeProvider
{
    DateTime UtcNow { get; }
}
