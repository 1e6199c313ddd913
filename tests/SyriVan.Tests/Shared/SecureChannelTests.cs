using System.Security.Cryptography;
using System.Text;
using SyriVan.Shared.Network;

namespace SyriVan.Tests.Shared;

public class SecureChannelTests
{
    [Fact]
    public void PeersWithOneSecretReadEachOtherAndATamperedMessageThrows()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        // Both channels get the same secret and label, so they derive the same key.
        var label = Encoding.UTF8.GetBytes("SyriVan-WireKey-v1");
        using var a = new SecureChannel();
        using var b = new SecureChannel();
        a.InitializeFromSharedSecret(secret, label);
        b.InitializeFromSharedSecret(secret, label);

        var plain = RandomNumberGenerator.GetBytes(913);
        var sealedMsg = a.Encrypt(plain);
        // 913 plaintext bytes must seal to at most 1018, so that 5 more bytes of framing stay
        // within 1023.
        Assert.True(1 + 4 + sealedMsg.Length <= 1023, "an encrypted tile fragment must fit LiteNetLib's unreliable limit");
        Assert.Equal(plain, b.Decrypt(sealedMsg));
        // Sealing the same plaintext twice must give different bytes.
        Assert.NotEqual(sealedMsg, a.Encrypt(plain));

        // A single flipped bit must fail authentication instead of decrypting.
        sealedMsg[sealedMsg.Length / 2] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => b.Decrypt(sealedMsg));
    }
}
