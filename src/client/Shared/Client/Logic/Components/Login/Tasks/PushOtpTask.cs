/*
 * Holds a running task with public flags for cancellation and for whether a result exists.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Tasks;

public class PushOtpTask
{
    public Task Task { get; set; }
    public bool Canceled;
    public bool HasResult;
}
