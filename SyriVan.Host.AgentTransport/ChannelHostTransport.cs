using System.Threading.Channels;
using SyriVan.HostSupervision;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Network;

namespace SyriVan.Host.AgentTransport;

/// <summary>
/// <see cref="IHostTransport"/> реализация для capture-процесса внутри Windows-сессии пользователя:
/// вся передача идёт через локальный канал агенту.
/// <para>Исходящие кадры ставятся в bounded-очередь; при полной очереди сообщение
/// отбрасывается (TryWrite возвращает false). Inbound feedback диспатчится в события напрямую:
/// вызывать из них нужно быстро.</para>
/// </summary>
public sealed class ChannelHostTransport : IHostTransport, IAsyncDisposable
{
    // -----------------------------------------------------------------
    // freeze-investigation diagnostics
    // Counts how many capture-tx messages were enqueued to the agent
    // channel, and how many were dropped because the outbound queue
    // was full (the drain task is wedged). Logged once per
    // TxLogEvery so a stalled stream is visible in the capture log.
    // -----------------------------------------------------------------
    private static readonly TimeSpan TxLogEvery = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Tile batches accepted since the last log line; reset to zero by each log in MaybeLogTx.
    /// </summary>
    private long _txTileBatch;
    private long _txTileBatchDropped;
    /// <summary>
    /// Starts at construction time, so the first log can appear no sooner than TxLogEvery after the
    /// transport is created.
    /// </summary>
    private DateTime _lastTxLogUtc = DateTime.UtcNow;
    /// <summary>
    /// At most 256 encoded messages wait for the agent; the 257th is rejected by TryWrite until the
    /// drain task takes one.
    /// </summary>
    private const int OutboundCapacity = 256;

    private readonly AgentChannel _channel;
    private readonly Channel<(HostMessageKind Kind, byte[] Payload)> _outbound;
    private readonly Task _drainTask;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Messages queued but not yet taken by the drain task: raised on accepted writes, lowered on
    /// each read.
    /// </summary>
    private int _queueDepth;

    public ChannelHostTransport(AgentChannel channel, CancellationToken ct = default)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        // Linked so that either the caller's token or DisposeAsync stops the drain loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // FullMode Wait only matters for WriteAsync; Enqueue uses TryWrite, which returns false
        // immediately when full, so producers never block.
        _outbound = Channel.CreateBounded<(HostMessageKind, byte[])>(new BoundedChannelOptions(OutboundCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
        });
        // Subscribed before the drain task starts; feedback handlers run on whatever thread
        // AgentChannel raises the event from.
        _channel.FeedbackReceived += OnFeedback;
        _drainTask = Task.Run(() => DrainAsync(_cts.Token));
    }

    // ---- исходящее ----

    public bool SendWscTileBatch(WscTileBatchMessage batch) =>
        Enqueue(HostMessageKind.WscTileBatch, HostMessageCodec.EncodeTileBatch(batch));

    /// <summary>
    /// All sends except SendWscTileBatch discard the accepted flag, so a full queue drops these
    /// messages silently.
    /// </summary>
    public void SendTileManifest(TileManifestMessage manifest) =>
        Enqueue(HostMessageKind.TileManifest, HostMessageCodec.EncodeTileManifest(manifest));

    public void SendCaptureStatus(CaptureStatusMessage message) =>
        Enqueue(HostMessageKind.CaptureStatus, HostMessageCodec.EncodeCaptureStatus(message));

    public void SendFrameComplete(FrameCompleteMessage frameComplete) =>
        Enqueue(HostMessageKind.FrameComplete, HostMessageCodec.EncodeFrameComplete(frameComplete));

    public void SendMonitorListResponse(MonitorListResponseMessage response) =>
        Enqueue(HostMessageKind.MonitorListResponse, HostMessageCodec.EncodeMonitorListResponse(response));

    public void SendTileGridInfo(TileGridInfoMessage gridInfo) =>
        Enqueue(HostMessageKind.TileGridInfo, HostMessageCodec.EncodeTileGridInfo(gridInfo));

    // ---- file transfer / RPC outbound (capture→UI) ----
    public void SendFileTransferStart(FileTransferStartMessage m) =>
        Enqueue(HostMessageKind.FileTransferStart, HostMessageCodec.EncodeFileTransferStart(m));
    public void SendFileTransferChunk(FileTransferChunkMessage m) =>
        Enqueue(HostMessageKind.FileTransferChunk, HostMessageCodec.EncodeFileTransferChunk(m));
    public void SendFileTransferAck(FileTransferAckMessage m) =>
        Enqueue(HostMessageKind.FileTransferAck, HostMessageCodec.EncodeFileTransferAck(m));
    public void SendFileTransferComplete(FileTransferCompleteMessage m) =>
        Enqueue(HostMessageKind.FileTransferComplete, HostMessageCodec.EncodeFileTransferComplete(m));
    public void SendFileTransferCancel(FileTransferCancelMessage m) =>
        Enqueue(HostMessageKind.FileTransferCancel, HostMessageCodec.EncodeFileTransferCancel(m));
    public void SendRemoteRpcRequest(RemoteRpcRequestMessage m) =>
        Enqueue(HostMessageKind.RemoteRpcRequest, HostMessageCodec.EncodeRemoteRpcRequest(m));
    public void SendRemoteRpcResponse(RemoteRpcResponseMessage m) =>
        Enqueue(HostMessageKind.RemoteRpcResponse, HostMessageCodec.EncodeRemoteRpcResponse(m));

    public event Action<FileTransferStartMessage>? OnFileTransferStart;
    public event Action<FileTransferChunkMessage>? OnFileTransferChunk;
    public event Action<FileTransferAckMessage>? OnFileTransferAck;
    public event Action<FileTransferCompleteMessage>? OnFileTransferComplete;
    public event Action<FileTransferCancelMessage>? OnFileTransferCancel;
    public event Action<RemoteRpcRequestMessage>? OnRemoteRpcRequest;
    public event Action<RemoteRpcResponseMessage>? OnRemoteRpcResponse;

    /// <summary>
    /// Returns false when the queue is full or the writer is completed; the payload is then
    /// discarded, not retried.
    /// </summary>
    private bool Enqueue(HostMessageKind kind, byte[] payload)
    {
        var accepted = _outbound.Writer.TryWrite((kind, payload));
        // Depth is only raised for accepted writes, so a dropped message never skews
        // GetReliableQueueDepth.
        if (accepted)
            Interlocked.Increment(ref _queueDepth);

        // freeze-investigation diagnostics: only count the high-rate
        // tile-batch stream; other kinds (manifests, frame-complete,
        // status) are low-rate and not counted.
        if (kind == HostMessageKind.WscTileBatch)
        {
            // Counting and logging happen on both outcomes, so a run of drops still produces log
            // lines.
            if (accepted) Interlocked.Increment(ref _txTileBatch);
            else Interlocked.Increment(ref _txTileBatchDropped);
            MaybeLogTx();
        }
        return accepted;
    }

    /// <summary>
    /// Called from producer threads without a lock: two callers can both pass the time check, and
    /// one of them then finds zeroed counters and returns at the early exit.
    /// </summary>
    private void MaybeLogTx()
    {
        var now = DateTime.UtcNow;
        // With TxLogEvery at 2 s, at most about one line per 2 s is written, however high the tile
        // rate.
        if (now - _lastTxLogUtc < TxLogEvery) return;
        _lastTxLogUtc = now;
        // Exchange reads and resets in one step, so increments between two log lines are not lost
        // or double-counted.
        var batches = Interlocked.Exchange(ref _txTileBatch, 0);
        var drops = Interlocked.Exchange(ref _txTileBatchDropped, 0);
        // No line when the tile stream is idle.
        if (batches == 0 && drops == 0) return;
        Console.WriteLine(
            $"[capture-tx] tile-batches enqueued={batches} dropped(queue-full)={drops} "
            + $"queueDepth={Volatile.Read(ref _queueDepth)}");
    }

    /// <summary>
    /// Single consumer (SingleReader = true); sends strictly in queue order, one awaited send at a
    /// time.
    /// </summary>
    private async Task DrainAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var (kind, payload) in _outbound.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Decremented when the item is read, before the send, so the depth excludes the
                // message currently being sent.
                Interlocked.Decrement(ref _queueDepth);
                try
                {
                    // A slow agent send holds up the loop; the queue then fills and Enqueue starts
                    // dropping.
                    await _channel.SendHostMessageAsync(kind, payload, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation from the token ends draining; anything still queued is
                    // abandoned.
                    break;
                }
                catch
                {
                    // агента уже нет: отправлять некуда, drain завершается.
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Runs synchronously on the channel's callback thread; a slow subscriber delays every later
    /// feedback message.
    /// </summary>
    private void OnFeedback(FeedbackMessageKind kind, ReadOnlyMemory<byte> memory)
    {
        // Copied once so the decoders, which take byte[], do not depend on the caller's buffer
        // after return.
        var payload = memory.ToArray();
        switch (kind)
        {
            case FeedbackMessageKind.ClientConnected:
                OnClientConnected?.Invoke();
                break;

            case FeedbackMessageKind.KeyframeRequest:
                OnKeyframeRequest?.Invoke();
                break;

            case FeedbackMessageKind.QualitySettings:
            {
                // Decoder exceptions are not caught here and propagate to the event source.
                var (fps, tileSize, adaptive) = FeedbackCodec.DecodeQualitySettings(payload);
                OnQualitySettings?.Invoke(fps, tileSize, adaptive);
                break;
            }

            case FeedbackMessageKind.ClientNetworkProfile:
            {
                var (natType, initialRtt, localIpv4) = FeedbackCodec.DecodeNetworkProfile(payload);
                OnClientNetworkProfile?.Invoke(natType, initialRtt, localIpv4);
                break;
            }

            case FeedbackMessageKind.E2ELatencyFeedback:
                OnE2ELatencyFeedback?.Invoke(FeedbackCodec.DecodeE2ELatency(payload));
                break;

            case FeedbackMessageKind.TileRequest:
                OnTileRequest?.Invoke(FeedbackCodec.DecodeTileRequest(payload));
                break;

            case FeedbackMessageKind.MonitorListRequest:
                OnMonitorListRequest?.Invoke(FeedbackCodec.DecodeMonitorListRequest(payload));
                break;

            case FeedbackMessageKind.MonitorSelect:
                OnMonitorSelect?.Invoke(FeedbackCodec.DecodeMonitorSelect(payload));
                break;

            case FeedbackMessageKind.FileTransferStart:
                OnFileTransferStart?.Invoke(HostMessageCodec.DecodeFileTransferStart(payload));
                break;
            case FeedbackMessageKind.FileTransferChunk:
                OnFileTransferChunk?.Invoke(HostMessageCodec.DecodeFileTransferChunk(payload));
                break;
            case FeedbackMessageKind.FileTransferAck:
                OnFileTransferAck?.Invoke(HostMessageCodec.DecodeFileTransferAck(payload));
                break;
            case FeedbackMessageKind.FileTransferComplete:
                OnFileTransferComplete?.Invoke(HostMessageCodec.DecodeFileTransferComplete(payload));
                break;
            case FeedbackMessageKind.FileTransferCancel:
                OnFileTransferCancel?.Invoke(HostMessageCodec.DecodeFileTransferCancel(payload));
                break;
            case FeedbackMessageKind.RemoteRpcRequest:
                OnRemoteRpcRequest?.Invoke(HostMessageCodec.DecodeRemoteRpcRequest(payload));
                break;
            case FeedbackMessageKind.RemoteRpcResponse:
                OnRemoteRpcResponse?.Invoke(HostMessageCodec.DecodeRemoteRpcResponse(payload));
                // Unknown kinds fall through with no event and no error.
                break;
        }
    }

    // ---- получение / состояние связи ----

    public event Action? OnClientConnected;
    public event Action<int, int, bool>? OnQualitySettings;
    public event Action<string, int, string>? OnClientNetworkProfile;
    public event Action? OnKeyframeRequest;
    public event Action<E2ELatencyFeedbackMessage>? OnE2ELatencyFeedback;
    public event Action<TileRequestMessage>? OnTileRequest;
    public event Action<MonitorListRequestMessage>? OnMonitorListRequest;
    public event Action<MonitorSelectMessage>? OnMonitorSelect;
    #pragma warning disable CS0067
    // Pointer/keyboard events: этот транспорт ввод не доставляет,
    // подписки игнорируются.
    public event Action<SyriVanMessageType, int, int, MouseButton, int>? OnMouseEvent
    {
        // Empty accessors: handlers are never stored, so they are never called.
        add { }
        remove { }
    }
    public event Action<SyriVanMessageType, int, bool, bool, bool>? OnKeyboardEventEx
    {
        add { }
        remove { }
    }
    #pragma warning restore CS0067

    // ---- состояние связи в этом транспорте не отслеживается. ----
    public string ConnectedClientIpv4 => string.Empty;
    /// <summary>
    /// Together with the null Last* values, callers cannot learn client state from this transport
    /// and must rely on the events.
    /// </summary>
    public bool HasConnectedClient => false;
    public (int FrameRate, int TileThreshold, bool AdaptiveQuality)? LastQualitySettings => null;
    public (string NatType, int RttMs, string LocalIp)? LastNetworkProfile => null;
    public int? LastMonitorIndex => null;
    /// <summary>
    /// Both arguments are ignored; every caller sees the single outbound queue depth.
    /// </summary>
    public int GetReliableQueueDepth(byte channel, bool ordered) => Volatile.Read(ref _queueDepth);

    public async ValueTask DisposeAsync()
    {
        // Unsubscribed first so no feedback event is raised into a disposing object.
        _channel.FeedbackReceived -= OnFeedback;
        // Completing the writer makes later Enqueue calls return false instead of adding to a
        // queue nobody reads.
        _outbound.Writer.TryComplete();
        // Cancel is still needed: completion alone would let the drain loop keep sending what is
        // queued, or keep waiting on a stalled send.
        _cts.Cancel();
        try { await _drainTask.ConfigureAwait(false); }
        catch { }
        // Disposed only after the drain task has ended, so the loop never observes a disposed
        // token source.
        _cts.Dispose();
    }
}
