namespace SyriVan.Host.Service;

/// <summary>
/// The consent dialog <see cref="ServiceUnattendedAttest"/> is waiting on: who asks, for which device, and until
/// when the host app may answer it.
/// </summary>
internal sealed record PendingPairingInfo
{
    public int RequestId { get; init; }
    public string Requester { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public DateTime ExpiresAtUtc { get; init; }
}
