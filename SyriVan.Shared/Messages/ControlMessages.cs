namespace SyriVan.Shared.Messages;

public class ClipboardEventMessage
{
    /// <summary>Who copied, so a side never applies its own echo.</summary>
    public string OriginId { get; set; } = string.Empty;
    /// <summary>UTC ticks.</summary>
    public long Timestamp { get; set; }
    public string ContentHash { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

/// <summary>Viewer → host: input-to-pixel latency and tile loss as the viewer sees them.</summary>
public class E2ELatencyFeedbackMessage
{
    public double AverageE2ELatencyMs { get; set; }
    public double MaxE2ELatencyMs { get; set; }
    public double MinE2ELatencyMs { get; set; }
    public int FramesReceived { get; set; }
    public double RenderedFps { get; set; }
    public long ClientSendTimestamp { get; set; }
    public double TileLossPercentRecent { get; set; }
    public int AvgMissingTilesPerFrame { get; set; }
}

/// <summary>A JSON-RPC call tunnelled to the peer.</summary>
public class RemoteRpcRequestMessage
{
    public string RequestId { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public string ParamsJson { get; set; } = string.Empty;
}

public class RemoteRpcResponseMessage
{
    /// <summary>
    /// Carries the request's RequestId so the caller can pair the answer.
    /// </summary>
    public string RequestId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string ResultJson { get; set; } = string.Empty;
    public string ErrorCode { get; set; } = string.Empty;
    public string ErrorMessage { get; set; } = string.Empty;
}

public class MonitorListRequestMessage
{
    public int RequestId { get; set; }
}

public class MonitorListResponseMessage
{
    /// <summary>
    /// CoreHost copies this from the request unchanged.
    /// </summary>
    public int RequestId { get; set; }
    /// <summary>
    /// Sent even when Monitors is empty because capture is unavailable.
    /// </summary>
    public int CurrentIndex { get; set; }
    public List<MonitorInfo> Monitors { get; set; } = new();
}

/// <summary>One host monitor as the wire carries it.</summary>
public class MonitorInfo
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsPrimary { get; set; }
}

public class MonitorSelectMessage
{
    /// <summary>
    /// CoreHost ignores negative values and any index the capture source refuses.
    /// </summary>
    public int MonitorIndex { get; set; }
}

/// <summary>Viewer → host: ask the host to vouch for an unattended key for this viewer's account.</summary>
public class UnattendedAttestRequestMessage
{
    public int RequestId { get; set; }
    public string RequestedByEmail { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    /// <summary>UTC ticks.</summary>
    public long Timestamp { get; set; }
}

public class UnattendedAttestResponseMessage
{
    public int RequestId { get; set; }
    public bool Success { get; set; }
    public string? Reason { get; set; }
    public string? Message { get; set; }
    public string? HardwareFingerprint { get; set; }
    public string? PublicKeyPem { get; set; }
    public string? AttestationBlob { get; set; }
    public string? KeyStorage { get; set; }
    public string? AttestationMethod { get; set; }
    public string? DeviceName { get; set; }
    public string? SigningPublicKeyPem { get; set; }
}

/// <summary>Viewer → host: the backend paired the host; here is its device token.</summary>
public class UnattendedPairCompletedMessage
{
    public int RequestId { get; set; }
    public int PairingId { get; set; }
    public string DeviceToken { get; set; } = string.Empty;
}

public class FileTransferStartMessage
{
    public string TransferId { get; set; } = string.Empty;
    public string OriginId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string ContentHash { get; set; } = string.Empty;
    /// <summary>
    /// The default applies when the sender sets no type.
    /// </summary>
    public string MimeType { get; set; } = "application/octet-stream";
    public long Timestamp { get; set; }
    /// <summary>Where the file was dropped on the remote screen; −1 when it was not dropped.</summary>
    public int DropTargetX { get; set; } = -1;
    /// <summary>
    /// −1 when not dropped, like DropTargetX.
    /// </summary>
    public int DropTargetY { get; set; } = -1;
}

public class FileTransferChunkMessage
{
    public string TransferId { get; set; } = string.Empty;
    /// <summary>
    /// Position of Data within the file.
    /// </summary>
    public long Offset { get; set; }
    public bool IsLast { get; set; }
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

public class FileTransferAckMessage
{
    public string TransferId { get; set; } = string.Empty;
    public long ConfirmedOffset { get; set; }
}

public class FileTransferCompleteMessage
{
    public string TransferId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Error { get; set; } = string.Empty;
    public string DeliveredPath { get; set; } = string.Empty;
}

public class FileTransferCancelMessage
{
    public string TransferId { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
