/*
 * Holds the connection, credential, certificate and log-level settings of one configuration
 * request as plain public fields, copied out of a ConfigurationContract by ParseFromContract.
 */
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator;

using Debug;
using Extensions;

public struct ConfiguratorParams
{
    public string ControllerUrl;
    public string Username;
    public string Password;
    public string AuthenticationCertificatePath;
    public string AuthenticationCertificatePassword;
    public string LocalComputerCertificateName;

    public LogLevel? LogLevel;

    /// <summary>
    /// ControllerUrl takes the contract's ProfileLink. LogLevel stays null when the contract has
    /// none, and otherwise is converted with ToLogLevel.
    /// </summary>
    public static ConfiguratorParams ParseFromContract(ConfigurationContract contract)
    {
        return new ConfiguratorParams
        {
            ControllerUrl = contract.ProfileLink,
            Password = contract.Password,
            Username = contract.Username,
            AuthenticationCertificatePath = contract.AuthenticationCertificatePath,
            AuthenticationCertificatePassword = contract.AuthenticationCertificatePassword,
            LocalComputerCertificateName = contract.LocalComputerCertificateName,
            LogLevel = contract.LogLevel?.ToLogLevel()
        };
    }
}
