using SyriVan.Shared.Signaling;
using SyriVan.Shared.Utilities;

namespace SyriVan.Tests.Backend;

public class RelayTests(BackendStubServer stub) : IClassFixture<BackendStubServer>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task HostAndClientMeetSwapCandidatesAndBothGetPunchNow()
    {
        var (sid, pin, host) = await RegisterHostAsync();
        using var _ = host;
        var peerReady = new TaskCompletionSource();
        var hostCandidates = new TaskCompletionSource<CandidateInfo[]>();
        var clientCandidates = new TaskCompletionSource<CandidateInfo[]>();
        var hostPunch = new TaskCompletionSource<string[]>();
        var clientPunch = new TaskCompletionSource<string[]>();
        host.OnPeerReady += () => peerReady.TrySetResult();
        host.OnPeerCandidates += c => hostCandidates.TrySetResult(c);
        host.OnPunchNow += e => hostPunch.TrySetResult(e);
        using var client = await ConnectClientAsync(sid, pin);
        client.OnPeerCandidates += c => clientCandidates.TrySetResult(c);
        client.OnPunchNow += e => clientPunch.TrySetResult(e);

        await client.JoinClientAsync(sid, pin);
        await peerReady.Task.WaitAsync(Wait);
        await client.SendCandidatesAsync([new CandidateInfo { Address = "127.0.0.1", Port = 40000, Kind = "host" }]);
        Assert.Equal(40000, Assert.Single(await hostCandidates.Task.WaitAsync(Wait)).Port);
        await host.SendCandidatesAsync([new CandidateInfo { Address = "127.0.0.1", Port = 9050, Kind = "host" }]);
        Assert.Equal(9050, Assert.Single(await clientCandidates.Task.WaitAsync(Wait)).Port);

        await client.SendPunchReadyAsync(sid);
        Assert.Equal(["127.0.0.1:9050"], await clientPunch.Task.WaitAsync(Wait));
        Assert.Equal(["127.0.0.1:40000"], await hostPunch.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task JoiningWithAWrongPinGivesSessionError()
    {
        var (sid, pin, host) = await RegisterHostAsync();
        using var _ = host;
        using var client = await ConnectClientAsync(sid, pin);
        var error = new TaskCompletionSource<string>();
        client.OnError += e => error.TrySetResult(e);
        await client.JoinClientAsync(sid, pin + "0");
        Assert.Contains("session error", await error.Task.WaitAsync(Wait));
    }

    private async Task<(string Sid, string Pin, SignalingClient Host)> RegisterHostAsync()
    {
        var sid = SessionIdGenerator.Generate();
        var pin = PinGenerator.Generate();
        var jwt = (await stub.NewClient("fp-host-" + sid).GetSessionTokenAsync(sid, pin, "host", "")).JwtToken!;
        var host = new SignalingClient();
        Assert.True(await host.ConnectAsync(stub.RelayUrl, jwt));
        await host.RegisterHostAsync(sid, pin);
        for (var until = DateTime.UtcNow + Wait; !host.IsRegistered && DateTime.UtcNow < until;) await Task.Delay(20);
        Assert.True(host.IsRegistered);
        return (sid, pin, host);
    }

    private async Task<SignalingClient> ConnectClientAsync(string sid, string pin)
    {
        var api = stub.NewClient();
        await api.AuthorizeClientSessionAsync("fp-client", sid, pin, null, "linux", false);
        var jwt = (await api.GetSessionTokenAsync(sid, pin, "client", null)).JwtToken!;
        var client = new SignalingClient();
        Assert.True(await client.ConnectAsync(stub.RelayUrl, jwt));
        return client;
    }
}
