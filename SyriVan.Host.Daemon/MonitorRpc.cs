/*
 * Serves a "monitor.list" RPC on the loopback server, asking the injected enumerator for the
 * host's monitors on each call and returning them as an object with a single monitors array. The
 * handler exists only after Register is called, and the call needs no parameters.
 */
using SyriVan.Core.Abstractions;
using SyriVan.Core.Ipc;

namespace SyriVan.Host.Daemon;

/// <summary>
/// Exposes the host machine's monitors to the
/// settings UI so the user can pick the one to share when capturing starts.
/// </summary>
public sealed class MonitorRpc
{
    private readonly LoopbackWsServer _server;
    private readonly IMonitorEnumerator _enumerator;

    public MonitorRpc(LoopbackWsServer server, IMonitorEnumerator enumerator)
    {
        _server = server;
        _enumerator = enumerator;
    }

    public void Register()
    {
        _server.Register("monitor.list", (_, _) =>
        {
            // Enumeration runs on every request, so the list reflects the current setup. The label
            // is one-based while index stays zero-based: Index 0 on the primary display becomes
            // "Monitor 1 (primär)".
            var monitors = _enumerator.GetMonitors()
                .Select(m => new
                {
                    index = m.Index,
                    label = m.IsPrimary ? $"Monitor {m.Index + 1} (primär)" : $"Monitor {m.Index + 1}",
                    resolution = $"{m.Width}×{m.Height}",
                    width = m.Width,
                    height = m.Height,
                    x = m.X,
                    y = m.Y,
                    isPrimary = m.IsPrimary,
                    deviceName = m.DeviceName,
                })
                .ToArray();

            return Task.FromResult(System.Text.Json.JsonSerializer.SerializeToElement(new { monitors }));
        });
    }
}
