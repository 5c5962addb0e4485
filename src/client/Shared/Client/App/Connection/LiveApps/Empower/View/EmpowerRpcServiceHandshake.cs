/*
 * Runs a two-call key exchange over RPC, with state held in the key pair and wrapping-key fields
 * between the calls. startKeyExchange takes the client's base64 uncompressed P-256 public key and
 * makes a fresh ephemeral pair. It derives a 32-byte wrapping key as the SHA-256 hash of the ECDH
 * secret and returns the server's public key in the same base64 format. finalizeKeyExchange must
 * come after a start. It decrypts an AES-GCM payload with the wrapping key and stores the
 * plaintext, base64-encoded, as AppSettings.CryptoKey. It then clears that state, so each finalize
 * needs its own start.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

public class EmpowerRpcServiceHandshake
{
    public EmpowerRpcServiceHandshake(StatusProvider statusProvider) => _statusProvider = statusProvider;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private StatusProvider _statusProvider;

    protected StatusProvider StatusProvider
    {
        get => _statusProvider;
    }

    private ECDiffieHellman? _ecdh;   // ephemeral curve key pair
    private byte[]?          _dhWrappingKey; // = derived shared secret  (32 bytes)

    public string startKeyExchange(string publicKey)
    {
        byte[] clientPublicKey = Convert.FromBase64String(publicKey);
        // An uncompressed point is the 0x04 prefix followed by the 32-byte X and 32-byte Y, 65
        // bytes in all. Anything else is logged and rejected with the function error code.
        // Malformed base64 already throws a FormatException in FromBase64String.
        if (clientPublicKey.Length != 65 || clientPublicKey[0] != 0x04)
        {
            Log.Error("Invalid client ECDH public key");
            throw new LocalRpcException("Invalid client ECDH public key") { ErrorCode = EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode };
        }

        // ephemeral ECDH P-256 pair – start fresh to avoid reusing a stale object
        _ecdh?.Dispose();
        // A repeated start replaces the earlier pair, and the derived key is overwritten below.
        _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        ECParameters clientParameters = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q =
                new ECPoint
                    {
                        X = clientPublicKey[1..33],
                        Y = clientPublicKey[33..65]
                    }
        };

        using ECDiffieHellman client = ECDiffieHellman.Create(clientParameters);

        // generate shared wrapping key
        _dhWrappingKey = _ecdh.DeriveKeyFromHash(client.PublicKey, HashAlgorithmName.SHA256);

        // export public key and send it to client
        ECParameters serverParameters = _ecdh.ExportParameters(false);
        // Each P-256 coordinate is 32 bytes, so X fills bytes 1 to 32 and Y fills bytes 33 to 64.
        byte[]       serverPublicKey = new byte[65]; // 65-byte uncompressed public key

        serverPublicKey[0] = 0x04;
        Buffer.BlockCopy(serverParameters.Q.X, 0, serverPublicKey, 1, 32);
        Buffer.BlockCopy(serverParameters.Q.Y, 0, serverPublicKey, 33, 32);

        return Convert.ToBase64String(serverPublicKey);
    }

    public void finalizeKeyExchange(string encrypted)
    {
        if (_dhWrappingKey == null || _ecdh == null)
        {
            throw new LocalRpcException("DH not initiated") { ErrorCode = EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode };
        }

        byte[] buf = Convert.FromBase64String(encrypted);
        // Payloads shorter than the 12-byte nonce plus the 16-byte tag are rejected. A payload of
        // exactly 28 bytes has an empty ciphertext and yields an empty key.
        if (buf.Length < 28) // nonce + tag
            throw new LocalRpcException("Invalid payload") { ErrorCode = EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode };

        // | nonce 12 | cipher     | tag 16
        byte[] nonce      = buf[..12];
        byte[] cipherBlob = buf[12..];          // ciphertext + tag
        byte[] tag        = cipherBlob[^16..];  // last 16 bytes
        byte[] ciphertext = cipherBlob[..^16];

        // GCM plaintext is as long as the ciphertext. A 60-byte payload splits into a 12-byte
        // nonce, 32 bytes of ciphertext and a 16-byte tag, giving a 32-byte secret.
        byte[] secret = new byte[ciphertext.Length];
        try
        {
            using AesGcm gcm = new AesGcm(_dhWrappingKey, AesGcm.TagByteSizes.MaxSize);
            gcm.Decrypt(nonce, ciphertext, tag, secret);
        }
        catch (CryptographicException)
        {
            // A wrong key or an altered payload fails the tag check here. Because this throws
            // before the state is cleared, the key pair and wrapping key remain in place.
            throw new LocalRpcException("DH finalize failed") { ErrorCode = EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode };
        }

        // The decrypted secret becomes the app's stored crypto key.
        StatusProvider.AppSettings.CryptoKey = Convert.ToBase64String(secret);

        if (_dhWrappingKey != null)
        {
            // The wrapping key bytes are zeroed before the reference is dropped and the pair is
            // disposed.
            Array.Clear(_dhWrappingKey, 0, _dhWrappingKey.Length); // zero wrapping key
        }
        _dhWrappingKey = null;
        _ecdh.Dispose();
        _ecdh = null;
    }
}
