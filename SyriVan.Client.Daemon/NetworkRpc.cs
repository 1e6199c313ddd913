using System;
using System.Threading.Tasks;
using System.Text.Json;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Network;
using SyriVan.Shared.Signaling;
using SyriVan.Core.Configuration;

namespace SyriVan.Client.Daemon;

/// <summary>
/// RPC handlers für Network-Diagnose & Relay-Verbindung.
///   network.status          — aktueller Status (NAT-Type, Public Endpoint, Relay-Connection)
///   network.probeNat        — STUN-Probe durchführen
///   relay.connect           — Relay-Server-Verbindung aufbauen
///   relay.disconnect        — Relay-Verbindung trennen
/// </summary>
public sealed class NetworkRpc : IDisposable
{
    private readonly LoopbackWsServer _server;
    private readonly Func<string?> _getAuthToken;
    /// <summary>
    /// Replaced and cleared by relay.connect and DisconnectInternalAsync without holding
    /// _stateLock; only _status is guarded. Swapped atomically, so a client that is replaced or
    /// cleared is disposed once, and only the client held here changes the status.
    /// </summary>
    private SignalingClient? _signaling;
    private readonly object _stateLock = new();
    /// <summary>
    /// Starts as "unknown" with no endpoint and disconnected until a probe or connect updates it.
    /// </summary>
    private NetworkStatus _status = new("unknown", null, false, BackendConfig.SignalingUrl);

    public NetworkRpc(LoopbackWsServer server, Func<string?> getAuthToken)
    {
        _server = server;
        _getAuthToken = getAuthToken;
    }

    /// <summary>Registriert alle NetworkRpc-Handlers im Server.</summary>
    public void Register()
    {
        // network.status — aktuellen Status zurückgeben
        _server.Register("network.status", (@params, ct) =>
        {
            // The record is serialized inside the lock so a concurrent with-update cannot be
            // observed halfway.
            lock (_stateLock)
                return Task.FromResult(JsonSerializer.SerializeToElement(_status));
        });

        // network.probeNat — STUN-Probe (UDP + TCP-Fallback)
        _server.Register("network.probeNat", async (@params, ct) =>
        {
            try
            {
                // Port 0 is passed through to the probe; WaitAsync only abandons waiting on
                // cancellation.
                var result = await StunClient.DiscoverWithFallbackAsync(0)
                    .WaitAsync(ct);

                // Stays "unknown" when discovery fails or reports no server, and the public
                // endpoint is then cleared.
                string natType = "unknown";
                string? publicEndpoint = null;
                if (result.Success && result.PublicIp != null)
                {
                    publicEndpoint = $"{result.PublicIp}:{result.PublicPort}";
                    // Reuse the same server so we don't round-robin to a peer with a
                    // different egress IP.
                    if (!string.IsNullOrEmpty(result.ServerUsed))
                    {
                        var detected = await StunClient.DetectNatTypeAsync(0, server: result.ServerUsed)
                            .WaitAsync(ct);
                        natType = detected.ToString();
                    }
                }

                lock (_stateLock)
                    _status = _status with { StunNatType = natType, PublicEndpoint = publicEndpoint };

                // Notify subscribers
                _server.Notify("network.statusChanged", _status);

                return JsonSerializer.SerializeToElement(_status);
            }
            catch (Exception ex)
            {
                // Any probe failure, including cancellation, becomes an {error} reply and leaves
                // _status untouched.
                return JsonSerializer.SerializeToElement(new { error = ex.Message });
            }
        });

        // relay.connect — Signaling-WebSocket aufbauen
        _server.Register("relay.connect", async (@params, ct) =>
        {
            var token = _getAuthToken();
            if (string.IsNullOrEmpty(token))
            {
                return JsonSerializer.SerializeToElement(
                    new { ok = false, message = "Nicht angemeldet — kein Token verfügbar." });
            }

            try
            {
                // Existing connection ggf. zuerst trennen
                await DisconnectInternalAsync();

                var signaling = new SignalingClient();
                signaling.OnLog += msg => Console.WriteLine($"[signaling] {msg}");
                // Errors after connect mark the relay disconnected and send both an error and a
                // status notification.
                signaling.OnError += err =>
                {
                    _server.Notify("relay.error", new { message = err });
                    if (!ReferenceEquals(_signaling, signaling)) return;
                    lock (_stateLock)
                        _status = _status with { SignalingConnected = false };
                    _server.Notify("relay.disconnected", _status);
                };

                // Stored before ConnectAsync so a concurrent relay.disconnect can dispose an
                // in-progress connection; one that a concurrent relay.connect stored meanwhile is
                // disposed here.
                try { Interlocked.Exchange(ref _signaling, signaling)?.Dispose(); } catch { }

                var connected = await signaling.ConnectAsync(BackendConfig.SignalingUrl, token!, ct);
                lock (_stateLock)
                    if (ReferenceEquals(_signaling, signaling))
                        _status = _status with { SignalingConnected = connected };

                _server.Notify(connected ? "relay.connected" : "relay.error", connected ? (object)_status : new { message = "ConnectAsync returned false" });

                return JsonSerializer.SerializeToElement(new { connected });
            }
            catch (Exception ex)
            {
                _server.Notify("relay.error", new { message = ex.Message });
                return JsonSerializer.SerializeToElement(new { ok = false, message = ex.Message });
            }
        });

        // relay.disconnect
        _server.Register("relay.disconnect", async (@params, ct) =>
        {
            await DisconnectInternalAsync();
            return JsonSerializer.SerializeToElement(new { ok = true });
        });
    }

    private Task DisconnectInternalAsync()
    {
        var sig = Interlocked.Exchange(ref _signaling, null);
        if (sig != null)
        {
            // Dispose errors are swallowed so status is always reset and the disconnect
            // notification always sent.
            try { sig.Dispose(); } catch { }
        }
        lock (_stateLock)
            _status = _status with { SignalingConnected = false };
        _server.Notify("relay.disconnected", _status);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Completes synchronously, so discarding the task loses no work.
        _ = DisconnectInternalAsync();
    }

    private record NetworkStatus(
        string StunNatType,
        string? PublicEndpoint,
        bool SignalingConnected,
        string RelayUrl);
}
