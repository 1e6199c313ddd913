using SyriVan.Core.Ipc;
using SyriVan.Tests.Backend;
using SyriVan.Tests.Shared;

namespace SyriVan.Tests.Daemons.Harness;

/// <summary>
/// The backend stand-in in this process, coturn as the STUN server, and the client daemon as its
/// own process pointed at both (all on 127.0.0.1); one per test class.
/// </summary>
public class ClientDaemonFixture : IAsyncLifetime
{
    public BackendStubServer Stub { get; } = new();
    public StunServerFixture Stun { get; } = new();
    public DaemonProcess Daemon { get; private set; } = null!;

    /// <summary>The variables that point a daemon at this fixture's backend, relay and STUN server.</summary>
    public Dictionary<string, string?> BackendEnv() => new()
    {
        ["SYRIVAN_API_BASE_URL"] = Stub.BaseUrl,
        ["SYRIVAN_SIGNALING_URL"] = Stub.RelayUrl,
        ["SYRIVAN_STUN_SERVERS"] = $"127.0.0.1:{Stun.Port}",
    };

    /// <summary>The client daemon's variables: <see cref="BackendEnv"/>, plus what a derived fixture adds.</summary>
    protected virtual Dictionary<string, string?> ClientEnv() => BackendEnv();

    public virtual async Task InitializeAsync()
    {
        await Stub.InitializeAsync();
        Daemon = await DaemonProcess.StartAsync(DaemonProcess.ProgramDll("SyriVan.Client.Daemon"),
            DaemonRole.Client, ClientEnv());
    }

    public virtual async Task DisposeAsync()
    {
        if (Daemon is not null) await Daemon.DisposeAsync();
        await Stub.DisposeAsync();
        Stun.Dispose();
    }
}
