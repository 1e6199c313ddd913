using System.Security.Cryptography;
using SyriVan.Core.Auth;
using SyriVan.Core.Crypto;

namespace SyriVan.Tests.Core;

public class SoftwareEcdsaHeartbeatSignerTests
{
    [Fact]
    public void SignatureVerifiesWithPublicKeyAndTheKeySurvivesARestart()
    {
        var dir = Directory.CreateTempSubdirectory("syrivan-signer-").FullName;
        var payload = "heartbeat|pairing-7|1700000000"u8.ToArray();
        // The key is kept under a fresh temp directory, so no key from an earlier run is read.
        using var signer = new SoftwareEcdsaHeartbeatSigner(new TokenPersistence(new NullTokenStore(), dir));

        using var verifier = ECDsa.Create();
        verifier.ImportFromPem(signer.PublicKeyPem);
        // Sign gives a DER sequence over SHA-256, the format the verifier is told to expect.
        Assert.True(verifier.VerifyData(payload, signer.Sign(payload)!, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        // A new process reads the key back from disk instead of making another one.
        using var restarted = new SoftwareEcdsaHeartbeatSigner(new TokenPersistence(new NullTokenStore(), dir));
        Assert.Equal(signer.PublicKeyPem, restarted.PublicKeyPem);
    }
}
