using System;
using System.Security.Cryptography;
using static System.Array;

// This class adds a level of protection to sensitive data held in memory by zeroing the array when the object is disposed.
// Warning: If you use the AsSpan method, know what you're doing first.  If you create a copy of
// the reference and use it after disposing, with good original intent or with malicious intent,
// bad things can happen, such as reading zeroed data.
namespace Shared.Cryptography;

public sealed class SecureBytes : IDisposable
{
    /// <summary>
    /// A new instance on each access, so disposing one does not affect any other.
    /// </summary>
    public static SecureBytes Empty => new(Empty<byte>());

    public int Length => _buffer.Length;

    private byte[] _buffer;
    private bool _disposed;

    /// <summary>
    /// Keeps the caller's array without copying, so the caller's reference also sees zeros after
    /// disposal. Null becomes empty.
    /// </summary>
    public SecureBytes(byte[] buffer) => _buffer = buffer ?? Empty<byte>();

    public ReadOnlySpan<byte> AsSpan() => _buffer;

    public ReadOnlyMemory<byte> AsMemory() => _buffer;

    /// <summary>
    /// The clone owns a copy of the bytes and is disposed separately.
    /// </summary>
    public SecureBytes Clone() => new(AsMemory().ToArray());

    /// <summary>
    /// Repeated calls do nothing. Afterwards Length is 0, and spans or memory taken earlier still
    /// point at the zeroed array.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        if (_buffer.Length != 0)
        {
            CryptographicOperations.ZeroMemory(_buffer); // write over the memory addressed by the array
        }

        _buffer = Empty<byte>();

        _disposed = true;

        GC.SuppressFinalize(this);
    }
}
