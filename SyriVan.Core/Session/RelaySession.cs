using SyriVan.Core.Configuration;
using SyriVan.Shared.Network;
using SyriVan.Shared.Services;
using SyriVan.Shared.Signaling;
using SyriVan.Shared.Utilities;

namespace SyriVan.Core.Session;

/// <summary>
/// Registers the host's session on the relay with a session JWT from the backend. When a viewer's
/// candidates arrive the host answers with its own (local interfaces on the listen port, plus the
/// public endpoint <see cref="LiteNetHost"/> found); on PunchNow it bursts toward the viewer's
/// endpoints from the host's socket so the viewer's connect gets through.
/// </summary>
public sealed class RelaySession : IRelaySession
{
    private readonly SyriVanApiClient _api;
    private readonly LiteNetHost _host;
    private readonly int _listenPort;
    private readonly string _authToken;
    private readonly Action<string> _log;
    private SignalingClient? _signaling;

    public RelaySession(SyriVanApiClient api, LiteNetHost host, int listenPort, string authToken, Action<string> log)
    {
        _api = api;
        _host = host;
        _listenPort = listenPort;
        _authToken = authToken;
        _log = log;
    }

    public async Task<RelayStartResult> StartAsync(RelayStartOptions? options, CancellationToken ct)
    {
        options ??= new RelayStartOptions();
        var sessionId = options.SessionId ?? SessionIdGenerator.Generate();
        var pin = options.Pin ?? PinGenerator.Generate();
        try
        {
            // A resumed JWT is reused while it has more than 30 s left.
            string jwt;
            if (options.ResumeJwt is { } resume && options.ResumeJwtExpiresAt > DateTimeOffset.UtcNow.AddSeconds(30))
            {
                jwt = resume;
            }
            else
            {
                var token = await _api.GetSessionTokenAsync(sessionId, pin, "host", _authToken).WaitAsync(ct);
                if (!token.Success || string.IsNullOrEmpty(token.JwtToken))
                    return Fail(sessionId, pin, "no session token: " + (token.Error ?? token.Message ?? "unknown"));
                jwt = token.JwtToken;
            }

            var signaling = new SignalingClient();
            string? error = null;
            signaling.OnLog += m => _log($"[relay] {m}");
            signaling.OnError += m => { error = m; _log($"[relay] {m}"); };
            signaling.OnPeerCandidates += peer => _ = SendCandidatesAsync(signaling);
            signaling.OnPunchNow += endpoints =>
                _ = _host.PunchBurstAsync(NatTraversalCoordinator.ParseEndpoints(endpoints, m => _log($"[relay] {m}")));
            _signaling?.Dispose();
            _signaling = signaling;

            if (!await signaling.ConnectAsync(BackendConfig.SignalingUrl, jwt, ct))
                return Fail(sessionId, pin, error ?? "relay unreachable");
            await signaling.RegisterHostAsync(sessionId, pin, ct);
            // The relay answers SessionRegistered or SessionError; the client raises no event for the former.
            for (var i = 0; i < 200 && !signaling.IsRegistered && error is null; i++)
                await Task.Delay(50, ct);
            if (!signaling.IsRegistered)
                return Fail(sessionId, pin, error ?? "relay did not confirm the registration");

            var publicEndpoint = _host.PublicIp is { } ip ? $"{ip}:{_host.PublicPort}" : null;
            return new RelayStartResult(true, sessionId, pin, publicEndpoint, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Fail(sessionId, pin, ex.Message);
        }
    }

    private async Task SendCandidatesAsync(SignalingClient signaling)
    {
        try
        {
            var candidates = CandidateGatherer.Gather(_listenPort, _host.PublicIp, _host.PublicPort,
                _host.DiscoveryMethod, _host.PortAllocationDelta);
            await signaling.SendCandidatesAsync(candidates).ConfigureAwait(false);
            _log($"[relay] sent {candidates.Count} host candidate(s)");
        }
        catch (Exception ex)
        {
            _log($"[relay] sending host candidates failed: {ex.Message}");
        }
    }

    private static RelayStartResult Fail(string sessionId, string pin, string error) =>
        new(false, sessionId, pin, null, error);

    public void Dispose() => _signaling?.Dispose();
}
