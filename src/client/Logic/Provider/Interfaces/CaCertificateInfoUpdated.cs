/*
 * Parameterless callback type used by the ICertificateProvider OnCaCertificateUpdated event.
 */
using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void CaCertificateInfoUpdated();
}
