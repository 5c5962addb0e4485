/*
 * Exposes configuration and status as JSON-RPC methods. Config changes go to a ConfigureParser,
 * while reloads, suspension state and status go to an IServiceConfigHandler. Every method that
 * changes config, and the reload request, ends in ReloadService, which reloads the handler and
 * then calls the subclass's Logout. When the handler reports itself suspended, each reply to a
 * change or reload also carries SuspendedMessage.
 */
using System.Linq;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Service;

public abstract class ConfiguratorJsonRpcService
{
    /// <summary>
    /// Added to the remove, send and reload replies whenever the config handler reports Suspended.
    /// </summary>
    private const string SuspendedMessage = "Client is suspended due to Full Client currently running. Changes will apply when the headless client resumes.";
    private readonly ConfigureParser _configureParser;
    private readonly IServiceConfigHandler _configHandler;
    /// <summary>
    /// Passed to ConfigureParser.GetConfig on every get-config call. Subclasses may set it to
    /// change what that returns.
    /// </summary>
    protected bool IgnoreAuthenticationParameters = false;

    protected ConfiguratorJsonRpcService(ConfigureParser configureParser, IServiceConfigHandler configHandler)
    {
        _configureParser = configureParser;
        _configHandler = configHandler;
    }

    [JsonRpcMethod("get-config")]
    public StoredConfigurationContract GetConfig()
    {
        Log.Info("Received get config request");
        return _configureParser.GetConfig(IgnoreAuthenticationParameters);
    }

    [JsonRpcMethod("remove-config")]
    public GenericContract RemoveConfig()
    {
        Log.Info("Received request to remove config");
        var removeResponse = _configureParser.RemoveConfig();
        // Replaces whatever message the parser put in the reply.
        if (_configHandler.Suspended)
            removeResponse.Message = SuspendedMessage;
        // Runs after removal so the handler reloads without the removed config and the current
        // session is logged out.
        ReloadService();

        return removeResponse;
    }

    [JsonRpcMethod("send-config", UseSingleObjectParameterDeserialization = true)]
    public ConfigurationResponseContract SendConfig(ConfigurationContract config)
    {
        // The request is logged with secrets masked. The profile link is cut to its first quarter
        // plus "...", so a 40-character link logs as its first 10 characters, and each non-null
        // password logs as "***".
        var profileLink = config.ProfileLink;
        if (profileLink != null)
            config.ProfileLink = profileLink[..(profileLink.Length / 4 )] + "...";
        var (password, certificatePassword) = (config.Password, config.AuthenticationCertificatePassword);
        (config.Password, config.AuthenticationCertificatePassword) = (password == null ? null : "***", certificatePassword == null ? null : "***");
        Log.Info($"Received requested configuration '{config.ToJson()}'");
        // The real values go back before parsing, because the parser must receive the unmasked
        // contract.
        config.ProfileLink = profileLink;
        (config.Password, config.AuthenticationCertificatePassword) = (password, certificatePassword);
        var results = _configureParser.ParseConfigureParams(config);
        // Reloads even when every parse result failed.
        ReloadService();
        // The call counts as successful if at least one result succeeded. For example, with three
        // results of which one succeeded, Success is true and the "going to apply" note is
        // appended.
        var configurationParsed = results.Any(result => result.Success);
        if (configurationParsed)
            results.Add(new ParseResultContract{Success = true, Response = "The client is going to apply the new configuration. Check client status to see the result."});
        if (_configHandler.Suspended)
            results.Add(new ParseResultContract{Success = true, Response = SuspendedMessage});
        return new ConfigurationResponseContract{Success = configurationParsed, Results = results};
    }

    [JsonRpcMethod("request-reload")]
    public GenericContract RequestReload()
    {
        Log.Info("Received reload request");
        ReloadService();
        return new GenericContract
        {
            Success = true, Message = _configHandler.Suspended ? SuspendedMessage : null
        };
    }

    /// <summary>
    /// Order matters here: the handler reloads first, then the subclass's Logout ends the current
    /// session.
    /// </summary>
    private void ReloadService()
    {
        _configHandler.Reload();
        Logout();
    }

    /// <summary>
    /// With no parameters, status is requested with a null contract, which the handler treats as
    /// showing details.
    /// </summary>
    [JsonRpcMethod("get-status")]
    public StatusResponseContract GetStatus() => _configHandler.GetStatus(null);

    [JsonRpcMethod("get-status", UseSingleObjectParameterDeserialization = true)]
    public StatusResponseContract GetStatus(StatusContract statusContract)
    {
        Log.Debug($"Received requested status '{statusContract?.ToJson()}'");
        return _configHandler.GetStatus(statusContract);
    }

    /// <summary>
    /// Each subclass decides what logging out means. The method is also callable directly over RPC.
    /// </summary>
    [JsonRpcMethod("logout")]
    public abstract void Logout();
}
