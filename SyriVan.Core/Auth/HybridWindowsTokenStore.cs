using System;
using System.Runtime.Versioning;
using SyriVan.Core.Abstractions;

namespace SyriVan.Core.Auth
{
    /// <summary>
    /// Windows <see cref="ITokenStore"/>: prefers TPM 2.0 (CurrentUser scope) and
    /// transparently falls back to classic DPAPI when the TPM is unavailable. It can
    /// read blobs in either format, so a device migrates from DPAPI to TPM the next
    /// time a token is saved, with no forced logout.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class HybridWindowsTokenStore : ITokenStore, IDisposable
    {
        private readonly DpapiTokenStore _dpapi = new();
        private readonly TpmSealedTokenStore? _tpm;
        private bool _disposed;

        public bool TpmAvailable => _tpm != null;
        public string? TpmFailureReason { get; }

        public HybridWindowsTokenStore()
        {
            // CurrentUser scope: bound to the logged-in interactive user.
            if (TpmSealedTokenStore.TryCreate(out var tpm, out var failure, requireLocalMachine: false))
                _tpm = tpm;
            else
                TpmFailureReason = failure;
        }

        /// <summary>
        /// New blobs are TPM-sealed whenever TPM creation succeeded in the constructor.
        /// Availability is not re-checked later.
        /// </summary>
        public byte[] Protect(byte[] plaintext, string scope)
            => _tpm is not null ? _tpm.Protect(plaintext, scope) : _dpapi.Protect(plaintext, scope);

        public byte[] Unprotect(byte[] ciphertext, string scope)
        {
            // Blobs that are not in TPM format always go to DPAPI. A TPM-format blob read while no
            // TPM is available is also handed to DPAPI.
            if (TpmSealedTokenStore.IsTpmFormat(ciphertext) && _tpm is not null)
                return _tpm.Unprotect(ciphertext, scope);
            return _dpapi.Unprotect(ciphertext, scope);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _tpm?.Dispose();
        }
    }
}
