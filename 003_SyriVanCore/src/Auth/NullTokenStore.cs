using SyriVan.Core.Abstractions;

/// <summary>
/// Stores token bytes unchanged, without encryption.
/// </summary>
internal sealed class NullTokenStore : ITokenStore
{
    public byte[] Protect(byte[] plaintext, string scope) => plaintext;

    public byte[] Unprotect(byte[] ciphertext, string scope) => ciphertext;
}
