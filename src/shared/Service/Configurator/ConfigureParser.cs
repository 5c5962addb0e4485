using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator;

/// <summary>
/// Reads, stores and removes the configuration that the configurator tool hands to the headless client.
/// </summary>
public class ConfigureParser
{
    private readonly IConfiguratorManager _configuratorManager;
    private readonly Setup _setup;

    public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
    {
        _configuratorManager = configuratorManager;
        _setup = setup;
    }

    public StoredConfigurationContract GetConfig(bool ignoreAuthenticationParameters)
    {
        var config = new StoredConfigurationContract
        {
            ProfileLink = _configuratorManager.ControllerUrl?.ToString(),
            LogLevel = Log.Level.ToString()
        };
        if (ignoreAuthenticationParameters)
            return config;

        config.Username = _configuratorManager.GetCredentials()?.Username;
        config.AuthenticationCertificateName = _configuratorManager.GetAuthenticationCert()?.Name;
        config.LocalComputerCertificateName = _configuratorManager.PreferredAuthenticationCertificateName;
        return config;
    }

    public GenericContract RemoveConfig()
    {
        var controllerUrl = _configuratorManager.ControllerUrl;
        _configuratorManager.RemoveControllerUrl();
        _configuratorManager.RemoveCredentials();
        _configuratorManager.RemoveAuthenticationCertificateName();
        if (controllerUrl != null)
            _configuratorManager.RemoveCaCert(controllerUrl.Host);
        _configuratorManager.RemoveProfilesControlledByAdminCollectives();
        Log.Info("Configuration removed");

        return new GenericContract { Success = true, Message = "The configuration was removed." };
    }

    public List<ParseResultContract> ParseConfigureParams(ConfigurationContract contract)
    {
        var configuratorParams = ConfiguratorParams.ParseFromContract(contract);
        var results = new List<ParseResultContract>();

        if (configuratorParams.ControllerUrl != null)
            results.Add(Apply("Profile link", () => StoreProfileLink(configuratorParams.ControllerUrl)));

        if (configuratorParams.Username != null || configuratorParams.Password != null)
            results.Add(Apply("Credentials", () => StoreCredentials(configuratorParams.Username, configuratorParams.Password)));

        if (configuratorParams.AuthenticationCertificatePath != null)
            results.Add(Apply("Authentication certificate", () => StoreAuthenticationCertificate(
                configuratorParams.AuthenticationCertificatePath, configuratorParams.AuthenticationCertificatePassword)));

        if (configuratorParams.LocalComputerCertificateName != null)
            results.Add(Apply("Local computer certificate", () => StoreLocalComputerCertificateName(configuratorParams.LocalComputerCertificateName)));

        if (configuratorParams.LogLevel is { } logLevel)
            results.Add(Apply("Log level", () => SetLogLevel(logLevel)));

        return results;
    }

    private static ParseResultContract Apply(string field, Func<string> store)
    {
        try
        {
            return new ParseResultContract { Success = true, Response = store() };
        }
        catch (Exception e)
        {
            Log.Warn($"{field} not applied: {e.Message}");
            return new ParseResultContract { Success = false, Response = $"{field} not applied: {e.Message}" };
        }
    }

    private string StoreProfileLink(string profileLink)
    {
        var configuringCollectives = _setup.FetchAllProfiles()
            .Select(profile => profile.ConfiguringCollective)
            .Where(collective => !string.IsNullOrEmpty(collective))
            .Distinct()
            .ToList();
        try
        {
            UrlFormatter.ValidateControllerUrl(profileLink, configuringCollectives, out _);
        }
        catch (UrlException e)
        {
            Log.Warn(e.Message);
            throw new ArgumentException(e.UserFriendlyError);
        }

        _configuratorManager.ControllerUrl = new Uri(profileLink.Trim());
        return "Profile link stored.";
    }

    private string StoreCredentials(string? username, string? password)
    {
        if (string.IsNullOrEmpty(username) || password == null)
            throw new ArgumentException("both username and password are required.");

        _configuratorManager.StoreCredentials(new Credentials(username, password));
        return $"Credentials of user '{username}' stored.";
    }

    private string StoreAuthenticationCertificate(string path, string? password)
    {
        var certificateName = _configuratorManager.StoreAuthenticationCert(path, password);
        return $"Authentication certificate '{certificateName}' stored.";
    }

    private string StoreLocalComputerCertificateName(string certificateName)
    {
        _configuratorManager.PreferredAuthenticationCertificateName = certificateName;
        _configuratorManager.UseLocalComputerCertificateStore = true;
        return $"Certificate '{certificateName}' of the local computer store will be used.";
    }

    private static string SetLogLevel(LogLevel logLevel)
    {
        Log.Level = logLevel;
        return $"Log level set to {logLevel}.";
    }
}
