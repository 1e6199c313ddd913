using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using SyriVan.Core.Abstractions;

namespace SyriVan.Core.Auth
{
    /// <summary>
    /// Windows <see cref="ITokenStore"/> sealed by the TPM: an RSA-2048 key that never leaves the
    /// Microsoft Platform Crypto Provider wraps a fresh AES-256-GCM key per blob. The scope string
    /// is the GCM associated data, so a blob opens only under the scope it was sealed with.
    /// Blob layout: "SVTP" | u16 wrapped-key length | wrapped key | 12-byte nonce | 16-byte tag | ciphertext.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class TpmSealedTokenStore : ITokenStore, IDisposable
    {
        private const string KeyName = "SyriVan-TokenSeal-v1";
        private static readonly byte[] Magic = "SVTP"u8.ToArray();
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private readonly CngKey _key;
        private readonly RSACng _rsa;
        private bool _disposed;

        private TpmSealedTokenStore(CngKey key)
        {
            _key = key;
            _rsa = new RSACng(key);
        }

        /// <summary>
        /// Opens the sealing key, creating it on first use: in the machine key store when
        /// requireLocalMachine is true (readable by SYSTEM without a user session), otherwise in
        /// the current user's. Returns false with the reason when there is no usable TPM.
        /// </summary>
        public static bool TryCreate(out TpmSealedTokenStore? store, out string? failure, bool requireLocalMachine)
        {
            store = null;
            failure = null;
            try
            {
                var provider = CngProvider.MicrosoftPlatformCryptoProvider;
                var openOptions = requireLocalMachine ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;
                CngKey key;
                if (CngKey.Exists(KeyName, provider, openOptions))
                {
                    key = CngKey.Open(KeyName, provider, openOptions);
                }
                else
                {
                    var parameters = new CngKeyCreationParameters
                    {
                        Provider = provider,
                        KeyUsage = CngKeyUsages.Decryption,
                        ExportPolicy = CngExportPolicies.None,
                        KeyCreationOptions = requireLocalMachine ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None,
                    };
                    parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
                    key = CngKey.Create(CngAlgorithm.Rsa, KeyName, parameters);
                }
                store = new TpmSealedTokenStore(key);
                return true;
            }
            catch (Exception ex)
            {
                failure = $"TPM unavailable ({(requireLocalMachine ? "machine" : "user")} key): {ex.Message}";
                return false;
            }
        }

        /// <summary>True when the blob carries this store's header (DPAPI blobs never start with it).</summary>
        public static bool IsTpmFormat(byte[] blob) =>
            blob is not null && blob.Length > Magic.Length && blob.AsSpan(0, Magic.Length).SequenceEqual(Magic);

        public byte[] Protect(byte[] plaintext, string scope)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var aesKey = RandomNumberGenerator.GetBytes(32);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var tag = new byte[TagSize];
            var cipher = new byte[plaintext.Length];
            using (var gcm = new AesGcm(aesKey, TagSize))
                gcm.Encrypt(nonce, plaintext, cipher, tag, Encoding.UTF8.GetBytes(scope));
            var wrapped = _rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256);
            CryptographicOperations.ZeroMemory(aesKey);

            var blob = new byte[Magic.Length + 2 + wrapped.Length + NonceSize + TagSize + cipher.Length];
            var span = blob.AsSpan();
            Magic.CopyTo(span);
            span = span[Magic.Length..];
            span[0] = (byte)(wrapped.Length >> 8);
            span[1] = (byte)wrapped.Length;
            span = span[2..];
            wrapped.CopyTo(span);
            nonce.CopyTo(span[wrapped.Length..]);
            tag.CopyTo(span[(wrapped.Length + NonceSize)..]);
            cipher.CopyTo(span[(wrapped.Length + NonceSize + TagSize)..]);
            return blob;
        }

        /// <summary>Throws CryptographicException for a foreign, damaged or other-scope blob.</summary>
        public byte[] Unprotect(byte[] ciphertext, string scope)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!IsTpmFormat(ciphertext) || ciphertext.Length < Magic.Length + 2)
                throw new CryptographicException("Not a TPM-sealed blob.");
            var span = ciphertext.AsSpan(Magic.Length);
            var wrappedLength = (span[0] << 8) | span[1];
            span = span[2..];
            if (span.Length < wrappedLength + NonceSize + TagSize)
                throw new CryptographicException("Truncated TPM-sealed blob.");

            var aesKey = _rsa.Decrypt(span[..wrappedLength].ToArray(), RSAEncryptionPadding.OaepSHA256);
            try
            {
                var nonce = span.Slice(wrappedLength, NonceSize);
                var tag = span.Slice(wrappedLength + NonceSize, TagSize);
                var cipher = span[(wrappedLength + NonceSize + TagSize)..];
                var plain = new byte[cipher.Length];
                using var gcm = new AesGcm(aesKey, TagSize);
                gcm.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes(scope));
                return plain;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(aesKey);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _rsa.Dispose();
            _key.Dispose();
        }
    }
}
