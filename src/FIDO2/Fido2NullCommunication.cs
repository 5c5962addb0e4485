using System.Threading;
using System.Threading.Tasks;
using Shared.FIDO2.Data;

namespace Shared.FIDO2
{
    public class Fido2NullCommunication : IFido2Communication
    {
        public bool IsNull() => true;

        public Task<Fido2Result> RegisterAsync(string challengeJson, CancellationToken cancellationToken)
        {
            return Task.FromResult(Unsupported());
        }

        public Task<Fido2Result> AuthenticateAsync(string challengeJson, CancellationToken cancellationToken)
        {
            return Task.FromResult(Unsupported());
        }

        private static Fido2Result Unsupported()
        {
            return new Fido2Result
            {
                ErrorCode = new Fido2Error
                {
                    error_code = Fido2ErrorCode.FidoErrInternal,
                    error_text = "FIDO2 is not supported on this platform"
                }
            };
        }
    }
}
