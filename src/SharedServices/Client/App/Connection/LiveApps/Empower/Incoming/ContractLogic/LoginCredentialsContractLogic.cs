using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCredentialsContractLogic : EmpowerLoginActionContractLogic<LoginCredentialsContract, CredentialsLoginAction>
{
    private readonly string? cryptoKey;
    public LoginCredentialsContractLogic(LoginCredentialsContract contract, string? cryptoKey = null)
        : base(contract)
    {
        this.cryptoKey = cryptoKey;
    }

    protected override void SetLoginActionData(CredentialsLoginAction action, LoginCredentialsContract contract)
    {
        action.Username = contract.Username;
        var pass = GetPassword(contract.Password);
        action.Password = pass == null ? null : new SecureBytes(System.Text.Encoding.UTF8.GetBytes(pass));
        action.RememberMe = contract.RememberMe;
        action.UseStoredCredentials = contract.UseStoredCredentials;
    }

    private string? GetPassword(string password)
    {
        if (cryptoKey == null)
        {
            return password;
        }
        try
        {
            return Crypto.DecryptUsingKey(password, cryptoKey);
        }
        catch (Exception)
        {
            return password;
        }
    }
}
