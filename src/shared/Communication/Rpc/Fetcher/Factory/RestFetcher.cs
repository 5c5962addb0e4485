/*
 * Performs REST calls against a controller over one connection at a time. Connect resolves
 * addresses and opens a connection to the first one that does not fail with IOException. Fetch and
 * Upload then build headers and run the call through MakeRequest, while ResetConnection and
 * Dispose drop the current connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Communication.Rest;
using Shared.Communication.Rest.Factory;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Ssl.Exceptions;

namespace Shared.Communication.Rpc.Fetcher.Factory;

public partial class RestFetcher(JsonRestConnectionFactory rest, string caCertificate, SpaConfig spa, string overrideSrcIp, HttpAcceptHeader? acceptHeader = null)
    : IRestFetcher
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly JsonRestConnectionFactory _jsonRest = rest;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly string _caCertificate = caCertificate;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly SpaConfig _spa = spa;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly string _overrideSrcIp = overrideSrcIp;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly HttpAcceptHeader? _acceptHeader = acceptHeader;

    private RestBase _restConnection;

    /// <summary>
    /// Set by ResetConnection so that the address loop in Connect stops before trying another
    /// address.
    /// </summary>
    private bool _resetting;

    public void Connect()
    {
        _resetting = false;
        _jsonRest.ResolveIps();
        while (_jsonRest.HasMoreIps() && !_resetting)
        {
            try
            {
                _restConnection = _jsonRest.CreateRest(_caCertificate, _spa, _overrideSrcIp);
            }
            catch (Exception e) when (e is IOException)
            {
                // Only IOException moves on to the next address, and other exceptions leave
                // Connect at once. On the last address the IOException is rethrown.
                _jsonRest.NextIp();
                if (!_jsonRest.HasMoreIps())
                {
                    throw;
                }

                continue;
            }

            break;
        }

        // This is reached with no connection when no addresses were resolved or when a reset
        // stopped the loop first.
        if (_restConnection is null)
        {
            throw new SslConnectException(DisplayMessages.CouldNotEstablishConnection);
        }
    }

    public void ResetConnection()
    {
        _resetting = true;
        _restConnection?.Dispose();
        // Clearing the field lets a later Connect fill it anew and keeps Dispose from disposing
        // the same connection twice.
        _restConnection = null;
    }

    public void Dispose()
    {
        _restConnection?.Dispose();
        _restConnection = null;
    }

    public TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData, AuthorizationHeader? header, int extraTimeout = 0) where TReturnType : new()
    {
        // The location holds the method before the first colon, so "post:/api/items" gives POST
        // and "/api/items".
        GetMethodAndPath(location, out HttpMethod restMethod, out string path);
        var headerDictionary = PrepareHeaders(header);
        RestBase.JsonRestResult<TReturnType> jsonRestResult = MakeRequest(restConnection => restConnection.Request<TReturnType>(restMethod, path, inData, headerDictionary, extraTimeout));
        return jsonRestResult.JsonObject;
    }

    public void Upload(string uri, string filePath, AuthorizationHeader header)
    {
        HttpHeaderDictionary headerDictionary = PrepareHeaders(header);
        MakeRequest(restConnection =>
        {
            restConnection.Upload(uri, filePath, headerDictionary);
            // The null only gives the lambda a return value, since the upload has no result.
            return (object)null;
        });
    }

    private HttpHeaderDictionary PrepareHeaders(AuthorizationHeader? authHeader)
    {
        var headers = new HttpHeaderDictionary();
        if (authHeader is not null)
        {
            AddAuthorizationHeader(headers, authHeader);
        }

        // An Accept set here comes after the default Accept that RestBase.Request adds.
        if (_acceptHeader is not null)
        {
            AddAcceptHeader(headers, _acceptHeader);
        }

        return headers;
    }

    private static void GetMethodAndPath(string location, out HttpMethod method, out string path)
    {
        var methodSeparatorIndex = location.IndexOf(':');
        if (methodSeparatorIndex == -1)
        {
            throw new FormatException($"Must have a REST method in the location (method:path). '{location}'");
        }

        // The method text is upper-cased so "get" and "GET" both parse, and the path keeps any
        // further colons.
        var methodString = location[..methodSeparatorIndex].ToUpper();
        method = HttpRequestReader.MethodFromString(methodString);

        path = location[(methodSeparatorIndex + 1)..];
    }

    private static void AddAuthorizationHeader(HttpHeaderDictionary headers, AuthorizationHeader header) => headers.Add("Authorization", header.Authorization);

    private static void AddAcceptHeader(HttpHeaderDictionary headers, HttpAcceptHeader header) => headers.Add("Accept", header.Accept);
}
