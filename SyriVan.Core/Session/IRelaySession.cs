namespace SyriVan.Core.Session;

/// <summary>
/// The host's presence on the signaling relay: a session id + PIN a viewer joins with, the candidate
/// exchange and the punch that opens the direct path.
/// </summary>
public interface IRelaySession : IDisposable
{
    Task<RelayStartResult> StartAsync(RelayStartOptions? options, CancellationToken ct);
}
