/*
 * Gives one site a line-based text connection that runs through the shared VPN driver. Messages
 * the driver reports for this channel's site id are serialized to JSON and queued in an unbounded
 * channel, where ReadMessage or ReadMessageAsync take them in order. Text passed to SendMessage is
 * buffered until a newline; each complete line is parsed as JSON and sent to the driver as a
 * contract for this site. A driver disconnect or a control channel error for this site cancels the
 * shared token, after which reads fail with IOException.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Json = Shared.Utility.Json;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
{
    private readonly string _siteId;
    private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;

    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// Unbounded, so TryWrite does not wait for readers; it fails only after Dispose completes the
    /// writer.
    /// </summary>
    private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();

    /// <summary>
    /// Holds the text after the last newline between SendMessage calls; it is read and changed only
    /// under _writeLock.
    /// </summary>
    private string _sendBuffer = "";
    private readonly object _writeLock = new object();

    public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
    {
        _siteId = siteId;
        _vpnDriverCommunication = vpnDriverCommunication;

        vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
        vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
        vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
    }

    /// <summary>
    /// Take an incoming message from VpnDriver and filters it, if it is part of this SiteControlChannel, do some
    /// transformations and then write the transformed message to the channel ready for clients to read it.
    /// </summary>
    /// <param name="siteId">The site id of the sender.</param>
    /// <param name="message">The message that has passed through vpnd.</param>
    private void FilterIncomingMessage(string siteId, object? message)
    {
        // Every channel subscribes to the same driver events, so each one drops messages meant for
        // other sites.
        if (siteId != _siteId)
        {
            return;
        }

        string result = Json.Serializer.ToJson(message);

        try
        {
            // Once the writer is completed, TryWrite returns false and the message is dropped
            // without notice.
            _incomingMessages.Writer.TryWrite(result);
        }
        catch (InvalidOperationException)
        {
            // Ignore...
        }
    }
    
    /// <summary>
    /// Handles VPN driver connection changes.
    /// </summary>
    private void ConnectionChanged(bool connected)
    {
        if (!connected)
        {
            // A cancelled CancellationTokenSource cannot be reset, so this channel stays
            // unreadable even if the driver reconnects.
            _cancellationTokenSource.Cancel();
        }
    }

    /// <summary>
    /// Cancels all operations involving this channel.
    /// </summary>
    /// <param name="siteId">The site id of the sender.</param>
    private void Disconnect(string siteId)
    {
        if (siteId != _siteId)
        {
            return;
        }

        _cancellationTokenSource.Cancel();
    }

    public string ReadMessage()
    {
        try
        {
            ValueTask<string> task = _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            // Blocks the calling thread until a message arrives or the token is cancelled.
            return task.AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            throw new IOException($"'{_siteId}': vpnd connection is lost.");
        }
        catch (ChannelClosedException)
        {
            throw new IOException($"'{_siteId}': connection already closed.");
        }
    }

    public async Task<string> ReadMessageAsync()
    {
        try
        {
            return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            throw new IOException($"'{_siteId}': vpnd connection is lost.");
        }
        catch (ChannelClosedException)
        {
            throw new IOException($"'{_siteId}': connection already closed.");
        }
    }

    public void SendMessage(string message)
    {
        lock (_writeLock)
        {
            // For example, "{\"x\":1}\n{\"y\"" sends {"x":1} and keeps {"y" in the buffer; a later
            // ":2}\n" completes it, and {"y":2} is sent.
            _sendBuffer += message;
            int nlIndex;
            while ((nlIndex = _sendBuffer.IndexOf('\n')) != -1)
            {
                string line = _sendBuffer[..nlIndex];
                _sendBuffer = _sendBuffer[(nlIndex + 1)..];
                // A line that is not valid JSON throws here after it has already been removed from
                // the buffer; lines after it in the same call are not sent in that call.
                var jsonMessage = JsonDocument.Parse(line);
                var vpnDriverControlChannelMessageContract = new VpnDriverControlChannelMessageContract
                {
                    SiteId = _siteId,
                    Message = jsonMessage
                };
                // The send happens while the lock is held, so lines from concurrent callers reach
                // the driver whole and in buffer order.
                _vpnDriverCommunication.SendControlChannelMessage(vpnDriverControlChannelMessageContract);
            }
        }
    }

    public Task SendMessageAsync(string message)
    {
        // Runs the synchronous path on the thread pool, sharing the same lock and buffer.
        return Task.Run(() => SendMessage(message));
    }

    public void Dispose()
    {
        _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
        _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
        _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;

        try
        {
            _cancellationTokenSource.Cancel();
            // Complete throws InvalidOperationException if the writer is already completed, for
            // example on a second Dispose.
            _incomingMessages.Writer.Complete();
        }
        catch (InvalidOperationException)
        {
            // Might have already been stopped.
        }
    }
}
