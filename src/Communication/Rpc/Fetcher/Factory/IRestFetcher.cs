/*
 * Disposable client that connects, fetches typed results from a location with an authorization
 * header, uploads a file, and can reset its connection.
 */
using System;
using Shared.Client.Logic.Components.Controller;
using Shared.Debug;

namespace Shared.Communication.Rpc.Fetcher.Factory
{
    public interface IRestFetcher : IDisposable
    {
        void Connect();

        /// <summary>
        /// TReturnType needs a public parameterless constructor because of the new() constraint,
        /// and extraTimeout defaults to 0, so callers may leave it out.
        /// </summary>
        TReturnType Fetch<TReturnType, TParameterType>(string location, TParameterType inData,
                                                       AuthorizationHeader header, int extraTimeout = 0) where TReturnType : new();

        void Upload(string uri, string filePath, AuthorizationHeader header);

        void ResetConnection();
    }
}
