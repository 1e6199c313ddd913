using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using SyriVan.HostSupervision;

namespace SyriVan.Tests.HostSupervision;

public class AgentControlLinkTests
{
    /// <summary>
    /// Pings go out every 100 ms, but an answer may take up to 30 s, so slow runs never end a link
    /// by ping timeout.
    /// </summary>
    static readonly SupervisionOptions Fast = new()
    {
        AcceptTimeout = TimeSpan.FromSeconds(10),
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PingInterval = TimeSpan.FromMilliseconds(100),
        PingTimeout = TimeSpan.FromSeconds(30),
    };

    [Fact]
    public async Task HostAndAgentShakeHandsAndCarryFramesBothWays()
    {
        var nonce = AgentControlChannel.NewNonce();
        var hostGot = new TaskCompletionSource<(HostMessageKind, byte[])>();
        var agentGot = new TaskCompletionSource<(FeedbackMessageKind, byte[])>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        var host = AgentControlHost.AcceptAndMonitorAsync(nonce, Fast, ch =>
        {
            ch.HostMessageReceived += (k, p) => hostGot.TrySetResult((k, p.ToArray()));
            _ = ch.SendFeedbackAsync(FeedbackMessageKind.KeyframeRequest, new byte[] { 7, 8 });
        }, ct: cts.Token);
        // The agent runs in this same process, linked to the host above by the shared nonce.
        var agent = AgentControlLink.RunAsync(nonce, Environment.ProcessId, Fast, cts.Token, ch =>
        {
            ch.FeedbackReceived += (k, p) => agentGot.TrySetResult((k, p.ToArray()));
            _ = ch.SendHostMessageAsync(HostMessageKind.TileManifest, new byte[] { 1, 2, 3 });
        });

        var (hk, hp) = await hostGot.Task.WaitAsync(cts.Token);
        var (fk, fp) = await agentGot.Task.WaitAsync(cts.Token);
        Assert.Equal(HostMessageKind.TileManifest, hk);
        Assert.Equal(new byte[] { 1, 2, 3 }, hp);
        Assert.Equal(FeedbackMessageKind.KeyframeRequest, fk);
        Assert.Equal(new byte[] { 7, 8 }, fp);

        // Pings run meanwhile; a caller's stop ends both sides as Stopped.
        await Task.Delay(300);
        cts.Cancel();
        // After a caller's cancel, both sides report Stopped, not Dropped.
        Assert.Equal(AgentLinkOutcome.Stopped, (await host).Outcome);
        Assert.Equal(AgentLinkOutcome.Stopped, (await agent).Outcome);
    }

    [Fact]
    public async Task WrongNonceIsRefusedAsConnectFailed()
    {
        var nonce = AgentControlChannel.NewNonce();
        var host = AgentControlHost.AcceptAndMonitorAsync(nonce, Fast);
        await using var pipe = await ConnectRawAsync(nonce);
        // Frame type 0 carries the hello; only the nonce is wrong, so the handshake is refused.
        await WriteFrameAsync(pipe, 0, Encoding.UTF8.GetBytes("{\"type\":\"hello\",\"nonce\":\"wrong\",\"pid\":1}"));

        var result = await host.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(AgentLinkOutcome.ConnectFailed, result.Outcome);
    }

    [Fact]
    public async Task NoAgentEndsAsAcceptTimeout()
    {
        // Only the accept timeout is shortened; nobody ever connects.
        var opts = new SupervisionOptions { AcceptTimeout = TimeSpan.FromMilliseconds(300) };
        var result = await AgentControlHost.AcceptAndMonitorAsync(AgentControlChannel.NewNonce(), opts)
            .WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(AgentLinkOutcome.AcceptTimeout, result.Outcome);
    }

    [Fact]
    public async Task CancelWhilePingIsOutstandingEndsAsStopped()
    {
        var nonce = AgentControlChannel.NewNonce();
        using var cts = new CancellationTokenSource();
        var host = AgentControlHost.AcceptAndMonitorAsync(nonce, Fast, ct: cts.Token);
        // A peer that shakes hands and then never answers a ping.
        await using var pipe = await HelloAsync(nonce);
        // At 100 ms per ping, a ping is left unanswered by now, but 30 s is far off. The end
        // therefore comes from the cancel.
        await Task.Delay(500);
        cts.Cancel();

        var result = await host.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(AgentLinkOutcome.Stopped, result.Outcome);
    }

    [Fact]
    public async Task MalformedControlFrameEndsAsDropped()
    {
        var nonce = AgentControlChannel.NewNonce();
        var host = AgentControlHost.AcceptAndMonitorAsync(nonce, Fast);
        await using var pipe = await HelloAsync(nonce);
        // Bad JSON after a completed handshake ends as Dropped, unlike a bad hello, which ends as
        // ConnectFailed.
        await WriteFrameAsync(pipe, 0, Encoding.UTF8.GetBytes("{not json"));

        var result = await host.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(AgentLinkOutcome.Dropped, result.Outcome);
    }

    static async Task<NamedPipeClientStream> ConnectRawAsync(string nonce)
    {
        // The pipe name is derived from the nonce, so only a peer that knows the nonce finds the
        // host.
        var pipe = new NamedPipeClientStream(".", AgentControlChannel.PipeNameFor(nonce), PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000);
        return pipe;
    }

    static async Task<NamedPipeClientStream> HelloAsync(string nonce)
    {
        var pipe = await ConnectRawAsync(nonce);
        await WriteFrameAsync(pipe, 0, Encoding.UTF8.GetBytes($"{{\"type\":\"hello\",\"nonce\":\"{nonce}\",\"pid\":1}}"));
        // The frame header is one type byte and a big-endian 4-byte length; for example, a
        // 300-byte payload is preceded by 00 00 01 2C.
        var header = new byte[5];
        await pipe.ReadExactlyAsync(header);
        // The payload length is read from header bytes 1 to 4.
        var ack = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1))];
        await pipe.ReadExactlyAsync(ack);
        Assert.Contains("\"ack\"", Encoding.UTF8.GetString(ack));
        return pipe;
    }

    static async Task WriteFrameAsync(Stream s, byte type, byte[] payload)
    {
        var header = new byte[5];
        header[0] = type;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);
        await s.WriteAsync(header);
        await s.WriteAsync(payload);
        await s.FlushAsync();
    }
}
