/*
 * Adds nothing to PushOtpTask and shares exactly its task and flags.
 */
namespace Shared.Client.Logic.Components.Login.Tasks;

public class FIDO2OtpTask : PushOtpTask
{
}
