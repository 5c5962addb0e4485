using System.Threading;
using System.Threading.Tasks;
using Shared.FIDO2.Data;

namespace Shared.FIDO2
{
    public interface IFido2Communication
    {
        bool IsNull();

        Task<Fido2Result> RegisterAsync(string challengeJson, CancellationToken cancellationToken);

        Task<Fido2Result> AuthenticateAsync(string challengeJson, CancellationToken cancellationToken);
    }
}
