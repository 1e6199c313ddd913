/*
 * Declares the shared vocabulary of the agent link: frame types and message kinds as byte-sized
 * codes, the modes and desktops a host can run under, and default supervision timeouts.
 */
namespace SyriVan.HostSupervision;

public enum AgentFrameType : byte
{
    Control = 0,
    Media = 1,
    Input = 2,
    Feedback = 3,
    HostMessage = 4
}

public enum HostRunMode
{
    Portable,
    Service,
    Agent
}

public enum AgentDesktop
{
    UserDefault,
    SecureWinlogon
}

public enum FeedbackMessageKind : byte
{
    ClientConnected = 0, QualitySettings = 1, ClientNetworkProfile = 2, KeyframeRequest = 3,
    E2ELatencyFeedback = 4, TileRequest = 5, MonitorListRequest = 6, MonitorSelect = 7,
    FileTransferStart = 8, FileTransferChunk = 9, FileTransferAck = 10, FileTransferComplete = 11,
    FileTransferCancel = 12, RemoteRpcRequest = 13, RemoteRpcResponse = 14,
}

/// <summary>
/// Names overlap with FeedbackMessageKind but the codes differ; for example, FileTransferStart is 8
/// there and 6 here, so a value must not be cast from one enum to the other.
/// </summary>
public enum HostMessageKind : byte
{
    WscTileBatch = 0, TileManifest = 1, FrameComplete = 2, TileGridInfo = 3, CaptureStatus = 4,
    MonitorListResponse = 5, FileTransferStart = 6, FileTransferChunk = 7, FileTransferAck = 8,
    FileTransferComplete = 9, FileTransferCancel = 10, RemoteRpcRequest = 11, RemoteRpcResponse = 12,
}

public sealed class SupervisionOptions
{
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan AcceptTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan PingInterval { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan PingTimeout { get; init; } = TimeSpan.FromSeconds(5);

    public static SupervisionOptions Default { get; } = new();
}
