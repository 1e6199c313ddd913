namespace SyriVan.Shared.Signaling;

/// <summary>
/// One endpoint a peer may be reached at. Kind says where it came from ("host" for a local interface,
/// "srflx" for the STUN-mapped public endpoint, "predicted" for a port guessed from the NAT's allocation
/// delta); a higher Priority is tried first.
/// </summary>
public sealed class CandidateInfo
{
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Kind { get; set; } = string.Empty;
    public int Priority { get; set; }
}
