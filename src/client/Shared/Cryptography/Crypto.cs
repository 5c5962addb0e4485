using System;
using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

public static class Crypto
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// Decrypts what the UI encrypted with the key agreed in the key exchange:
    /// base64 of nonce (12) | ciphertext | tag (16), AES-256-GCM.
    /// </summary>
    /// <param name="encrypted">base64 of nonce | ciphertext | tag</param>
    /// <param name="base64Key">the AES-256 key, base64</param>
    /// <returns>the plain text, UTF-8</returns>
    public static string DecryptUsingKey(string encrypted, string base64Key)
    {
        var key = Convert.FromBase64String(base64Key);
        var buffer = Convert.FromBase64String(encrypted);
        var nonce = buffer.AsSpan(0, NonceSize);
        var ciphertext = buffer.AsSpan(NonceSize, buffer.Length - NonceSize - TagSize);
        var tag = buffer.AsSpan(buffer.Length - TagSize);
        var plain = new byte[ciphertext.Length];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(nonce, ciphertext, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
