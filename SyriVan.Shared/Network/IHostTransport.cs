using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// What the host's capture side needs from its link to the viewer: <see cref="LiteNetHost"/> on the network,
/// or a local channel to the agent that owns the network link.
/// </summary>
public interface IHostTransport
{
    /// <summary>
    /// CoreHost does not look at the returned value.
    /// </summary>
    bool SendWscTileBatch(WscTileBatchMessage batch);
    void SendTileManifest(TileManifestMessage manifest);
    void SendCaptureStatus(CaptureStatusMessage message);
    void SendFrameComplete(FrameCompleteMessage frameComplete);
    void SendMonitorListResponse(MonitorListResponseMessage response);
    void SendTileGridInfo(TileGridInfoMessage gridInfo);

    /// <summary>
    /// The host uses these only to answer transfers the viewer starts.
    /// </summary>
    void SendFileTransferStart(FileTransferStartMessage m);
    void SendFileTransferChunk(FileTransferChunkMessage m);
    void SendFileTransferAck(FileTransferAckMessage m);
    void SendFileTransferComplete(FileTransferCompleteMessage m);
    void SendFileTransferCancel(FileTransferCancelMessage m);
    void SendRemoteRpcRequest(RemoteRpcRequestMessage m);
    void SendRemoteRpcResponse(RemoteRpcResponseMessage m);

    event Action<FileTransferStartMessage>? OnFileTransferStart;
    event Action<FileTransferChunkMessage>? OnFileTransferChunk;
    event Action<FileTransferAckMessage>? OnFileTransferAck;
    event Action<FileTransferCompleteMessage>? OnFileTransferComplete;
    event Action<FileTransferCancelMessage>? OnFileTransferCancel;
    event Action<RemoteRpcRequestMessage>? OnRemoteRpcRequest;
    event Action<RemoteRpcResponseMessage>? OnRemoteRpcResponse;

    /// <summary>
    /// CoreHost treats this as the start of a session and answers with a full frame.
    /// </summary>
    event Action? OnClientConnected;
    /// <summary>frameRate, tileThreshold, adaptiveQuality.</summary>
    event Action<int, int, bool>? OnQualitySettings;
    /// <summary>natType, rttMs, localIp.</summary>
    event Action<string, int, string>? OnClientNetworkProfile;
    event Action? OnKeyframeRequest;
    event Action<E2ELatencyFeedbackMessage>? OnE2ELatencyFeedback;
    event Action<TileRequestMessage>? OnTileRequest;
    event Action<MonitorListRequestMessage>? OnMonitorListRequest;
    event Action<MonitorSelectMessage>? OnMonitorSelect;
    /// <summary>kind, x, y, button, delta.</summary>
    event Action<SyriVanMessageType, int, int, MouseButton, int>? OnMouseEvent;
    /// <summary>kind, keyCode, shift, ctrl, alt.</summary>
    event Action<SyriVanMessageType, int, bool, bool, bool>? OnKeyboardEventEx;

    string ConnectedClientIpv4 { get; }
    bool HasConnectedClient { get; }
    (int FrameRate, int TileThreshold, bool AdaptiveQuality)? LastQualitySettings { get; }
    (string NatType, int RttMs, string LocalIp)? LastNetworkProfile { get; }
    /// <summary>
    /// null when no monitor index has been recorded.
    /// </summary>
    int? LastMonitorIndex { get; }
    int GetReliableQueueDepth(byte channel, bool ordered);
}
