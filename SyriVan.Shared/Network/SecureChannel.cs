using System.Security.Cryptography;

namespace SyriVan.Shared.Network;

/// <summary>
/// Per-peer wire encryption: an AES-256-GCM key derived with HKDF-SHA256 from the ECDH shared secret.
/// One key serves both directions over unordered channels, so every message carries its own random nonce:
/// output = nonce (12) ‖ ciphertext ‖ tag (16), 28 bytes more than the input.
/// </summary>
public sealed class SecureChannel : IDisposable
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly object _lock = new();
    private AesGcm? _aes;

    public bool IsInitialized => Volatile.Read(ref _aes) != null;

    /// <summary>Derives the key from the shared secret, with <paramref name="info"/> as the HKDF label.</summary>
    public void InitializeFromSharedSecret(byte[] sharedSecret, ReadOnlySpan<byte> info)
    {
        var key = new byte[32];
        HKDF.DeriveKey(HashAlgorithmName.SHA256, sharedSecret, key, ReadOnlySpan<byte>.Empty, info);
        lock (_lock)
        {
            _aes?.Dispose();
            _aes = new AesGcm(key, TagSize);
        }
        CryptographicOperations.ZeroMemory(key);
    }

    public byte[] Encrypt(byte[] plaintext)
    {
        var output = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        lock (_lock)
        {
            Aes().Encrypt(nonce, plaintext, output.AsSpan(NonceSize, plaintext.Length),
                output.AsSpan(NonceSize + plaintext.Length, TagSize));
        }
        return output;
    }

    /// <summary>Throws <see cref="CryptographicException"/> when the message was altered or is too short.</summary>
    public byte[] Decrypt(byte[] message)
    {
        if (message.Length < NonceSize + TagSize)
            throw new CryptographicException("message too short");
        var plaintext = new byte[message.Length - NonceSize - TagSize];
        lock (_lock)
        {
            Aes().Decrypt(message.AsSpan(0, NonceSize), message.AsSpan(NonceSize, plaintext.Length),
                message.AsSpan(NonceSize + plaintext.Length, TagSize), plaintext);
        }
        return plaintext;
    }

    private AesGcm Aes() => _aes ?? throw new InvalidOperationException("SecureChannel not initialized");

    public void Dispose()
    {
        lock (_lock)
        {
            _aes?.Dispose();
            _aes = null;
        }
    }
}
