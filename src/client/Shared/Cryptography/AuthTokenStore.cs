/*
 * Lazily creates one random URL-safe token per process and returns that same string on later
 * calls; the lock stops two concurrent first callers from each making one.
 */
using System;
using System.Security.Cryptography;
namespace Shared.Cryptography;
public static class AuthTokenStore
    {
        private static readonly object LockObject = new object();
        private static string Token;

        public static string GetOrCreate()
        {
            lock (LockObject)
            {
                if (!string.IsNullOrEmpty(Token))
                {
                    return Token;
                }

                var data = new byte[32];
                RandomNumberGenerator.Fill(data);
                // 32 bytes encode to 44 Base64 characters ending in one '=', so the stored token
                // is 43 characters long.
                Token = Base64UrlEncode(data);
                return Token;
            }
        }

        private static string Base64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data)
              .TrimEnd('=')
              .Replace('+', '-')
              .Replace('/', '_');
        }
    }
