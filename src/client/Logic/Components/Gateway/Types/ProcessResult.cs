/*
 * Outcome of a processing step: Continue, Failed, Success or Aborted, numbered 0 to 3.
 */
namespace Shared.Client.Logic.Components.Gateway.Types
{
    public enum ProcessResult
    {
        Continue,
        Failed,
        Success,
        Aborted
    }
}
