using System.Net;

namespace SyriVan.Shared.Network;

/// <summary>
/// Helpers for the LAN-Direct NAT-punch flow.
///
/// Each side runs <see cref="PunchBurstAsync"/> in the background to open
/// the NAT binding towards the peer's candidate UDP endpoints, which are
/// parsed from their wire format with <see cref="ParseEndpoints"/>.
/// </summary>
public static class NatTraversalCoordinator
{
    /// <summary>
    /// Fires a short burst of no-op packets at every candidate endpoint.
    /// Each candidate gets opened independently (best-effort) — missing
    /// a path on one candidate doesn't kill the others.
    /// </summary>
    /// <param name="sendFn">
    /// Closure that sends a single datagram to the given endpoint.
    /// Typically <c>(data, ep) => netManager.SendUnconnected(data, ep)</c>.
    /// </param>
    /// <param name="targets">Candidate endpoints in <c>ip:port</c> form, already parsed.</param>
    /// <param name="onLog">Optional logging callback for diagnostics.</param>
    /// <param name="ct">Cancellation token — pass a CT tied to overall punch budget.</param>
    public static async Task PunchBurstAsync(
        Func<byte[], IPEndPoint, bool> sendFn,
        IEnumerable<IPEndPoint> targets,
        Action<string>? onLog = null,
        CancellationToken ct = default)
    {
        // Single zero-byte payload. It's just an outbound NAT mapping
        // creator; no semantics.
        var payload = new byte[1];
        // Nulls and duplicates are removed so each endpoint gets one packet per round. Comparison
        // uses IPEndPoint equality, meaning the same address and port.
        var targetList = targets.Where(t => t is not null).Distinct().ToList();
        if (targetList.Count == 0)
        {
            onLog?.Invoke("Punch: no targets supplied, skipping");
            return;
        }

        onLog?.Invoke($"Punch: starting burst — {BURST_ATTEMPTS} × {targetList.Count} endpoint(s)");
        // With 6 rounds 40 ms apart, a burst spans about 200 ms of delay (5 gaps × 40 ms).
        // Cancellation is checked before each round.
        for (var round = 0; round < BURST_ATTEMPTS && !ct.IsCancellationRequested; round++)
        {
            foreach (var ep in targetList)
            {
                // A throwing send is logged and skipped, so one bad endpoint never stops the
                // others or the later rounds. The bool that sendFn returns is ignored.
                try { sendFn(payload, ep); }
                catch (Exception ex) { onLog?.Invoke($"Punch: send to {ep} failed: {ex.Message}"); }
            }

            // Wait only between rounds. Last round can return immediately.
            if (round < BURST_ATTEMPTS - 1)
            {
                // Cancelling during the delay ends the burst early, but "burst complete" is still
                // logged.
                try { await Task.Delay(BURST_INTERVAL_MS, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
        onLog?.Invoke("Punch: burst complete");
    }

    /// <summary>
    /// Parse the wire-format endpoints (<c>["1.2.3.4:50001", "1.2.3.4:53"]</c>)
    /// into typed <see cref="IPEndPoint"/>s. Malformed entries are dropped
    /// (logged via the optional callback), valid ones are returned.
    /// </summary>
    public static List<IPEndPoint> ParseEndpoints(
        IEnumerable<string> wireFormat,
        Action<string>? onLog = null)
    {
        var result = new List<IPEndPoint>();
        foreach (var s in wireFormat)
        {
            // IPEndPoint.TryParse also accepts a bare IP with no port and gives port 0 in that
            // case.
            if (IPEndPoint.TryParse(s, out var ep))
                result.Add(ep);
            else
                onLog?.Invoke($"Punch: dropped malformed endpoint '{s}'");
        }
        return result;
    }

    public const int BURST_ATTEMPTS = 6;
    public const int BURST_INTERVAL_MS = 40;
}
