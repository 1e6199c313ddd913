namespace SyriVan.Shared.Models;

/// <summary>
/// Answer to a client-session authorize. TimeLimitSeconds null means no limit, zero or less means the
/// quota is used up.
/// </summary>
public class SessionAuthorizeResponse : ApiResponse
{
    public string? Tier { get; set; }
    public int? TimeLimitSeconds { get; set; }
    public int? HeartbeatIntervalSeconds { get; set; }
}

/// <summary>The session JWT the relay takes in Authenticate, bound to one session id, PIN and role.</summary>
public class SessionTokenResponse : ApiResponse
{
    public string? JwtToken { get; set; }
    public SessionTokenInfo? Session { get; set; }
}

public class SessionTokenInfo
{
    public string? SessionId { get; set; }
    public string? ExpiresAt { get; set; }
}

public class ClientSessionHeartbeatResponse : ApiResponse
{
    public int? TimeLimitSeconds { get; set; }
}
