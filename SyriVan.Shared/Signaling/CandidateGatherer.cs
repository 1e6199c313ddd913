using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SyriVan.Shared.Signaling;

/// <summary>
/// Builds the endpoint list a peer publishes through the relay: every local IPv4 interface address on the
/// listen port ("host"), then the public endpoint a router mapping or STUN found ("router" / "srflx"), then,
/// behind a symmetric NAT, the public port the NAT is expected to allocate next ("predicted").
/// </summary>
public static class CandidateGatherer
{
    private const int HostPriority = 300;
    private const int PublicPriority = 200;
    private const int PredictedPriority = 100;

    public static List<CandidateInfo> Gather(
        int listenPort,
        IPAddress? publicIp,
        int publicPort,
        string discoverySource,
        int portDelta)
    {
        var candidates = new List<CandidateInfo>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork
                        || IPAddress.IsLoopback(unicast.Address)) continue;
                    Add(candidates, unicast.Address.ToString(), listenPort, "host", HostPriority);
                }
            }
        }
        catch (NetworkInformationException)
        {
            // Without the interface list the public endpoint is still worth publishing.
        }

        if (publicIp != null && publicPort > 0)
        {
            var kind = discoverySource.StartsWith("router:", StringComparison.Ordinal) ? "router" : "srflx";
            Add(candidates, publicIp.ToString(), publicPort, kind, PublicPriority);
            if (portDelta != 0 && publicPort + portDelta is > 0 and <= ushort.MaxValue)
                Add(candidates, publicIp.ToString(), publicPort + portDelta, "predicted", PredictedPriority);
        }
        return candidates;
    }

    private static void Add(List<CandidateInfo> list, string address, int port, string kind, int priority)
    {
        if (list.Any(c => c.Address == address && c.Port == port)) return;
        list.Add(new CandidateInfo { Address = address, Port = port, Kind = kind, Priority = priority });
    }
}
