/*
 * Owns a single JSON-RPC connection to the VPN driver, built on a text channel from the factory,
 * with VpnDriverRpcService handling incoming calls. Every public method takes _threadLock, so
 * connecting, closing, notifications and requests run one at a time, and a blocking request holds
 * the lock until it returns. Connect replaces any existing connection, and the library's
 * disconnect event is re-raised as OnDisconnected.
 */
using System;
using System.IO;
using Shared.Communication;
using Shared.Communication.Rpc;
using Shared.Communication.Rpc.Factory;
using StreamJsonRpc;
using Microsoft.VisualStudio.Threading;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnRpc
{
    private readonly VpnDriverRpcService service;
    private readonly ITextCommunicationFactory vpnDriverCommunicationFactory;
    private JsonRpc _rpc;

    private readonly object _threadLock;

    public VpnRpc(VpnDriverRpcService service, ITextCommunicationFactory vpnDriverCommunicationFactory)
    {
        this.service = service;
        this.vpnDriverCommunicationFactory = vpnDriverCommunicationFactory;
        _threadLock = new object();
    }

    public delegate void DisconnectedDelegate();

    public event DisconnectedDelegate OnDisconnected;

    public void Close()
    {
        lock (_threadLock)
        {
            if (_rpc == null)
            {
                Log.Warn($"RPC not started");
                return;
            }

            // Unsubscribing before Dispose keeps this deliberate close from being reported through
            // OnDisconnected.
            _rpc.Disconnected -= RpcOnDisconnected;
            _rpc.Dispose();
            _rpc = null;
        }
    }

    public void Connect()
    {
        lock (_threadLock)
        {
            if (_rpc != null)
            {
                Log.Debug($"RPC already started");
                // Close re-enters _threadLock, which Monitor allows on the same thread, and drops
                // the old connection before a new one is built.
                Close();
                _rpc = null;
            }

            try
            {
                // Get the stream and protocol implementations
                var communication = vpnDriverCommunicationFactory.Create();
                // Start listening with target object as a handler
                _rpc = JsonRpcFactory.CreateJsonRpc(communication, "VpnRpc", service);

                _rpc.Disconnected += RpcOnDisconnected;
                _rpc.StartListening();
            }
            catch (InvalidOperationException e)
            {
                // Any failure while creating or starting the connection reaches the caller as
                // IOException.
                throw new IOException(e.Message, e);
            }
            catch (Exception e)
            {
                throw new IOException(e.Message, e);
            }
        }
    }

    private void RpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs e)
    {
        OnDisconnected?.Invoke();
    }

    public void Notification(string method, object parameter)
    {
        lock (_threadLock)
        {
            // Notifications are fire-and-forget and skipped when not connected; a null parameter
            // sends the method with no arguments.
            if (parameter is null)
            {
                _rpc?.NotifyAsync(method).Forget();
            }
            else
            {
                _rpc?.NotifyWithParameterObjectAsync(method, parameter).Forget();
            }
        }
    }

    public void Request(string method, object? parameters, int? timeoutMilliseconds)
    {
        lock (_threadLock)
        {
            using var timeOut = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds);
            // Blocks until the response arrives or the timeout token cancels, in which case Wait
            // throws OperationCanceledException; does nothing when not connected.
            _rpc?.InvokeWithParameterObjectAsync(method, parameters, timeOut.Token).Wait(timeOut.Token);
        }
    }

    public T? Request<T>(string method, object? parameters)
    {
        lock (_threadLock)
        {
            // Uses the helper's timeout for a null value; .Result blocks the caller while holding
            // the lock and wraps a failed call in AggregateException.
            using var timeOut = CommunicationHelper.GetTimeoutTokenSource(null);
            // Note! Never use RequestAsync here, that is only possible between server-client
            return _rpc.InvokeWithParameterObjectAsync<T>(method, parameters, timeOut.Token).Result;
        }
    }
}
