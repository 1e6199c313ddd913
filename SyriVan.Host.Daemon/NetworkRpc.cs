/*
 * Holds one NetworkStatus record (NAT type, public endpoint, signaling flag, relay URL) and
 * exposes it through loopback RPCs that read it, refresh it with a STUN probe, or open and close a
 * signaling connection. Each change replaces the record under _stateLock and is pushed to clients
 * as a notification. relay.connect tears down any previous client before creating a new one, and
 * Dispose runs the same teardown.
 */
using SyriVan.Core.Configuration;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Network;
using SyriVan.Shared.Signaling;

namespace SyriVan.Host.Daemon;

/// <summary>
/// Exposes signaling/STUN state and lets the host shell
/// explicitly connect to the relay.
/// </summary>
public sealed class NetworkRpc : IDisposable
{
    private readonly LoopbackWsServer _server;
    private readonly Func<string> _getAuthToken;
    /// <summary>
    /// Guards reads and swaps of _status. The record is immutable, so every update builds a new
    /// instance with a with-expression.
    /// </summary>
    private readonly object _stateLock = new();

    private SignalingClient? _signaling;
    /// <summary>
    /// RelayUrl is taken from config here; the handlers only ever change the other three fields.
    /// </summary>
    private NetworkStatus _status = new(
        StunNatType: "unknown",
        PublicEndpoint: null,
        SignalingConnected: false,
        RelayUrl: BackendConfig.SignalingUrl);

    public NetworkRpc(LoopbackWsServer server, Func<string> getAuthToken)
    {
        _server = server;
        _getAuthToken = getAuthToken;
    }

    public void Register()
    {
        _server.Register("network.status", (_, _) =>
        {
            lock (_stateLock)
            {
                return Task.FromResult(System.Text.Json.JsonSerializer.SerializeToElement(_status));
            }
        });

        _server.Register("network.probeNat", async (_, ct) =>
        {
            try
            {
                // The STUN calls take no token, so WaitAsync(ct) is what lets the caller's
                // cancellation end the wait.
                var result = await StunClient.DiscoverWithFallbackAsync().WaitAsync(ct);
                string natType = "unknown";
                string? publicEndpoint = null;
                if (result.Success && result.PublicIp is not null)
                {
                    publicEndpoint = $"{result.PublicIp}:{result.PublicPort}";
                    // NAT type is probed only against the server that answered discovery; without
                    // one it stays "unknown".
                    if (!string.IsNullOrEmpty(result.ServerUsed))
                    {
                        var type = await StunClient.DetectNatTypeAsync(
                            server: result.ServerUsed).WaitAsync(ct);
                        natType = type.ToString();
                    }
                }

                lock (_stateLock)
                {
                    _status = _status with { StunNatType = natType, PublicEndpoint = publicEndpoint };
                }

                _server.Notify("network.statusChanged", _status);

                return System.Text.Json.JsonSerializer.SerializeToElement(_status);
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, returns only a message and leaves _status
                // as it was.
                return System.Text.Json.JsonSerializer.SerializeToElement(new { message = ex.Message });
            }
        });

        _server.Register("relay.connect", async (_, ct) =>
        {
            // The token is fetched on each call, so a sign-in after startup is picked up.
            var token = _getAuthToken();
            if (string.IsNullOrEmpty(token))
            {
                return System.Text.Json.JsonSerializer.SerializeToElement(
                    new { ok = false, message = "Nicht angemeldet — kein Token verfügbar." });
            }

            try
            {
                await DisconnectInternalAsync();

                var client = new SignalingClient();
                client.OnLog += msg => Console.WriteLine($"[signaling] {msg}");
                // Errors raised later by the client mark the status disconnected and emit both
                // relay.error and relay.disconnected.
                client.OnError += err =>
                {
                    _server.Notify("relay.error", new { message = err });
                    lock (_stateLock)
                    {
                        _status = _status with { SignalingConnected = false };
                    }
                    _server.Notify("relay.disconnected", _status);
                };

                // Stored before ConnectAsync so a relay.disconnect arriving mid-attempt can
                // dispose it.
                _signaling = client;
                bool ok = await client.ConnectAsync(
                    BackendConfig.SignalingUrl, token, ct: ct);

                lock (_stateLock)
                {
                    _status = _status with { SignalingConnected = ok };
                }
                _server.Notify(ok ? "relay.connected" : "relay.error",
                               ok ? (object)_status : new { message = "ConnectAsync returned false" });

                return System.Text.Json.JsonSerializer.SerializeToElement(new { ok });
            }
            catch (Exception ex)
            {
                _server.Notify("relay.error", new { message = ex.Message });
                return System.Text.Json.JsonSerializer.SerializeToElement(new { ok = false, message = ex.Message });
            }
        });

        _server.Register("relay.disconnect", async (_, _) =>
        {
            await DisconnectInternalAsync();
            return System.Text.Json.JsonSerializer.SerializeToElement(new { ok = true });
        });
    }

    private Task DisconnectInternalAsync()
    {
        // The field is cleared before disposing, and dispose errors are swallowed, so the status
        // reset and notification always run.
        var old = _signaling;
        _signaling = null;
        if (old is not null)
        {
            try { old.Dispose(); } catch { }
        }
        lock (_stateLock)
        {
            _status = _status with { SignalingConnected = false };
        }
        _server.Notify("relay.disconnected", _status);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Discarding the task loses nothing, because the teardown finishes synchronously.
        _ = DisconnectInternalAsync();
    }

    private record NetworkStatus(
        string StunNatType,
        string? PublicEndpoint,
        bool SignalingConnected,
        string RelayUrl);
}
