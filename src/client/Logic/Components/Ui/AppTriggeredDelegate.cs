/*
 * Task-returning app id callback. When several handlers are attached, invoking it returns only the
 * last handler's Task.
 */
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui
{
    public delegate Task AppTriggeredDelegate(string id);
}
