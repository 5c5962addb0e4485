using System.Threading;
using System.Threading.Tasks;
using Shared.FIDO2.Data;

namespace Shared.FIDO2
{
    /// <summary>
    /// Talks to the security key through the native shim: the shim's error code and text become the result's
    /// <see cref="Fido2Error"/>, its answer the result.
    /// </summary>
    public class Fido2ShimCommunication : IFido2Communication
    {
        public bool IsNull() => false;

        public Task<Fido2Result> RegisterAsync(string challengeJson, CancellationToken cancellationToken)
        {
            return Task.Run(() => new Fido2Result
            {
                Result = Fido2Wrapper.shim_fido2_register(challengeJson, out var error),
                ErrorCode = error
            });
        }

        public Task<Fido2Result> AuthenticateAsync(string challengeJson, CancellationToken cancellationToken)
        {
            return Task.Run(() => new Fido2Result
            {
                Result = Fido2Wrapper.shim_fido2_authenticate(challengeJson, out var error),
                ErrorCode = error
            });
        }
    }
}
