using Microsoft.AspNetCore.Builder;
using SyriVan.Backend.Stub;
using SyriVan.Shared.Services;

namespace SyriVan.Tests.Backend;

/// <summary>The backend stand-in started in-process on a free loopback port, one per test class.</summary>
public sealed class BackendStubServer : IAsyncLifetime
{
    public const string TotpSecret = "JBFHX9CSUMMI2IFV";
    public WebApplication App { get; private set; } = null!;
    public string BaseUrl => App.Urls.First();
    public string RelayUrl => "ws" + BaseUrl["http".Length..] + "/ws";
    /// <summary>The free quota the stand-in starts with.</summary>
    public int FreeSessionSeconds { get; set; } = 600;

    /// <summary>
    /// Port 0 lets the OS pick a free port, and BaseUrl reads the URL back from App.Urls.
    /// FreeSessionSeconds is copied in here, so it must be set before InitializeAsync runs.
    /// </summary>
    public async Task InitializeAsync() => App = await BackendStub.StartAsync("http://127.0.0.1:0", new StubSettings
    {
        FreeSessionSeconds = FreeSessionSeconds,
        Accounts =
        {
            new StubAccount { Email = "ada@test", Password = "pw-ada", Name = "Ada", Passkey = true },
            new StubAccount { Email = "bob@test", Password = "pw-bob", TotpSecret = TotpSecret },
        },
    });

    public async Task DisposeAsync() => await App.DisposeAsync();

    public SyriVanApiClient NewClient(string fingerprint = "fp-client-0123456789abcdef0123456789") => new(BaseUrl, fingerprint);
}
