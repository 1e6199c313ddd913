namespace SyriVan.Shared.Network;

/// <summary>
/// First byte of every wire message. The numbers are the protocol, so none may change. Where the sender
/// and the receiver name one message differently, both names stand here with one value.
/// </summary>
public enum SyriVanMessageType : byte
{
    MouseMove = 1,
    MouseDown = 2,
    MouseUp = 3,
    MouseWheel = 4,
    QualitySettings = 5,
    KeyDown = 6,
    KeyPress = KeyDown,
    KeyUp = 7,
    KeyRelease = KeyUp,
    MouseDoubleClick = 8,
    KeyframeRequest = 9,
    WscTileBatch = 10,
    MoveRectBatch = 11,
    TileFragment = 12,
    TileGridInfo = 20,
    FrameComplete = 21,
    TileRequest = 22,
    TileManifest = 23,
    E2ELatencyFeedback = 24,
    ConnectionEstablished = 25,
    HandshakeRequest = 50,
    HandshakeResponse = 51,
    Ping = 52,
    Pong = 53,
    EncryptedMessage = 54,
    UnattendedAttestRequest = 62,
    UnattendedAttestResponse = 63,
    UnattendedPairCompleted = 64,
    ClipboardEvent = 65,
    MonitorListRequest = 66,
    MonitorListResponse = 67,
    MonitorSelect = 68,
    FileTransferStart = 70,
    FileTransferChunk = 71,
    FileTransferAck = 72,
    FileTransferComplete = 73,
    FileTransferCancel = 74,
    SasRequest = 76,
    RequestSas = SasRequest,
    ServiceInstallRequest = 77,
    RequestServiceInstall = ServiceInstallRequest,
    AudioFrame = 78,
    RemoteRpcRequest = 80,
    RemoteRpcResponse = 81,
    CaptureStatus = 82,
}

/// <summary>Mouse button as the wire carries it (one byte).</summary>
public enum MouseButton : byte
{
    Left = 0,
    Right = 1,
    Middle = 2,
}

/// <summary>Where a <see cref="LiteNetClient"/> stands with its host.</summary>
public enum LiteNetConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting,
    Failed,
}
