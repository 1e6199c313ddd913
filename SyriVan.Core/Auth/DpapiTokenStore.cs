using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using SyriVan.Core.Abstractions;

namespace SyriVan.Core.Auth
{
    /// <summary>
    /// Windows DPAPI-backed token store (user scope). The scope string is
    /// passed as the entropy parameter so the same .NET process cannot decrypt
    /// tokens that belong to a different scope (e.g. "refresh" vs "trusted").
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class DpapiTokenStore : ITokenStore
    {
        /// <summary>
        /// Unprotect needs the same scope string as entropy, and it only works under the same
        /// Windows user.
        /// </summary>
        public byte[] Protect(byte[] plaintext, string scope)
        {
            var entropy = Encoding.UTF8.GetBytes(scope);
            return ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser);
        }

        public byte[] Unprotect(byte[] ciphertext, string scope)
        {
            var entropy = Encoding.UTF8.GetBytes(scope);
            return ProtectedData.Unprotect(ciphertext, entropy, DataProtectionScope.CurrentUser);
        }
    }
}
