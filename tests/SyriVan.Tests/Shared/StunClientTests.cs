using System.Diagnostics;
using System.Net;
using SyriVan.Shared.Network;

namespace SyriVan.Tests.Shared;

/// <summary>Debian's coturn in STUN-only mode on 127.0.0.1, started for these tests.</summary>
public sealed class StunServerFixture : IDisposable
{
    public int Port { get; }
    private readonly Process _process;

    public StunServerFixture()
    {
        LiteNetLinkFixture.FreeUdpPort(out var port);
        Port = port;
        _process = Process.Start(new ProcessStartInfo("turnserver",
            $"-n -S -L 127.0.0.1 -p {port} --no-cli --no-tls --no-dtls --log-file stdout")
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Stdout is read and discarded so the server never blocks on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        // Gives the server a fixed half second to bind. There is no readiness check.
        Thread.Sleep(500);
    }

    public void Dispose()
    {
        try { _process.Kill(); } catch { }
        _process.Dispose();
    }
}

/// <summary>
/// These tests set a process-wide environment variable, so they must not run in parallel.
/// </summary>
[CollectionDefinition("stun-env", DisableParallelization = true)]
public class StunEnvCollection { }

[Collection("stun-env")]
public class StunClientTests : IClassFixture<StunServerFixture>
{
    readonly StunServerFixture _stun;

    public StunClientTests(StunServerFixture stun) => _stun = stun;

    [Fact]
    public async Task DiscoveryFallsBackPastASilentServerToTheMappedAddress()
    {
        // Nothing listens on this free port, so requests sent to it go unanswered.
        LiteNetLinkFixture.FreeUdpPort(out var silent);
        // Servers are listed in order, so the silent one is tried first.
        Environment.SetEnvironmentVariable(StunClient.ServersEnvVar, $"127.0.0.1:{silent}, 127.0.0.1:{_stun.Port}");
        try
        {
            LiteNetLinkFixture.FreeUdpPort(out var local);
            var result = await StunClient.DiscoverWithFallbackAsync(local);

            Assert.True(result.Success);
            Assert.Equal(IPAddress.Loopback, result.PublicIp);
            // There is no NAT on loopback, so the mapped port equals the local one.
            Assert.Equal(local, result.PublicPort);
            Assert.Equal($"127.0.0.1:{_stun.Port}", result.ServerUsed);
            // Both servers appear, the silent one included.
            Assert.Equal(2, result.ServersTried.Count);
            Assert.Equal(SyriVan.Shared.Messages.NatType.OpenInternet, await StunClient.DetectNatTypeAsync(0, result.ServerUsed));
        }
        finally { Environment.SetEnvironmentVariable(StunClient.ServersEnvVar, null); }
    }

    [Fact]
    public async Task NoAnsweringServerGivesNoSuccess()
    {
        LiteNetLinkFixture.FreeUdpPort(out var silent);
        Environment.SetEnvironmentVariable(StunClient.ServersEnvVar, $"127.0.0.1:{silent}");
        try
        {
            // The only server is silent, so discovery must fail without a public address.
            var result = await StunClient.DiscoverWithFallbackAsync();
            Assert.False(result.Success);
            Assert.Null(result.PublicIp);
            Assert.Equal(SyriVan.Shared.Messages.NatType.Unknown, await StunClient.DetectNatTypeAsync());
        }
        finally { Environment.SetEnvironmentVariable(StunClient.ServersEnvVar, null); }
    }
}
