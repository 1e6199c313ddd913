/*
 * Seals data with DPAPI in LocalMachine scope, which binds it to the machine rather than to a
 * user, so a boot-started service can unseal it. The entropy is a fixed label joined to the scope,
 * so a blob made for one scope does not unseal under another.
 */
using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using SyriVan.Core.Abstractions;

namespace SyriVan.Core.Auth
{
    /// <summary>LocalMachine DPAPI fallback for the boot-started service when TPM machine sealing fails.</summary>
    [SupportedOSPlatform("windows")]
    public sealed class MachineDpapiTokenStore : ITokenStore
    {
        public byte[] Protect(byte[] plaintext, string scope)
        {
            ArgumentNullException.ThrowIfNull(plaintext);
            ArgumentNullException.ThrowIfNull(scope);
            return ProtectedData.Protect(plaintext, Entropy(scope), DataProtectionScope.LocalMachine);
        }

        public byte[] Unprotect(byte[] ciphertext, string scope)
        {
            ArgumentNullException.ThrowIfNull(ciphertext);
            ArgumentNullException.ThrowIfNull(scope);
            return ProtectedData.Unprotect(ciphertext, Entropy(scope), DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// For example scope "machine-device-token" gives the UTF-8 bytes of
        /// "SyriVan-Machine-DeviceToken-v1|machine-device-token".
        /// </summary>
        private static byte[] Entropy(string scope) =>
            Encoding.UTF8.GetBytes("SyriVan-Machine-DeviceToken-v1|" + scope);
    }
}
