using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using OtpNet;
using SyriVan.Shared.Models;
using SyriVan.Shared.Utilities;

namespace SyriVan.Tests.Backend;

public class ApiClientTests(BackendStubServer stub) : IClassFixture<BackendStubServer>
{
    [Fact]
    public async Task PasswordSignInGivesATokenTheBackendAccepts()
    {
        var api = stub.NewClient();
        var login = await api.LoginAsync("ada@test", "pw-ada");
        Assert.True(login.Success);
        api.SetAuthToken(login.Token!);
        Assert.Equal("ada@test", (await api.GetCurrentUserAsync()).User!.Email);
    }

    [Fact]
    public async Task TwoFactorSignInNeedsTheTotpCode()
    {
        var api = stub.NewClient();
        var login = await api.LoginAsync("bob@test", "pw-bob");
        Assert.True(login.Requires2FA);
        Assert.Null(login.Token);
        var code = new Totp(Base32Encoding.ToBytes(BackendStubServer.TotpSecret)).ComputeTotp();
        var verified = await api.Verify2FAAsync(code, login.TempToken!);
        Assert.True(verified.Success);
        Assert.Equal("bob@test", verified.User!.Email);
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        var login = await stub.NewClient().LoginAsync("ada@test", "wrong");
        Assert.False(login.Success);
        Assert.Null(login.Token);
    }

    [Fact]
    public async Task QrLoginIsPendingUntilApprovedAndThenSignsIn()
    {
        var api = stub.NewClient();
        const string secret = "device-secret";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).ToLowerInvariant();
        var created = await api.CreateClientLoginAsync(hash, "test-pc");
        Assert.Equal("pending", (await api.PollClientLoginAsync(created.LoginToken!, secret)).Status);

        using var browser = new HttpClient();
        (await browser.PostAsJsonAsync(created.LoginUrl, new { email = "ada@test", password = "pw-ada" })).EnsureSuccessStatusCode();

        var poll = await api.PollClientLoginAsync(created.LoginToken!, secret);
        Assert.Equal("approved", poll.Status);
        api.SetAuthToken(poll.Token!);
        Assert.True((await api.GetCurrentUserAsync()).Success);
    }

    [Fact]
    public async Task CallsWithoutAValidTokenFail()
    {
        var api = stub.NewClient();
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetHostsAsync());
        api.SetAuthToken("not-issued");
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => api.GetCurrentUserAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }

    [Fact]
    public async Task FoldersAreCreatedRenamedListedAndDeleted()
    {
        var api = await stub.SignedInAsync();
        var folder = (await api.CreateHostFolderAsync("Office", "#ff0000", null)).Folder!;
        Assert.True((await api.UpdateHostFolderAsync(folder.Id, "Lab", null)).Success);
        var listed = Assert.Single((await api.GetHostFoldersAsync()).Folders!, f => f.Id == folder.Id);
        Assert.Equal(("Lab", "#ff0000"), (listed.Name, listed.Color));
        Assert.True((await api.DeleteHostFolderAsync(folder.Id)).Success);
        Assert.DoesNotContain((await api.GetHostFoldersAsync()).Folders!, f => f.Id == folder.Id);
    }

    [Fact]
    public async Task EnrolledPairingIsListedRenamedAndRevoked()
    {
        var api = await stub.SignedInAsync();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var enrol = await api.EnrolUnattendedAsync(new UnattendedEnrolRequest
        {
            HardwareFingerprint = "fp-host-0123456789abcdef0123456789", DeviceName = "desk",
            PublicKeyPem = key.ExportSubjectPublicKeyInfoPem(), KeyStorage = "dpapi-fallback",
            SigningPublicKeyPem = key.ExportSubjectPublicKeyInfoPem(),
        });
        Assert.True(enrol.Success);
        var id = enrol.Pairing!.Id;
        Assert.Contains((await api.GetUnattendedPairingsAsync()).Pairings!, p => p.Id == id && p.IsActive);

        Assert.True((await api.RenameUnattendedPairingAsync(id, "front desk")).Success);
        Assert.True((await api.RevokeUnattendedPairingAsync(id)).Success);
        var pairing = Assert.Single((await api.GetUnattendedPairingsAsync()).Pairings!, p => p.Id == id);
        Assert.Equal(("front desk", false), (pairing.DeviceName, pairing.IsActive));
        var beat = await stub.NewClient().UnattendedHeartbeatAsync(enrol.DeviceToken, "acct", "admin", null, null, null);
        Assert.Equal("pairing-revoked", beat.Reason);
    }

    [Fact]
    public async Task SessionTokensGoToHostAndClientOfOneSessionButNotForAWrongPin()
    {
        var sid = SessionIdGenerator.Generate();
        var pin = PinGenerator.Generate();
        var host = stub.NewClient("fp-host-a-0123456789abcdef0123456789");
        Assert.False(string.IsNullOrEmpty((await host.GetSessionTokenAsync(sid, pin, "host", "")).JwtToken));

        var client = stub.NewClient();
        var authorize = await client.AuthorizeClientSessionAsync("fp-client", sid, pin, null, "linux", false);
        Assert.Equal(("free", 600), (authorize.Tier, authorize.TimeLimitSeconds));
        Assert.False(string.IsNullOrEmpty((await client.GetSessionTokenAsync(sid, pin, "client", null)).JwtToken));
        var wrong = await client.GetSessionTokenAsync(sid, pin + "1", "client", null);
        Assert.False(wrong.Success);
        Assert.Null(wrong.JwtToken);
    }
}
