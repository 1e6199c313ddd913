using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// Persisted per-network NAT characteristics.
/// </summary>
/// <param name="NetworkKey">Identifier of the network.</param>
/// <param name="NatType">Classified NAT behavior.</param>
/// <param name="PortAllocationDelta">Delta from sequential port allocation.</param>
/// <param name="PreferredStunServer">Best STUN server for this network.</param>
/// <param name="SavedAt">UTC timestamp when this profile was recorded.</param>
public sealed record NetworkProfile(
    string NetworkKey,
    NatType NatType,
    int PortAllocationDelta,
    string PreferredStunServer,
    DateTimeOffset SavedAt);
