namespace SyriVan.Core.Session;

/// <summary>
/// Optional identity inputs for <see cref="IRelaySession.StartAsync(RelayStartOptions?, CancellationToken)"/>.
/// Null fields fall back to the defaults the session resolves itself.
/// </summary>
public sealed record RelayStartOptions(
    string? SessionId            = null,
    string? Pin                  = null,
    string? ResumeJwt            = null,
    DateTimeOffset? ResumeJwtExpiresAt = null);
