/*
 * Provides ICommunication over a TLS connection that the native shim library opens and owns. The
 * connection is identified by _czHandle, where 0 means not connected. Connect resolves the URL
 * host unless an IP is supplied, then passes the IP, the original host name, the validation
 * certificate and optional SPA settings to shim_connect. Send and Read are blocking only; the
 * async variants throw NotSupportedException. A failed write or read fetches the native error,
 * logs it, disposes the handle and throws SslConnectException, after which the instance counts as
 * not connected.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Ssl.Exceptions;
using Shared.Utility.Url;
using Shared.Vpn;

namespace Shared.Ssl;

/// <summary>
/// SSL Communication through the native shim library.
/// </summary>
public class SslSocket(Uri url, string? validationCertificate, SpaConfig? spa,
        string? overrideSrcIp = null, int? timeout = null, string debugName = "") :
    ICommunication
{
    /// <summary>
    /// Passed unscaled to the native calls; the default is 10.
    /// </summary>
    private readonly int _timeout = timeout ?? 10;
    /// <summary>
    /// Native connection handle. 0 means no connection, and Connect refuses to run while it is
    /// nonzero.
    /// </summary>
    private uint _czHandle;
    private DateTime _connectionTime;
    private readonly object _disposeLock = new();

    public void Connect(string? ipAddress = null)
    {
        if (_czHandle != 0)
        {
            Log.Debug($"{DebugInformation()} : Connect: Connecting on a already used czHandle");
            throw new InvalidOperationException("There is already existing handle.");
        }

        var hostName = "";
        var hostToUse = url.Host;
        // A null result from UrlLookup means resolution failed, which is reported as
        // DnsNotResolvedException.
        var ipAddressToUse = ipAddress ?? UrlLookup.Lookup(url)?.Host;
        if (ipAddressToUse == null)
        {
            throw new DnsNotResolvedException("Failed to resolve hostname.");
        }

        // Uri.Host keeps brackets around IPv6 literals, so the resolved IPv6 address is bracketed
        // to compare it with url.Host below.
        if (ipAddressToUse.Contains(":"))
        {
            ipAddressToUse = "[" + ipAddressToUse + "]";
        }

        // In case we passed a non hostname url
        if (ipAddressToUse != url.Host)
        {
            if (!url.Host.Contains(":") && !IPAddress.TryParse(url.Host, out _))
            {
                hostName = url.Host;
            }

            hostToUse = ipAddressToUse;
        }

        // The native side gets bare addresses, so brackets are removed once the comparison is
        // done.
        hostToUse = hostToUse.Replace("[", "").Replace("]", "");

        Log.Info($"Trying to connect '{hostName}/{hostToUse}' with SPA key name '{spa?.Name}'.");
        // The presence of a SPA config alone selects "udp-tcp" mode; its name and key are passed
        // as is.
        var mode = spa == null ? "none" : "udp-tcp";

        // Tunnel, DTLS and QUIC are off, and no client certificate or client version is sent.
        _czHandle = SslWrapper.shim_connect(url.Host, hostName, hostToUse,
            url.Port, _timeout, false, false, false, null, validationCertificate, mode,
            spa?.Name, spa?.Key, overrideSrcIp, null, out var vpnDriverError);
        // A zero handle means failure; the native error code is turned into the exception that is
        // thrown.
        if (_czHandle == 0)
        {
            Log.Info(
                $"{DebugInformation()} : Connection failed. {vpnDriverError.ToLogString()}");
            throw vpnDriverError.VpnErrorCode.ToException();
        }

        Log.Debug(
            $"{DebugInformation()} : Connect: Connected {debugName}");
        // Recorded for LogErrorMaybe, which logs errors shortly after connecting at a higher
        // level.
        _connectionTime = DateTime.Now;
    }

    public void Send(byte[] data)
    {
        if (_czHandle == 0)
        {
            Log.Debug(
                $"{DebugInformation()} : Send: Tried to send on a closed socket");
            throw new SslConnectException("Socket is not connected.");
        }

        if (Log.IsDumpEnabled)
        {
            var text = BufferAsString(data);
            Log.Dump(
                $"{DebugInformation()} : Send: octetCount {data.Length}, data: '{text}'");
        }

        var octetsWritten = SslWrapper.shim_write(_czHandle, data, data.Length, _timeout);
        // Zeroes the caller's array after writing, so callers must not reuse its contents.
        // data.Length is unchanged, so the check below still works.
        Array.Clear(data, 0, data.Length);
        if (octetsWritten != data.Length)
        {
            SslWrapper.shim_get_last_error(_czHandle, out var vpnDriverError);
            LogErrorMaybe(
                $"{DebugInformation()}: Send failed. Bytes written '{octetsWritten}' is not equal to '{data.Length}'. {vpnDriverError.ToLogString()}");
            // The handle is released before throwing, so the instance counts as not connected
            // afterwards.
            Dispose();
            throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
        }
    }

    public Task SendAsync(byte[] data)
    {
        throw new NotSupportedException();
    }

    private static bool IsPrintableString(string str)
    {
        foreach (var c in str)
        {
            // Tab and other control characters mark the text as binary; only newline and carriage
            // return are allowed.
            if (char.IsControl(c) && c != '\n' && c != '\r')
            {
                return false;
            }
        }

        return true;
    }

    private static string BufferAsString(byte[] receivedBuffer)
    {
        // Invalid UTF-8 decodes to replacement characters, which are not control characters, so
        // such data can still be logged as text rather than Base64.
        var printableBuffer = Encoding.UTF8.GetString(receivedBuffer, 0, receivedBuffer.Length);
        if (IsPrintableString(printableBuffer))
        {
            return printableBuffer;
        }

        return Convert.ToBase64String(receivedBuffer);
    }

    /// <summary>
    /// For authentication we need to use timeout to wait for the user to loginrather than the default.
    /// </summary>
    public byte[] Read(int extraTimeout = 0)
    {
        if (_czHandle == 0)
        {
            Log.Debug($"{DebugInformation()} : Read: Tried to read on a closed socket.");
            throw new SslConnectException("Socket is not connected.");
        }

        var buffer = new byte[16384];

        // extraTimeout is added unscaled to the base timeout.
        var octetCount = SslWrapper.shim_read(_czHandle, buffer, buffer.Length,
            _timeout + extraTimeout);

        // Any count of zero or less, including a peer close, falls through to the failure path
        // below.
        if (octetCount > 0)
        {
            var receivedData = new byte[octetCount];
            Array.Copy(buffer, receivedData, octetCount);
            // The data is copied out into an array of exact length, and the work buffer is zeroed.
            Array.Clear(buffer, 0, buffer.Length);

            if (Log.IsDumpEnabled)
            {
                var text = BufferAsString(receivedData);
                Log.Dump(
                    $"{DebugInformation()} : Read: octetCount {octetCount}, data: '{text}'");
            }

            return receivedData;
        }

        SslWrapper.shim_get_last_error(_czHandle, out var vpnDriverError);
        LogErrorMaybe(DebugInformation() + ": Read failed: '" + vpnDriverError.ToLogString() +
                      "'");
        Dispose();
        throw new SslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
    }

    public Task<byte[]> ReadAsync()
    {
        throw new NotSupportedException();
    }

    [SuppressMessage("ReSharper", "SuggestVarOrType_Elsewhere")]
    private string DebugInformation()
    {
        var threadId = Thread.CurrentThread.ManagedThreadId;
        return $"{debugName} {PrintAddress()} H{_czHandle} [[{threadId}]]";
    }

    public void Dispose()
    {
        // The lock keeps concurrent Dispose calls (for example, from a failed Read and an owner)
        // from disconnecting the same handle twice.
        lock (_disposeLock)
        {
            if (_czHandle != 0)
            {
                Log.Debug(DebugInformation() + " : Dispose " + debugName);
                SslWrapper.shim_disconnect(_czHandle);
                _czHandle = 0;
            }
        }
    }

    private string PrintAddress()
    {
        var str = "";
        if (url != null)
        {
            str += " (" + url.Host + ":" + url.Port + ")";
        }

        return str;
    }

    private void LogErrorMaybe(string error)
    {
        // Errors more than 10 s after connecting are logged at Debug, and earlier ones at Info. If
        // Connect never succeeded, _connectionTime is DateTime.MinValue, so the error goes to
        // Debug.
        if (_connectionTime < DateTime.Now.Subtract(TimeSpan.FromSeconds(10)))
        {
            Log.Debug(error);
        }
        else
        {
            Log.Info(error);
        }
    }
}
