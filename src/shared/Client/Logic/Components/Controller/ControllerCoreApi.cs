using System;
using System.Collections.Generic;
using System.IO;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// The connection to one controller: one fetcher, pinned to the controller's CA, one request at a time.
/// </summary>
public class ControllerCoreApi
{
    /// <summary>
    /// Version of the controller API the client speaks (Accept: application/vnd.evsatix.peer-v&lt;N&gt;+json).
    /// </summary>
    private const int DefaultApiVersion = 1;

    private readonly object _lock = new();
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly MultiFetcherEndpoint _fetcherEndpoint;
    private IControllerFetcher? _fetcher;
    private string? _caCertificate;
    private int _apiVersion = DefaultApiVersion;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _fetcherEndpoint = new MultiFetcherEndpoint(connectionTimeout);
    }

    public bool IsInitialized => _fetcher != null;

    /// <summary>
    /// The controller of the last initialization; kept by <see cref="CleanUp"/>.
    /// </summary>
    public ControllerUrl ControllerUrl { get; private set; }

    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        lock (_lock)
        {
            DisposeFetcher();
            ControllerUrl = controllerUrl;
            _caCertificate = caCertificate;

            var fetcher = CreateFetcher(controllerUrl, caCertificate);
            try
            {
                fetcher.Connect();
            }
            catch
            {
                fetcher.Dispose();
                throw;
            }

            _fetcher = fetcher;
            _overrideSrcIpProvider.OnOverrideSrcUpdated -= HandleOverrideSrcUpdated;
            _overrideSrcIpProvider.OnOverrideSrcUpdated += HandleOverrideSrcUpdated;
        }
    }

    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        lock (_lock)
        {
            _apiVersion = apiVersion;
            Initialize(controllerUrl, caCertificate);
        }
    }

    public void CleanUp()
    {
        ResetConnection(); // ends a request in flight (a pending push), so that the lock comes free at once
        lock (_lock)
        {
            _overrideSrcIpProvider.OnOverrideSrcUpdated -= HandleOverrideSrcUpdated;
            DisposeFetcher();
        }
    }

    public void ResetConnection()
    {
        // Not under the lock: a request hanging on a dead connection must be interruptible.
        _fetcher?.ResetConnection();
    }

    /// <summary>
    /// Fetches the CA certificate of a controller whose CA is not known yet: the TLS connection is not pinned.
    /// </summary>
    /// <returns>The CA certificate, base64 DER.</returns>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        using var fetcher = CreateFetcher(controllerUrl, null);
        try
        {
            fetcher.Connect();
            return fetcher.GetCaCertificate();
        }
        catch (HttpNotAcceptableException e)
        {
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
    }

    public string? GetNextCaCertificate(ClaimsToken claimsToken) =>
        Call(fetcher => fetcher.GetNextCaCertificate(claimsToken));

    public ProviderNameObject? GetIdentityProviderByName(string name) =>
        Call(fetcher => fetcher.GetProviderByName(name));

    public ProviderNameObject? GetIdentityProviderById(Guid id) =>
        Call(fetcher => fetcher.GetProviderById(id));

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie) =>
        Call(fetcher => fetcher.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie));

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) =>
        Call(fetcher => fetcher.InitializeOnBoardingOtpSeed(provider, deviceInfo));

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo,
        string otp, string? radiusState, int extraTimeout) =>
        Call(fetcher => fetcher.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, radiusState, extraTimeout));

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) =>
        Call(fetcher => fetcher.RefreshClaimsToken(claimsToken));

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken) =>
        Call(fetcher => fetcher.Authorize(claimsToken, deviceClaimsToken));

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string? password) =>
        Call(fetcher => fetcher.InitializeOtpSeed(claimsToken, providerId, password));

    public ClaimsToken? GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info) =>
        Call(fetcher => fetcher.GetOtpAuthenticationClaimsToken(claimsToken, info));

    public ClaimsToken? GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info) =>
        Call(fetcher => fetcher.GetEnterPasswordClaimsToken(claimsToken, info));

    public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey) =>
        Call(fetcher => fetcher.SignVpnCertificate(claimsToken, publicKey));

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload) =>
        Call(fetcher => fetcher.DownloadScripts(claimsToken, scriptsToDownload));

    public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string hostname) =>
        Call<object?>(fetcher =>
        {
            fetcher.UploadLogs(claimsToken, filePath, id, hostname);
            return null;
        });

    public void Logout(ClaimsToken claimsToken) =>
        Call<object?>(fetcher =>
        {
            fetcher.Logout(claimsToken);
            return null;
        });

    private T Call<T>(Func<IControllerFetcher, T> request)
    {
        lock (_lock)
        {
            if (_fetcher == null)
            {
                throw new IOException(DisplayMessages.ControllerConnectionError);
            }

            return request(_fetcher);
        }
    }

    private IControllerFetcher CreateFetcher(ControllerUrl controllerUrl, string? caCertificate)
    {
        var acceptHeader = new HttpAcceptHeader { Accept = $"application/vnd.evsatix.peer-v{_apiVersion}+json" };
        var restFetcher = _fetcherEndpoint.GetFetcher(controllerUrl, _overrideSrcIpProvider.OverrideSrcIp, caCertificate, acceptHeader);
        return new ControllerFetcher(restFetcher);
    }

    private void DisposeFetcher()
    {
        _fetcher?.Dispose();
        _fetcher = null;
    }

    private void HandleOverrideSrcUpdated()
    {
        lock (_lock)
        {
            if (_fetcher == null)
            {
                return;
            }

            Log.Info($"Source IP override changed. Reconnecting to controller '{ControllerUrl}'.");
            DisposeFetcher();
            _fetcher = CreateFetcher(ControllerUrl, _caCertificate);
        }
    }
}
