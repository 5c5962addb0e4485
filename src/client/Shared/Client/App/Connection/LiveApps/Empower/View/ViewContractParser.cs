/*
 * Picks the view contract for the model's current view. The four connection states (connecting,
 * connected, none connected, partially connected) all use ConnectedView. Login uses LoginView
 * together with the login action. Setup, and any other value, falls back to SetupView. All three
 * views are built once in the constructor from the same setup.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View.Data;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.View
{
    public class ViewContractParser
    {
        private readonly SetupView     _setupView;
        private readonly LoginView     _loginView;
        private readonly ConnectedView _connectedView;

        public ViewContractParser(Setup setup)
        {
            _setupView     = new SetupView(setup);
            _loginView     = new LoginView(setup);
            _connectedView = new ConnectedView(setup);
        }

        /// <summary>
        /// The login action is used only for the Login view. The result is typed as object because
        /// each view returns its own contract type.
        /// </summary>
        public object GetViewData(ILoginAction loginAction, ModelData model)
        {
            return model.View switch
            {
                ModelViewType.Connecting        => _connectedView.GetContract(model),
                ModelViewType.Connected         => _connectedView.GetContract(model),
                ModelViewType.NoneConnected     => _connectedView.GetContract(model),
                ModelViewType.PartiallyConnected => _connectedView.GetContract(model),
                ModelViewType.Login             => _loginView.GetContract(model, loginAction), 
                ModelViewType.Setup             => _setupView.GetContract(model), 
                _                               => _setupView.GetContract(model),
            };
        }
    }
}
