using System.Net;

namespace SyriVan.Shared.Messages;

/// <summary>
/// What a client can do. Sent as a uint; a flag keeps its bit once both sides are deployed.
/// </summary>
[Flags]
public enum ClientCapabilities : uint
{
    None = 0,
    WscCodec = 1 << 0,
    RemoteControl = 1 << 1,
    Encryption = 1 << 2,
    NatTraversal = 1 << 3,
}

/// <summary>
/// What a host can do. Sent as a uint; a flag keeps its bit once both sides are deployed.
/// </summary>
[Flags]
public enum ServerCapabilities : uint
{
    None = 0,
    WscCodec = 1 << 0,
    RemoteControl = 1 << 1,
    Encryption = 1 << 2,
    NatTraversal = 1 << 3,
    /// <summary>Further peers join as observers of the same stream.</summary>
    MultiPeerHost = 1 << 4,
    /// <summary>A double click travels as one MouseDoubleClick message.</summary>
    MouseDoubleClick = 1 << 5,
    /// <summary>The viewer's name for <see cref="MouseDoubleClick"/>.</summary>
    MouseDoublePress = MouseDoubleClick,
    /// <summary>Input may use its own ReliableUnordered channel 5.</summary>
    DedicatedInputChannel = 1 << 6,
}

/// <summary>
/// NAT behaviour as the STUN probes classify it. Sent as a byte and stored by name.
/// </summary>
public enum NatType : byte
{
    /// <summary>No STUN server answered, so nothing is known.</summary>
    Unknown = 0,
    /// <summary>The mapped endpoint is the local one: no NAT in the way.</summary>
    OpenInternet = 1,
    /// <summary>One public endpoint for every destination: a hole punched once serves all peers.</summary>
    Cone = 2,
    /// <summary>A new public port for every destination: the peer must guess the next port.</summary>
    Symmetric = 3,
}

public class HandshakeRequestMessage
{
    public string ProtocolVersion { get; set; } = string.Empty;
    public ClientCapabilities Capabilities { get; set; }
    public bool EncryptionEnabled { get; set; }
    /// <summary>ECDH P-256 public key, SubjectPublicKeyInfo encoded.</summary>
    public byte[]? PublicKey { get; set; }
    public string? SessionId { get; set; }
}

public class HandshakeResponseMessage
{
    public bool Accepted { get; set; }
    public string ProtocolVersion { get; set; } = string.Empty;
    public ServerCapabilities Capabilities { get; set; }
    public bool EncryptionEnabled { get; set; }
    public byte[]? PublicKey { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
}

public class NatInfoMessage
{
    public IPAddress? PublicIp { get; set; }
    public int PublicPort { get; set; }
    public IPAddress? PrivateIp { get; set; }
    public int PrivatePort { get; set; }
    public NatType NatType { get; set; }
    public long Timestamp { get; set; }
}

/// <summary>Sent by the host to each peer once it connects, and again when its role changes.</summary>
public class ConnectionEstablishedMessage
{
    public int CurrentFrameNumber { get; set; }
    public long Timestamp { get; set; }
    /// <summary>True for the peer that controls input; the others observe.</summary>
    public bool IsPrimary { get; set; }
    public int PeerCount { get; set; }
    public bool IsServiceMode { get; set; }
}

public class PingMessage
{
    public int Sequence { get; set; }
    public long Timestamp { get; set; }
}

public class PongMessage
{
    public int Sequence { get; set; }
    /// <summary>The ping's timestamp, echoed back.</summary>
    public long Timestamp { get; set; }
}
