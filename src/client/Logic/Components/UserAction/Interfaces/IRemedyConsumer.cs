/*
 * Consumes a remedy consumable asynchronously, and a second overload also takes
 * ConsumableProperties.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    public interface IRemedyConsumer
    {
        Task ConsumeAsync(IConsumable consumable);

        Task ConsumeAsync(IConsumable consumable, ConsumableProperties props);
    }
}
