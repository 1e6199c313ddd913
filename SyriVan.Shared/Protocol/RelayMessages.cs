using System.Text.Json.Serialization;
using SyriVan.Shared.Signaling;

namespace SyriVan.Shared.Protocol;

/// <summary>
/// Relay message kinds. Sent by name, so adding a kind never shifts the others.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MessageType>))]
public enum MessageType
{
    Authenticate,
    AuthenticationSuccess,
    AuthenticationFailed,
    RegisterSession,
    SessionRegistered,
    JoinSession,
    SessionJoined,
    PeerReady,
    IceCandidate,
    PunchReady,
    PunchNow,
    SessionError,
    SessionEnd,
    Ping,
    Pong
}

/// <summary>
/// One relay text frame: the kind, the session it belongs to, and the kind's payload as a nested JSON string.
/// </summary>
public class Message
{
    public MessageType Type { get; set; }
    public string? SessionId { get; set; }
    public string? Payload { get; set; }
}

/// <summary>Base of the relay's payload types.</summary>
public abstract class SignalingMessageBase
{
}

public class AuthenticateMessage : SignalingMessageBase
{
    /// <summary>The session JWT issued by the backend for one session id, PIN and role.</summary>
    public string Token { get; set; } = string.Empty;
}

public class RegisterSessionMessage : SignalingMessageBase
{
    public string SessionId { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
}

public class JoinSessionMessage : SignalingMessageBase
{
    public string SessionId { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
}

public class CandidatesPayload : SignalingMessageBase
{
    public CandidateInfo[] Candidates { get; set; } = Array.Empty<CandidateInfo>();
}

public class PunchReadyMessage : SignalingMessageBase
{
    public string SessionId { get; set; } = string.Empty;
}

public class PunchNowMessage : SignalingMessageBase
{
    /// <summary>The other peer's endpoints as "ip:port".</summary>
    public string[] Endpoints { get; set; } = Array.Empty<string>();
}

/// <summary>Payload of SessionEnd (Success = the session ended deliberately) and of SessionError.</summary>
public class SessionResponseMessage : SignalingMessageBase
{
    public bool Success { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
