/*
 * Keeps one ECDSA key pair for signing heartbeats. The private key is stored as PEM text in
 * TokenPersistence, and the public key is exposed as SubjectPublicKeyInfo PEM. The constructor
 * either imports the stored key or creates and saves a new P-256 key, so PublicKeyPem is always
 * set afterwards. Signing uses SHA-256 and returns a DER signature, or null after disposal or on
 * any error.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using SyriVan.Core.Abstractions;
using SyriVan.Core.Auth;

namespace SyriVan.Core.Crypto
{
    /// <summary>
    /// Machine-local P-256/SHA-256 heartbeat signer.
    /// The private key is kept in the token persistence. If no key is stored, or the
    /// stored one cannot be imported, a new keypair is created and saved.
    /// </summary>
    public sealed class SoftwareEcdsaHeartbeatSigner : IHeartbeatSigner, IDisposable
    {
        private const string KeyScope = "unattended-heartbeat-signing-key";

        private readonly TokenPersistence _persistence;
        private readonly ECDsa _ecdsa;
        private bool _disposed;

        /// <summary>
        /// This is false only after Dispose, since the constructor always leaves a key in place.
        /// </summary>
        public bool HasKey => !_disposed;

        public SoftwareEcdsaHeartbeatSigner(TokenPersistence persistence)
        {
            _persistence = persistence;

            var existing = _persistence.Load(KeyScope);
            if (!string.IsNullOrEmpty(existing))
            {
                try
                {
                    // An imported PEM sets its own curve, so a stored key on a curve other than
                    // P-256 is kept as it is.
                    _ecdsa = ECDsa.Create();
                    _ecdsa.ImportFromPem(existing);
                }
                catch
                {
                    // Corrupt or incompatible stored key: rotate.
                    try { _ecdsa?.Dispose(); } catch { }
                    // The replacement key is saved at once, overwriting the unreadable stored
                    // value, so later runs load this key.
                    _ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    Persist();
                }
            }
            else
            {
                _ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                Persist();
            }

            PublicKeyPem = ExportSubjectPublicKeyInfoPem(_ecdsa);
        }

        public string PublicKeyPem { get; }

        public byte[]? Sign(byte[] payload)
        {
            if (_disposed) return null;
            try
            {
                // Rfc3279DerSequence encodes r and s as an ASN.1 SEQUENCE of two INTEGERs rather
                // than as fixed-width r||s.
                return _ecdsa.SignData(
                    payload,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence);
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _ecdsa.Dispose(); } catch { }
        }

        private void Persist()
        {
            _persistence.Save(KeyScope, ExportECPrivateKeyPem(_ecdsa), rememberMe: true);
        }

        private static string ExportECPrivateKeyPem(ECDsa key)
        {
            return PemEncode("EC PRIVATE KEY", key.ExportECPrivateKey());
        }

        private static string ExportSubjectPublicKeyInfoPem(ECDsa key)
        {
            return PemEncode("PUBLIC KEY", key.ExportSubjectPublicKeyInfo());
        }

        /// <summary>
        /// Wraps the Base64 text at 64 characters per line with '\n' endings. For example, 100
        /// Base64 characters give one line of 64 and one of 36 between the BEGIN and END lines.
        /// </summary>
        private static string PemEncode(string label, byte[] der)
        {
            var b64 = Convert.ToBase64String(der);
            var sb = new StringBuilder(b64.Length + 64);
            sb.Append("-----BEGIN ").Append(label).Append("-----\n");
            for (var i = 0; i < b64.Length; i += 64)
            {
                sb.Append(b64, i, Math.Min(64, b64.Length - i)).Append('\n');
            }
            sb.Append("-----END ").Append(label).Append("-----\n");
            return sb.ToString();
        }
    }
}
