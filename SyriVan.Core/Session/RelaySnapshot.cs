namespace SyriVan.Core.Session;

/// <summary>
/// Point-in-time view of the running session.
/// </summary>
public sealed record RelaySnapshot(
    string SessionId,
    string Pin,
    string JwtToken,
    DateTimeOffset JwtExpiresAt);
