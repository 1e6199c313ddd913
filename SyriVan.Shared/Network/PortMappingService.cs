using System.Net;
using Mono.Nat;

namespace SyriVan.Shared.Network;

/// <summary>
/// UPnP / NAT-PMP port-mapping helper used by the host.
///
/// The host can ask the gateway to open an inbound mapping for its
/// LiteNetLib UDP port, so a client can reach the host directly without
/// rendezvous-driven hole-punch.
///
/// Soft-fails: if the gateway doesn't support UPnP/NAT-PMP, the call
/// returns a not-successful result once the timeout elapses. UPnP is
/// widely-but-not-universally enabled — many consumer routers ship it off.
///
/// Uses <c>Mono.Nat</c> under the hood; supports both UPnP IGD and
/// NAT-PMP.
/// </summary>
public static class PortMappingService
{
    /// <summary>
    /// Result of a port-mapping attempt. <c>PublicIp=null</c> means the
    /// gateway denied the mapping, no NAT-PMP/UPnP gateway was found, or
    /// the external IP could not be queried.
    /// Always check <c>Success</c> first.
    /// </summary>
    public readonly record struct PortMappingResult(
        bool Success,
        IPAddress? PublicIp,
        int PublicPort,
        string Method,
        string? ErrorMessage);

    /// <summary>
    /// Try to open a UDP port mapping. Discovery timeout is the upper-bound
    /// wall-clock; if no gateway responds within this window, the call
    /// returns a not-successful result. 3-5s is the right range — UPnP
    /// SSDP responses usually arrive within 500 ms when they're going to
    /// arrive at all.
    /// </summary>
    public static async Task<PortMappingResult> TryMapAsync(
        int port,
        TimeSpan timeout,
        string description = "SyriVan Host",
        Action<string>? log = null)
    {
        // Asynchronous continuations stop the awaiting caller from resuming inside the DeviceFound
        // handler or the timeout callback.
        var tcs = new TaskCompletionSource<PortMappingResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The timeout covers discovery and the mapping request together. Whichever completes tcs
        // first wins, and later TrySetResult calls are no-ops.
        using var cts = new CancellationTokenSource(timeout);

        // The timeout completes with a failure result rather than cancelling, so callers never see
        // an exception for "no router".
        cts.Token.Register(() => tcs.TrySetResult(new PortMappingResult(
            Success: false, PublicIp: null, PublicPort: 0, Method: "none",
            ErrorMessage: $"Kein NAT-Router gefunden innerhalb {(int)timeout.TotalMilliseconds} ms")));

        // May run once per discovered device, possibly in parallel. Each success overwrites the
        // tracked active mapping.
        EventHandler<DeviceEventArgs> handler = async (_, args) =>
        {
            try
            {
                var device = args.Device;
                // Public and private ports are the same. A lifetime of 0 is passed through to
                // Mono.Nat as the mapping lifetime.
                var mapping = new Mapping(Mono.Nat.Protocol.Udp, port, port, 0, description);
                await device.CreatePortMapAsync(mapping);
                IPAddress? publicIp = null;
                // A mapping with an unknown public IP still counts as success; PublicIp is then
                // null.
                try { publicIp = await device.GetExternalIPAsync(); }
                catch { /* external IP discovery is optional — mapping itself is what we need */ }

                // Track the active mapping so ReleaseAsync can remove it
                // on host shutdown. Wraps the single active mapping;
                // concurrent TryMapAsync calls would clobber each other.
                await _lock.WaitAsync();
                try { _activeDevice = device; _activeMapping = mapping; }
                finally { _lock.Release(); }

                // Any protocol other than UPnP or NAT-PMP is reported as "pcp".
                var method = device.NatProtocol switch
                {
                    NatProtocol.Upnp => "upnp",
                    NatProtocol.Pmp => "pmp",
                    _ => "pcp",
                };
                log?.Invoke($"✅ Port mapping via {method.ToUpper()}: {publicIp}:{port}");
                tcs.TrySetResult(new PortMappingResult(
                    Success: true, PublicIp: publicIp, PublicPort: port, Method: method, ErrorMessage: null));
            }
            catch (Exception ex)
            {
                // Soft fail. Some devices respond to discovery but
                // refuse port mappings.
                log?.Invoke($"⚠️ Port mapping request failed: {ex.Message}");
                // Don't complete tcs — let discovery time out or another
                // device succeed.
            }
        };

        // The handler is subscribed before discovery starts so no device announcement is missed.
        // It is always unsubscribed and discovery is always stopped once the result is known.
        NatUtility.DeviceFound += handler;
        NatUtility.StartDiscovery();
        try
        {
            return await tcs.Task;
        }
        finally
        {
            NatUtility.DeviceFound -= handler;
            NatUtility.StopDiscovery();
        }
    }

    /// <summary>
    /// Release an existing UDP port mapping. Idempotent — silent no-op if
    /// no mapping is active or if the gateway has since lost it. Always
    /// safe to call from a host shutdown path.
    /// </summary>
    public static async Task ReleaseAsync(Action<string>? log = null)
    {
        // The tracked pair is taken and cleared under the lock, so two concurrent releases delete
        // the mapping at most once.
        await _lock.WaitAsync();
        INatDevice? device;
        Mapping? mapping;
        try
        {
            device = _activeDevice;
            mapping = _activeMapping;
            _activeDevice = null;
            _activeMapping = null;
        }
        finally { _lock.Release(); }

        // With nothing tracked, this method returns without contacting the gateway.
        if (device is null || mapping is null) return;

        try
        {
            // The gateway call happens outside the lock, so a slow router cannot block TryMapAsync
            // from recording a new mapping.
            await device.DeletePortMapAsync(mapping);
            log?.Invoke($"🔓 Port mapping released: {mapping.PublicPort}");
        }
        catch (Exception ex)
        {
            log?.Invoke($"⚠️ Port mapping release failed (ignored): {ex.Message}");
        }
    }

    private static INatDevice? _activeDevice;
    private static Mapping? _activeMapping;

    private static readonly SemaphoreSlim _lock = new(1, 1);
}
