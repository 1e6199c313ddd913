/*
 * Implements ITokenStore without protection: Protect and Unprotect return their input unchanged.
 */
using SyriVan.Core.Abstractions;

namespace SyriVan.Core.Auth;

public sealed class NullTokenStore : ITokenStore
{
    public byte[] Protect(byte[] plaintext, string scope) => plaintext;

    public byte[] Unprotect(byte[] ciphertext, string scope) => ciphertext;
}
