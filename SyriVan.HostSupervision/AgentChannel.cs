using System.Collections.Concurrent;

namespace SyriVan.HostSupervision;

/// <summary>
/// One authenticated control link (agent ⇄ service, or controller ⇄ service).
/// Marshals typed <see cref="AgentFrame"/>s and routes them: Control frames drive the
/// correlation-id <see cref="PingAsync"/> primitive and the enrol-token relay; Media/Input/Feedback/
/// HostMessage frames go to registered consumers. <see cref="RunAsync"/> reports how the link ended
/// (stopped by the caller, or dropped); what to do about a drop is the consumer's decision.
/// </summary>
public sealed class AgentChannel : IAsyncDisposable
{
    private readonly Stream _stream;
    // Every send path is serialized: sends may arrive on concurrent threads for one channel,
    // and unserialized writes would interleave frames mid-payload.
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Keyed by ping id; an entry lives from send until its pong, timeout, cancellation or link
    /// failure, and is removed on each of those paths, so late pongs find nothing and are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<bool>> _pendingPings = new();
    private int _pingId;

    internal AgentChannel(Stream stream, int? peerPid)
    {
        _stream = stream;
        PeerPid = peerPid;
    }

    /// <summary>The peer's claimed PID (its own claim, not verified by this channel).</summary>
    public int? PeerPid { get; }

    /// <summary>Received media frames (tile batches).</summary>
    public event Action<ReadOnlyMemory<byte>>? MediaReceived;

    /// <summary>Received input frames.</summary>
    public event Action<ReadOnlyMemory<byte>>? InputReceived;

    /// <summary>
    /// Received feedback frames: the first payload byte is the <see cref="FeedbackMessageKind"/>,
    /// the rest is handed over as the kind's payload.
    /// </summary>
    public event Action<FeedbackMessageKind, ReadOnlyMemory<byte>>? FeedbackReceived;

    /// <summary>Send one media frame batch.</summary>
    public ValueTask SendMediaAsync(ReadOnlyMemory<byte> tileBatch, CancellationToken ct = default)
        => WriteFrameAsync(AgentFrameType.Media, tileBatch, ct);

    /// <summary>Send one input event.</summary>
    public ValueTask SendInputAsync(ReadOnlyMemory<byte> inputEvent, CancellationToken ct = default)
        => WriteFrameAsync(AgentFrameType.Input, inputEvent, ct);

    /// <summary>Send one feedback event — see <see cref="FeedbackReceived"/> for the frame layout.</summary>
    public ValueTask SendFeedbackAsync(FeedbackMessageKind kind, ReadOnlyMemory<byte> payload = default, CancellationToken ct = default)
    {
        var buf = new byte[1 + payload.Length];
        buf[0] = (byte)kind;
        if (!payload.IsEmpty) payload.CopyTo(buf.AsMemory(1));
        return WriteFrameAsync(AgentFrameType.Feedback, buf, ct);
    }

    /// <summary>Received agent-initiated host commands (the HOST decides policy — the agent merely requests).</summary>
    public event Action<HostMessageKind, ReadOnlyMemory<byte>>? HostMessageReceived;

    /// <summary>
    /// Agent-initiated host command (agent → host): the first frame byte is the
    /// <see cref="HostMessageKind"/>, followed by the kind's payload.
    /// </summary>
    public ValueTask SendHostMessageAsync(HostMessageKind kind, ReadOnlyMemory<byte> payload = default, CancellationToken ct = default)
    {
        var buf = new byte[1 + payload.Length];
        buf[0] = (byte)kind;
        if (!payload.IsEmpty) payload.CopyTo(buf.AsMemory(1));
        return WriteFrameAsync(AgentFrameType.HostMessage, buf, ct);
    }

    /// <summary>Host-sourced minted-token relay.</summary>
    public event Action<string>? EnrolTokenReceived;

    public ValueTask SendEnrolTokenAsync(string token, CancellationToken ct = default)
        => WriteControlAsync(new ControlMessage("enrol-token", Token: token), ct);

    /// <summary>
    /// CORRELATION-ID ping with a BOUNDED wait: sends a numbered `ping`, resolves when the matching
    /// `pong` is demultiplexed by the read loop. False ⇒ unresponsive within <paramref name="timeout"/>,
    /// link dead, or cancelled.
    /// </summary>
    public async Task<bool> PingAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // Interlocked keeps ids unique when several callers ping one channel at once; the id
        // travels in the Pid field of the control message.
        var id = Interlocked.Increment(ref _pingId);
        // Continuations run asynchronously so the read loop completing a pong does not run the
        // waiting caller's code on its own thread and stall demultiplexing.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the ping is written, so a pong that arrives immediately still finds
        // its entry.
        _pendingPings[id] = tcs;
        try
        {
            await WriteControlAsync(new ControlMessage("ping", Pid: id), ct).ConfigureAwait(false);
            return await tcs.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // A timeout only reports unresponsive; the channel itself stays open for the caller to
            // decide.
            return false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own token maps to false; other cancellations propagate.
            return false;
        }
        finally
        {
            // Always removed, so a timed-out id cannot leak or be resolved later.
            _pendingPings.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Read loop: demultiplex until the link dies. Returns Stopped when the caller cancelled,
    /// otherwise a Drop carrying the reason; pending pings are failed either way.
    /// </summary>
    public async Task<AgentLinkResult> RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                AgentFrameData? frame;
                try
                {
                    frame = await AgentFrame.ReadAsync(_stream, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return AgentLinkResult.Stopped;
                }
                catch (Exception ex)
                {
                    // A read failure ends the link, so waiting pings resolve false now instead of
                    // running out their timeouts.
                    FailPendingPings();
                    return AgentLinkResult.Drop(ex.Message);
                }
                // A null frame means the peer closed the stream cleanly, which is still reported
                // as a drop.
                if (frame is null) { FailPendingPings(); return AgentLinkResult.Drop("peer closed the channel"); }
                // Dispatch is awaited inline, so a slow handler delays reading the next frame;
                // ping replies go out on this same loop.
                try { await DispatchAsync(frame.Value, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return AgentLinkResult.Stopped;
                }
                catch (Exception ex)
                {
                    // A malformed control frame or a reply to a closed peer also ends the link as
                    // a result, never as an exception.
                    FailPendingPings();
                    return AgentLinkResult.Drop(ex.Message);
                }
            }
            return AgentLinkResult.Stopped;
        }
        finally
        {
            // Repeated after the drop paths so every exit, including caller cancellation, releases
            // pending pings.
            FailPendingPings();
        }
    }

    private async ValueTask DispatchAsync(AgentFrameData frame, CancellationToken ct)
    {
        switch (frame.Type)
        {
            case AgentFrameType.Control:
                var msg = AgentFrame.AsControl(frame);
                if (msg is null) return;
                // Incoming pings are echoed with the same id so the sender can match the pong.
                if (msg.Type == "ping")
                    await WriteControlAsync(new ControlMessage("pong", Pid: msg.Pid), ct).ConfigureAwait(false);
                else if (msg.Type == "pong" && msg.Pid is { } pid
                    && _pendingPings.TryRemove(pid, out var tcs))
                    tcs.TrySetResult(true);
                else if (msg.Type == "enrol-token" && !string.IsNullOrEmpty(msg.Token))
                {
                    // Handler exceptions are swallowed here and below so one faulty consumer
                    // cannot end the read loop.
                    try { EnrolTokenReceived?.Invoke(msg.Token!); } catch { /* surface resilient */ }
                }
                break;
            case AgentFrameType.Media:
                try { MediaReceived?.Invoke(frame.Payload); } catch { }
                break;
            case AgentFrameType.Input:
                try { InputReceived?.Invoke(frame.Payload); } catch { }
                break;
            case AgentFrameType.Feedback:
                // An empty feedback frame has no kind byte and is dropped silently; the same
                // applies to host messages.
                if (frame.Payload.Length >= 1)
                {
                    var fk = (FeedbackMessageKind)frame.Payload[0];
                    // Slices the received buffer rather than copying it, so the handler sees bytes
                    // after the kind byte.
                    var fbPayload = frame.Payload.AsMemory(1);
                    try { FeedbackReceived?.Invoke(fk, fbPayload); } catch { }
                }
                break;
            case AgentFrameType.HostMessage:
                if (frame.Payload.Length >= 1)
                {
                    var hk = (HostMessageKind)frame.Payload[0];
                    var hmPayload = frame.Payload.AsMemory(1);
                    try { HostMessageReceived?.Invoke(hk, hmPayload); } catch { }
                }
                break;
        }
    }

    private async ValueTask WriteFrameAsync(AgentFrameType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Both write paths share this one lock, so control replies and media frames never
        // interleave.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try { await AgentFrame.WriteAsync(_stream, type, payload, ct).ConfigureAwait(false); }
        finally { _writeLock.Release(); }
    }

    private async ValueTask WriteControlAsync(ControlMessage msg, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try { await AgentFrame.WriteControlAsync(_stream, msg, ct).ConfigureAwait(false); }
        finally { _writeLock.Release(); }
    }

    private void FailPendingPings()
    {
        // TryRemove guards against a concurrent pong or PingAsync cleanup taking the same entry.
        foreach (var kv in _pendingPings)
            if (_pendingPings.TryRemove(kv.Key, out var tcs)) tcs.TrySetResult(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Pings are failed before the stream closes so no waiter is left pending on a disposed
        // channel.
        FailPendingPings();
        _writeLock.Dispose();
        await _stream.DisposeAsync().ConfigureAwait(false);
    }
}
