namespace SyriVan.Core.Session;

/// <summary>Outcome of a relay session start.</summary>
public sealed record RelayStartResult(
    bool Success,
    string? SessionId,
    string? Pin,
    string? PublicEndpoint,
    string? Error);
