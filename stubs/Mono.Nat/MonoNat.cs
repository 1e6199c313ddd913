// Stand-in for the Mono.Nat library (UPnP / NAT-PMP router port mapping), which the package registry does
// not serve. It holds only the members SyriVan.Shared's PortMappingService uses. There is no router to
// talk to here: discovery finds no device, so DeviceFound never fires and a mapping attempt ends through
// the caller's own timeout as "no router found".
using System.Net;

namespace Mono.Nat;

public enum Protocol { Udp }

public enum NatProtocol { Upnp, Pmp }

public sealed class Mapping
{
    // Takes the arguments PortMappingService passes; only the public port is read back.
    public Mapping(Protocol protocol, int privatePort, int publicPort, int lifetime, string description)
        => PublicPort = publicPort;

    public int PublicPort { get; }
}

public interface INatDevice
{
    NatProtocol NatProtocol { get; }
    Task<Mapping> CreatePortMapAsync(Mapping mapping);
    Task<Mapping> DeletePortMapAsync(Mapping mapping);
    Task<IPAddress> GetExternalIPAsync();
}

public sealed class DeviceEventArgs : EventArgs
{
    public DeviceEventArgs(INatDevice device) => Device = device;
    public INatDevice Device { get; }
}

public static class NatUtility
{
#pragma warning disable CS0067 // no gateway exists here, so nothing raises it
    public static event EventHandler<DeviceEventArgs>? DeviceFound;
#pragma warning restore CS0067

    /// <summary>No gateway exists on this machine, so searching never raises <see cref="DeviceFound"/>.</summary>
    public static void StartDiscovery() { }

    public static void StopDiscovery() { }
}
