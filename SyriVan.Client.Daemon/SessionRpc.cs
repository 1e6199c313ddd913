/*
 * Routes session.* JSON-RPC calls from a loopback WebSocket server to per-sessionId Session
 * objects kept in a concurrent dictionary, and the connect handlers create a Session on first use
 * through GetOrAdd. A Session runs the connect flow, from backend authorize and token mint through
 * signaling to the candidate punch, and feeds the client's events to statistics, decode,
 * tile-tracking, audio and monitor-list handlers. Every connect and Disconnect bumps an epoch
 * counter, so an older in-flight connect can see that it was superseded. Transport drops arm
 * backoff reconnects that reuse the cached authorization and JWT. User disconnects and the
 * session-limit timer end the backend session and drop the dictionary entry through a callback.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using SyriVan.Core.Configuration;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Services;
using SyriVan.Shared.Signaling;
using SyriVan.Shared.Network;

namespace SyriVan.Client.Daemon;

/// <summary>
/// Session.* JSON-RPC handlers. Owns the SignalingClient lifetime and
/// triggers LiteNetLib hole-punch. After the punch succeeds, the
/// LiteNetClient is left pumping in the background; `ClientReady` fires
/// so the daemon can plumb frames.
///
/// Multi-session: the daemon owns a dictionary of `Session` objects (one
/// per sessionId), each with its own LiteNet, signaling, session-limit
/// timer, heartbeat, fingerprint, and auto-reconnect timer.
///
/// Lifecycle phases:
/// 1. authorize     — client session authorize (tier + limit)
/// 2. backend-token — session token → JWT
/// 3. litenet-init  — bind UDP socket, generate key, discover public endpoint
/// 4. signaling     — connect to the signaling relay
/// 5. join          — join the session as client
/// 6. publish       — Client publishes its own candidates
/// 7. wait          — relay forwards the Host's candidates
/// 8. punch         — ConnectMultiple races all host candidates
///
/// Failure modes:
///   - No host candidates within 6 s → fail result.
///   - Signaling connect returns false → fail result.
/// </summary>
public sealed class SessionRpc : IDisposable
{
    /// <summary>
    /// Every handler is registered on this server, and every notification from the RPC layer and
    /// from each Session goes out through it.
    /// </summary>
    private readonly LoopbackWsServer _server;
    private readonly SyriVanApiClient _api;
    /// <summary>
    /// Invoked again on each connect and each heartbeat tick rather than captured once, so a token
    /// that changes between calls is picked up without rebuilding anything.
    /// </summary>
    private readonly Func<string> _getAuthToken;
    // Client-side fingerprint factory, passed straight into each Session so
    // the client daemon authorize payload carries a stable per-machine id.
    private readonly Func<string> _getFingerprint;
    /// <summary>
    /// Passed unchanged into the backend authorize call of every Session.
    /// </summary>
    private readonly string _platform;
    // Host responsiveness gate (null on client daemons).
    private HostResponsivenessMonitor? _responsiveness;
    /// <summary>
    /// Sessions read the monitor through a getter lambda (see CreateSession), so a monitor set
    /// after a Session exists still reaches the decode pumps it creates later and the Reset call in
    /// its Disconnect.
    /// </summary>
    public void SetResponsivenessMonitor(HostResponsivenessMonitor monitor) => _responsiveness = monitor;
    // sessionId -> Session. Concurrent because each Session listens to
    // its own LiteNet/signaling/timer callbacks on background threads.
    private readonly ConcurrentDictionary<string, Session> _sessions = new();

    /// <summary>Fires after a LiteNet client has been created for a session.</summary>
    public event Action<string, LiteNetClient>? ClientReady;

    /// <summary>
    /// Returns the LiteNetClient for the given session (null if not connected).
    /// </summary>
    public LiteNetClient? GetClient(string sessionId) =>
        _sessions.TryGetValue(sessionId, out var s) ? s.LiteNet : null;

    /// <summary>
    /// A snapshot array, so callers can enumerate it while sessions are added or removed on other
    /// threads.
    /// </summary>
    public IReadOnlyCollection<string> SessionIds => _sessions.Keys.ToArray();

    /// <summary>The client's preferred output target — most recently created
    /// / most recently connected session.</summary>
    public LiteNetClient? ActiveClient
    {
        // Picks one session by two rules: a session reporting "connected" beats one that does not,
        // and between two sessions with the same connectivity the later CreatedAtUtc wins.
        get
        {
            Session? preferred = null;
            // Example: A created at t=0 and connected, B created at t=5 s and still punching gives
            // A; once B also reports "connected", B wins on CreatedAtUtc.
            foreach (var s in _sessions.Values)
            {
                // Sessions without a LiteNet client (idle, failed or torn down) cannot carry
                // output and are skipped.
                if (s.LiteNet is null) continue;
                if (preferred is null)
                {
                    preferred = s;
                    continue;
                }
                bool thisConnected = s.State.State == "connected";
                bool prevConnected = preferred.State.State == "connected";
                // Connectivity is compared first; the creation time only breaks a tie in
                // connectivity.
                if (thisConnected && !prevConnected) preferred = s;
                else if (thisConnected == prevConnected && s.CreatedAtUtc > preferred.CreatedAtUtc) preferred = s;
            }
            // Null when no session currently holds a LiteNet client.
            return preferred?.LiteNet;
        }
    }

    /// <summary>
    /// Only stores the dependencies; no handler exists on the server until Register is called.
    /// </summary>
    public SessionRpc(
        LoopbackWsServer server,
        SyriVanApiClient api,
        Func<string> getAuthToken,
        Func<string> getFingerprint,
        string platform)
    {
        _server = server;
        _api = api;
        _getAuthToken = getAuthToken;
        _getFingerprint = getFingerprint;
        _platform = platform;
    }

    /// <summary>
    /// Attaches every session.* method to the loopback server. Each handler finds its Session by
    /// the params' sessionId and answers with a JSON object carrying ok, plus error on failure.
    /// </summary>
    public void Register()
    {
        // The RPC path passes isAutoReconnect false, so a user connect clears the reconnect
        // bookkeeping and tears the session down completely before starting.
        _server.Register("session.connect", (p, ct) => ConnectAsync(p, ct, isAutoReconnect: false));
        _server.Register("session.connectDirect", ConnectDirectAsync);
        _server.Register("session.disconnect", (p, _ct) =>
        {
            // Null for absent params, non-object params or a non-string sessionId; an empty string
            // is treated the same way below.
            var sid = ExtractSessionId(p);
            if (string.IsNullOrEmpty(sid))
            {
                // No sessionId → drop everything (legacy single-session client UI).
                foreach (var s in _sessions.Values.ToArray())
                {
                    // UserDisconnect also fires the terminate callback that removes the entry by
                    // key, so the TryRemove after it tolerates the key already being gone.
                    s.UserDisconnect();
                    _sessions.TryRemove(s.SessionId, out _);
                }
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = true, sessionId = "all" }));
            }
            // The entry is removed before teardown, so a concurrent lookup by id no longer finds
            // the session while it is being disconnected.
            if (_sessions.TryRemove(sid, out var session))
                session.UserDisconnect();
            // Answers ok even when no session with this id existed.
            return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = true, sessionId = sid }));
        });
        _server.Register("session.requestKeyframe", (p, _) =>
        {
            var sid = ExtractSessionId(p);
            try
            {
                // A missing or unknown sessionId falls through to the else branch and requests a
                // keyframe from every session.
                if (!string.IsNullOrEmpty(sid) && _sessions.TryGetValue(sid, out var s))
                {
                    s.LiteNet?.RequestKeyframe();
                }
                else
                {
                    // Sessions without a LiteNet client are skipped by the null-conditional call.
                    foreach (var sess in _sessions.Values) sess.LiteNet?.RequestKeyframe();
                }
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = true }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = false, error = ex.Message }));
            }
        });

        _server.Register("session.sendSas", (p, _) =>
        {
            var sid = ExtractSessionId(p);
            try
            {
                // Unlike the keyframe request, this needs a known session; ok is still true when
                // that session has no LiteNet client, because the call is then skipped.
                if (!string.IsNullOrEmpty(sid) && _sessions.TryGetValue(sid, out var s))
                {
                    s.LiteNet?.RequestSas();
                    return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = true }));
                }
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = false, error = "no such session" }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = false, error = ex.Message }));
            }
        });

        _server.Register("session.requestServiceInstall", (p, _) =>
        {
            var sid = ExtractSessionId(p);
            try
            {
                // Same lookup rule as session.sendSas: an unknown or missing id is an error, a
                // session without a client still answers ok.
                if (!string.IsNullOrEmpty(sid) && _sessions.TryGetValue(sid, out var s))
                {
                    s.LiteNet?.RequestServiceInstall();
                    return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = true }));
                }
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = false, error = "no such session" }));
            }
            catch (Exception ex)
            {
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = false, error = ex.Message }));
            }
        });

        _server.Register("session.status", (p, _) =>
        {
            var sid = ExtractSessionId(p);
            // With a sessionId the reply is that session's State, or a synthetic idle state for an
            // unknown id; without one it is an object holding the states of all sessions.
            if (!string.IsNullOrEmpty(sid))
            {
                return Task.FromResult(JsonSerializer.SerializeToElement(
                    _sessions.TryGetValue(sid, out var s) ? s.State : new SessionState("idle", sid, null, null)));
            }
            return Task.FromResult(JsonSerializer.SerializeToElement(new
            {
                sessions = _sessions.Values.Select(s => s.State).ToArray(),
            }));
        });

        _server.Register("session.setVisibility", (@params, _) =>
        {
            JsonElement vEl = default;
            var sid = ExtractSessionId(@params);
            // Visibility defaults to true when "visible" is absent or is not a JSON boolean.
            var visible = true;
            if (@params is { ValueKind: JsonValueKind.Object } p1
                && p1.TryGetProperty("visible", out vEl)
                && (vEl.ValueKind == JsonValueKind.True || vEl.ValueKind == JsonValueKind.False))
                visible = vEl.GetBoolean();
            // The parameters are parsed before the lookup, but nothing changes unless the session
            // exists.
            if (string.IsNullOrEmpty(sid) || !_sessions.TryGetValue(sid, out var session))
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = false, error = "session not found" }));
            session.SetVisibility(visible);
            // A hidden window is the user signalling "not interacting" —
            // forward the visibility to the responsiveness monitor.
            _responsiveness?.SetVisible(visible);
            return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = true, sessionId = sid, visible }));
        });

        _server.Register("session.setAudioEnabled", (@params, _) =>
        {
            JsonElement enEl = default;
            var sid = ExtractSessionId(@params);
            // Audio defaults to enabled when "enabled" is absent or is not a JSON boolean.
            var enabled = true;
            if (@params is { ValueKind: JsonValueKind.Object } p1
                && p1.TryGetProperty("enabled", out enEl)
                && (enEl.ValueKind == JsonValueKind.True || enEl.ValueKind == JsonValueKind.False))
                enabled = enEl.GetBoolean();
            if (string.IsNullOrEmpty(sid) || !_sessions.TryGetValue(sid, out var session))
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = false, error = "session not found" }));
            // Forwarded to the session's audio pump; the value is not kept, so it does not carry
            // over to a pump created by a later connect.
            session.SetAudioEnabled(enabled);
            return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = true, sessionId = sid, enabled }));
        });

        _server.Register("session.listMonitors", async (@params, ct) =>
        {
            var sid = ExtractSessionId(@params);
            if (string.IsNullOrEmpty(sid) || !_sessions.TryGetValue(sid, out var session))
                return JsonSerializer.SerializeToElement(new { ok = false, error = "session not found" });

            // Returns the fresh list, the last cached list on timeout or while disconnected, or
            // null when no list was ever received.
            var response = await session.RequestMonitorListAsync(ct).ConfigureAwait(false);
            if (response is null)
            {
                // Graceful fallback: pretend single monitor.
                return JsonSerializer.SerializeToElement(new
                {
                    ok = true,
                    sessionId = sid,
                    currentIndex = 0,
                    monitors = new[] { new { index = 0, name = "Display 0", width = 0, height = 0, isPrimary = true } },
                    fallback = true,
                });
            }

            // Reshapes the host's response into plain fields for the UI; fallback false marks a
            // list that came from the host.
            return JsonSerializer.SerializeToElement(new
            {
                ok = true,
                sessionId = sid,
                currentIndex = response.CurrentIndex,
                monitors = response.Monitors.Select(m => new
                {
                    index = m.Index,
                    name = m.Name,
                    width = m.Width,
                    height = m.Height,
                    isPrimary = m.IsPrimary,
                }).ToArray(),
                fallback = false,
            });
        });

        _server.Register("session.setMonitor", (@params, _) =>
        {
            var sid = ExtractSessionId(@params);
            // Defaults to monitor 0. GetInt32 throws for a fractional or out-of-range number, and
            // that exception leaves this handler uncaught.
            int monitorIndex = 0;
            if (@params is { ValueKind: JsonValueKind.Object } p1
                && p1.TryGetProperty("monitorIndex", out var mEl)
                && mEl.ValueKind == JsonValueKind.Number)
                monitorIndex = mEl.GetInt32();

            if (string.IsNullOrEmpty(sid) || !_sessions.TryGetValue(sid, out var session))
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = false, error = "session not found" }));

            // Sent to the host without a reply; the UI learns the new current index from a later
            // session.monitor_list notification.
            session.SwitchMonitor(monitorIndex);
            return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = true, sessionId = sid, monitorIndex }));
        });

        _server.Register("session.extendReconnect", (@params, _) =>
        {
            // Defaults to 1800 s; a supplied value is clamped to 60..1800, so 10 becomes 60 and
            // 7200 becomes 1800.
            var duration = 1800;
            if (@params is { ValueKind: JsonValueKind.Object } p1
                && p1.TryGetProperty("durationSeconds", out var dEl)
                && dEl.ValueKind == JsonValueKind.Number)
            {
                duration = Math.Clamp(dEl.GetInt32(), 60, 1800);
            }
            var sid = ExtractSessionId(@params);
            // GUI almost never passes a sessionId. Fall back to the
            // most-recently-created session — the user clicking
            // "Wiederherstellen" means "extend the connection they were
            // just in", not a specific id.
            if (string.IsNullOrEmpty(sid))
            {
                // Newest session by CreatedAtUtc; null when the dictionary is empty, which leads
                // to the error reply below.
                sid = _sessions.Values
                    .OrderByDescending(s => s.CreatedAtUtc)
                    .FirstOrDefault()?.SessionId;
            }
            if (string.IsNullOrEmpty(sid) || !_sessions.TryGetValue(sid, out var session))
                return Task.FromResult(JsonSerializer.SerializeToElement(new
                {
                    ok = false,
                    error = "Keine aktive Session zum Wiederherstellen.",
                }));
            // The session can still answer ok=false, when the user disconnected it or it never
            // received a PIN.
            return Task.FromResult(session.ExtendReconnect(duration));
        });
    }

    /// <summary>Extract `sessionId` from a JSON-RPC params object. Returns null if absent.</summary>
    private static string? ExtractSessionId(JsonElement? @params)
    {
        // Non-object or null params carry no sessionId.
        if (@params is not { ValueKind: JsonValueKind.Object })
            return null;
        if (!@params.Value.TryGetProperty("sessionId", out var sidEl) || sidEl.ValueKind != JsonValueKind.String)
            return null;
        // May return an empty string; callers test IsNullOrEmpty instead of null.
        return sidEl.GetString();
    }

    private async Task<JsonElement> ConnectDirectAsync(JsonElement? @params, CancellationToken ct)
    {
        // Both properties are read only when params is present; a port that is not a JSON number
        // makes GetInt32 throw.
        var address = @params?.TryGetProperty("address", out var aEl) == true ? aEl.GetString() : null;
        var port = @params?.TryGetProperty("port", out var pEl) == true ? pEl.GetInt32() : 0;
        // Rejects an empty address or a port of 0 or less before any session is created.
        if (string.IsNullOrEmpty(address) || port <= 0)
            return Fail(sessionId: null, message: "address + port required");

        // sessionId is optional for direct (legacy) — generate one from
        // the address so the same direct host re-uses one Session.
        var sid = ExtractSessionId(@params) ?? $"direct-{address}-{port}";

        // A fallback id is "direct-" + address + "-" + port, for example "direct-host-7777", so
        // repeating the same target reuses its Session. Under contention GetOrAdd may build an
        // extra Session that is then dropped; a new Session holds no resources until it connects.
        return await _sessions.GetOrAdd(sid, s => CreateSession(s)).ConnectDirectAsync(address, port, ct).ConfigureAwait(false);
    }

    private async Task<JsonElement> ConnectAsync(JsonElement? @params, CancellationToken outer, bool isAutoReconnect)
    {
        // A connect needs both a sessionId and a PIN; the PIN is kept by the Session for later
        // automatic reconnects.
        var sid = ExtractSessionId(@params);
        var pin = @params?.TryGetProperty("pin", out var pEl) == true ? pEl.GetString() : null;

        // The failure is notified even when sid is null, because Fail does not depend on any
        // Session.
        if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(pin))
            return Fail(sessionId: sid, message: "Session-ID und PIN sind erforderlich.");

        // Same GetOrAdd pattern as the direct path; a second connect on an existing id reuses its
        // Session object.
        return await _sessions.GetOrAdd(sid, s => CreateSession(s)).ConnectAsync(pin, outer, isAutoReconnect).ConfigureAwait(false);
    }

    /// <summary>
    /// The ClientReady callback captures the session id so subscribers learn which session a client
    /// belongs to. The terminate callback removes the entry by that id when the session ends.
    /// </summary>
    private Session CreateSession(string sessionId)
        => new(sessionId, _server, _api, _platform, _getAuthToken, _getFingerprint,
            () => _responsiveness,
            lc => ClientReady?.Invoke(sessionId, lc),
            () => _sessions.TryRemove(sessionId, out _));

    /// <summary>
    /// The RPC-level failure used before any Session is resolved; it notifies and builds the error
    /// reply without touching session state.
    /// </summary>
    private JsonElement Fail(string? sessionId, string message)
    {
        _server.Notify("session.failed", new { sessionId, message });
        return JsonSerializer.SerializeToElement(new { ok = false, sessionId, error = message });
    }

    /// <summary>
    /// Each disposal is wrapped, so one failing session does not stop the others from releasing
    /// their clients and timers.
    /// </summary>
    public void Dispose()
    {
        foreach (var s in _sessions.Values.ToArray())
        {
            try { s.Dispose(); } catch { }
        }
        // Session.Dispose does not call its terminate callback, so the dictionary is cleared here.
        _sessions.Clear();
    }

    /// <summary>
    /// Per-session bookkeeping — owns LiteNet, signaling, frame-rate
    /// auto-scale, session-limit and heartbeat timers, and frame-stats
    /// timer. `SessionRpc` just routes JSON-RPC messages to these.
    /// </summary>
    private sealed class Session : IDisposable
    {
        public string SessionId { get; }
        /// <summary>
        /// Set only once a client has initialized; Disconnect resets it to null.
        /// </summary>
        public LiteNetClient? LiteNet { get; private set; }
        /// <summary>
        /// Replaced under _stateLock by SetState and Disconnect; readers take the current record
        /// without locking.
        /// </summary>
        public SessionState State { get; private set; }
        /// <summary>UTC instant the session object was created. Used by the
        /// reconnect extend-window to pick the most-recent session when the
        /// GUI omits the sessionId.</summary>
        public DateTimeOffset CreatedAtUtc { get; } = DateTimeOffset.UtcNow;

        private readonly LoopbackWsServer _server;
        private readonly SyriVanApiClient _api;
        private readonly string _platform;
        private readonly Func<string> _getAuthToken;
        private readonly Func<string> _getFingerprint;
        private readonly Func<HostResponsivenessMonitor?> _getResponsiveness;
        private readonly Action<LiteNetClient> _onClientReady;
        private readonly Action _onTerminated;

        /// <summary>
        /// Guards replacement of State, which RPC threads, LiteNet callbacks and timers all update.
        /// </summary>
        private readonly object _stateLock = new();
        private SignalingClient? _signaling;
        /// <summary>
        /// Linked to the RPC caller's token; Disconnect cancels it so a pending await inside
        /// ConnectAsync ends in the cancellation branch.
        /// </summary>
        private CancellationTokenSource? _flowCts;
        // Incremented on every connect and disconnect; an in-flight connect
        // attempt that sees a newer value has been superseded.
        private int _connectEpoch;
        // The backend "end" of each session id's last authorization, by session id; the next authorize
        // of that id waits for it, also when a new Session object took over the id.
        private static readonly ConcurrentDictionary<string, Task> EndingSessions = new();
        /// <summary>
        /// Recreated by each connect; its getter reads LiteNet, so feedback follows whatever client
        /// is current.
        /// </summary>
        private SessionRpc.FrameStatsAggregator? _frameStats;
        // Off-main-thread decode pump (one per session).
        private TileDecodePump? _decodePump;
        // Client-side missing-tile detection (one per session).
        private MissingTileTracker? _missingTracker;
        // Audio receive/jitter/playback (one per session).
        private AudioPump? _audioPump;
        /// <summary>
        /// Single PollEvents pump; StartPollTimer replaces it and Disconnect disposes it.
        /// </summary>
        private System.Threading.Timer? _pollTimer;
        /// <summary>
        /// Incremented atomically, so the first request id is 1 and concurrent requests never share
        /// an id.
        /// </summary>
        private int _nextMonitorListRequestId;
        /// <summary>
        /// Waiters by request id; an entry leaves when the response arrives, in the requester's
        /// finally block, or when Disconnect cancels all of them.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<MonitorListResponseMessage>> _pendingMonitorListRequests = new();
        /// <summary>
        /// Last list the host sent, served while disconnected or after a timeout.
        /// </summary>
        private MonitorListResponseMessage? _lastMonitorList;

        /// <summary>
        /// Written by each ConnectAsync and not cleared by Disconnect, so auto-reconnect and
        /// ExtendReconnect can reuse it.
        /// </summary>
        private string? _pin;
        /// <summary>
        /// Set by UserDisconnect, the session-limit timer and Dispose; only a connect started by
        /// the user clears it.
        /// </summary>
        private bool _userDisconnected;
        /// <summary>
        /// Counts scheduled attempts; it selects the backoff delay and resets on a successful
        /// transport connect or an extend request.
        /// </summary>
        private int _reconnectAttempts;
        /// <summary>
        /// At most one armed timer; CancelReconnect disposes it before a new one is created.
        /// </summary>
        private Timer? _reconnectTimer;
        /// <summary>
        /// Outside an extended window, the sixth scheduling call gives up instead of arming a
        /// timer.
        /// </summary>
        private const int MaxReconnectAttempts = 5;

        // JWT cache for the auto-reconnect path. Reuse the saved token while
        // it still has >30 s life; refresh otherwise.
        private string? _lastClientJwt;
        /// <summary>
        /// Parsed from the token response, or one hour ahead when that value is missing or
        /// unparseable.
        /// </summary>
        private DateTimeOffset _lastClientJwtExpiresAt;

        // Extended-wait window for transient network blips (WLAN↔LTE
        // handoffs, NAT rebinds). While it is open the 5-attempt reconnect
        // ceiling is lifted. The frontend's restore dialog calls
        // `session.extendReconnect` (default 30 min) to open it.
        private DateTimeOffset _extendedReconnectUntil;

        /// <summary>
        /// Periodic backend heartbeat, armed on each connect after authorize.
        /// </summary>
        private Timer? _heartbeatTimer;
        /// <summary>
        /// One-shot timer that ends the session when the backend's time limit runs out.
        /// </summary>
        private Timer? _sessionLimitTimer;
        /// <summary>
        /// Start of the authorized session; kept across auto-reconnects, so the remaining time
        /// counts from the first authorize.
        /// </summary>
        private DateTime? _sessionStartUtc;
        /// <summary>
        /// Null means no limit; the heartbeat may replace it mid-session.
        /// </summary>
        private int? _sessionTimeLimitSeconds;
        /// <summary>
        /// Sent with heartbeats and the end-session call; cleared by a final teardown.
        /// </summary>
        private string? _activeFingerprint;
        /// <summary>
        /// Id of the session the backend authorized; auto-reconnect skips authorize only when it
        /// still equals SessionId.
        /// </summary>
        private string? _activeAuthorizedSessionId;

        /// <summary>Heartbeat cadence requested by the backend's authorize
        /// response.</summary>
        private int _heartbeatIntervalSeconds = 30;

        // Window-visibility signal. Drives the client→host adaptive-FPS gate
        // via SendQualitySettings.
        private bool _isVisible = true;
        // Guards the visibility / content-FPS state below.
        private readonly object _fpsLock = new();

        // Content-driven auto-scale. The client observes the tile rate per
        // 1 s window and asks the host for 30/15/8 fps based on what's
        // actually changing on screen; a hidden window drops to 1 fps.
        private const int ActiveFps = 30;
        /// <summary>
        /// A hidden window asks for this rate whatever the content does.
        /// </summary>
        private const int ThrottledFps = 1;
        private int _contentFps = ActiveFps;      // active-content ceiling (30/15/8 by tile rate)
        private int _lowActivityStreak = 0;       // consecutive sub-threshold windows
        /// <summary>
        /// -1 matches no real rate, so the first ceiling after a connect is always sent.
        /// </summary>
        private int _lastSentFps = -1;            // last value transmitted to host
        private const int MinContentFps = 8;      // floor for sparse-update content
        private const int MidContentFps = 15;     // typing / scroll regime
        // 90+ tiles/s is reliably full-frame change (motion, window drag),
        // 24+ is typing/scroll, and below is cursor-only.
        private const int HighActivityTiles = 90; // motion / window drag → 30 fps
        private const int LowActivityTiles = 24;  // typing / scroll → 15 fps
        private const int LowWindowsBeforeDrop = 2; // ~2 s dwell before 8 fps

        /// <summary>
        /// Starts idle; nothing is opened until ConnectAsync or ConnectDirectAsync runs.
        /// </summary>
        public Session(
            string sessionId,
            LoopbackWsServer server,
            SyriVanApiClient api,
            string platform,
            Func<string> getAuthToken,
            Func<string> getFingerprint,
            Func<HostResponsivenessMonitor?> getResponsiveness,
            Action<LiteNetClient> onClientReady,
            Action onTerminated)
        {
            SessionId = sessionId;
            _server = server;
            _api = api;
            _platform = platform;
            _getAuthToken = getAuthToken;
            _getFingerprint = getFingerprint;
            _getResponsiveness = getResponsiveness;
            _onClientReady = onClientReady;
            _onTerminated = onTerminated;
            State = new SessionState("idle", sessionId, null, null);
        }

        /// <summary>
        /// Example: visible with content at 15 gives 15; hidden gives 1 whatever the content
        /// ceiling is.
        /// </summary>
        private int ComputeEffectiveFpsLocked() => _isVisible ? _contentFps : ThrottledFps;

        /// <summary>
        /// Suppresses repeats: nothing is sent without a client or when the value equals the last
        /// one transmitted. Callers hold _fpsLock.
        /// </summary>
        private void SendFpsCeilingLocked(LiteNetClient? lc, int fps)
        {
            if (lc is null || fps == _lastSentFps) return;
            try
            {
                // Only the fps argument varies; the other two arguments are fixed.
                lc.SendQualitySettings(fps, 64, true);
                // Recorded only after a successful send, so a failed send is retried the next time
                // the same value is computed.
                _lastSentFps = fps;
                Console.WriteLine($"[session:{SessionId}] fps ceiling → {fps} (visible={_isVisible} content={_contentFps})");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[session:{SessionId}] fps ceiling send failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs once per second from the stats timer thread with that window's tile count. Example:
        /// 120 tiles gives 30 fps and resets the streak; 50 gives 15; 10 at a ceiling of 30 keeps
        /// 30 on the first window and drops to 8 on the second.
        /// </summary>
        private void OnActivitySample(long tilesThisWindow)
        {
            lock (_fpsLock)
            {
                int target;
                // Boundaries: exactly 90 tiles counts as high activity, and exactly 24 counts as
                // low.
                if (tilesThisWindow >= HighActivityTiles)
                {
                    target = ActiveFps;
                    _lowActivityStreak = 0;
                }
                else if (tilesThisWindow <= LowActivityTiles)
                {
                    _lowActivityStreak++;
                    // Until the streak reaches two windows the current ceiling is kept, so one
                    // quiet second does not drop the rate.
                    target = _lowActivityStreak >= LowWindowsBeforeDrop ? MinContentFps : _contentFps;
                }
                else
                {
                    target = MidContentFps;
                    _lowActivityStreak = 0;
                }
                // Only a change of the content ceiling triggers a send; while hidden the effective
                // value stays 1 and the send is suppressed as a repeat.
                if (target != _contentFps)
                {
                    _contentFps = target;
                    SendFpsCeilingLocked(LiteNet, ComputeEffectiveFpsLocked());
                }
            }
        }

        /// <summary>Pump <c>LiteNet.PollEvents</c> from a dedicated background
        /// timer. Shared by the direct and signaling-punch connect paths.</summary>
        private void StartPollTimer(LiteNetClient lc)
        {
            // The previous pump is disposed first, so a later connect does not leave two timers
            // polling.
            try { _pollTimer?.Dispose(); } catch { }
            // The callback captures this connect's client rather than the LiteNet property, so it
            // keeps polling that client until the timer is disposed. Thread-pool timer ticks can
            // overlap when one PollEvents call runs longer than the period.
            _pollTimer = new System.Threading.Timer(
                _ =>
                {
                    try { lc.PollEvents(); }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[litenet:{SessionId}] PollEvents exception: {ex.Message}");
                    }
                },
                state: null,
                dueTime: TimeSpan.FromMilliseconds(10),
                period: TimeSpan.FromMilliseconds(10));  // 100 Hz
        }

        /// <summary>
        /// No-op when the value is unchanged; otherwise it recomputes the effective ceiling and
        /// sends it, 1 when hidden.
        /// </summary>
        public void SetVisibility(bool visible)
        {
            lock (_fpsLock)
            {
                if (_isVisible == visible) return;
                _isVisible = visible;
                // Regaining visibility restarts from the 30 fps ceiling.
                if (visible)
                {
                    _contentFps = ActiveFps;
                    _lowActivityStreak = 0;
                }
                SendFpsCeilingLocked(LiteNet, ComputeEffectiveFpsLocked());
            }
        }

        public void SetAudioEnabled(bool enabled)
        {
            _audioPump?.SetEnabled(enabled);
        }

        /// <summary>
        /// Sends a request tagged with a fresh id and waits for ResolveMonitorListResponse to
        /// complete the matching waiter. Without a connected client it returns the cached list at
        /// once.
        /// </summary>
        public async Task<MonitorListResponseMessage?> RequestMonitorListAsync(CancellationToken ct)
        {
            var client = LiteNet;
            if (client is null || !client.IsConnected)
            {
                return _lastMonitorList;
            }

            var requestId = Interlocked.Increment(ref _nextMonitorListRequestId);
            // Continuations run asynchronously, so the LiteNet event thread that completes the
            // waiter does not run the awaiting RPC code inline.
            var tcs = new TaskCompletionSource<MonitorListResponseMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingMonitorListRequests[requestId] = tcs;
            try
            {
                client.SendMonitorListRequest(new MonitorListRequestMessage { RequestId = requestId });
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Waits up to 1.5 s or until the RPC caller cancels; both end in
                // OperationCanceledException and the cached list is returned, which may be null.
                linked.CancelAfter(TimeSpan.FromMilliseconds(1500));
                var result = await tcs.Task.WaitAsync(linked.Token).ConfigureAwait(false);
                _lastMonitorList = result;
                return result;
            }
            catch (OperationCanceledException)
            {
                // Also reached when Disconnect cancels the waiter.
                return _lastMonitorList;
            }
            finally
            {
                // Runs on every path, so a response arriving later finds no waiter and only
                // updates the cache.
                _pendingMonitorListRequests.TryRemove(requestId, out _);
            }
        }

        /// <summary>
        /// No-op without a client; it does not check whether the client is connected.
        /// </summary>
        public void SwitchMonitor(int monitorIndex)
        {
            var client = LiteNet;
            if (client is null) return;
            try
            {
                client.SendMonitorSelect(new MonitorSelectMessage { MonitorIndex = monitorIndex });
                Console.WriteLine($"[session:{SessionId}] SwitchMonitor → {monitorIndex}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[session:{SessionId}] SwitchMonitor failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles solicited and unsolicited responses alike: the cache is updated and the UI
        /// notified even when no waiter matches the request id.
        /// </summary>
        private void ResolveMonitorListResponse(MonitorListResponseMessage resp)
        {
            _lastMonitorList = resp;
            if (_pendingMonitorListRequests.TryRemove(resp.RequestId, out var tcs))
            {
                tcs.TrySetResult(resp);
            }
            // A null Monitors list is sent as an empty array.
            _server.Notify("session.monitor_list", new
            {
                sessionId = SessionId,
                currentIndex = resp.CurrentIndex,
                monitors = resp.Monitors?.Select(m => new
                {
                    index = m.Index,
                    name = m.Name,
                    width = m.Width,
                    height = m.Height,
                    isPrimary = m.IsPrimary,
                }).ToArray() ?? Array.Empty<object>(),
            });
        }

        /// <summary>Mark this session as user-disconnected and stop any
        /// reconnect timer. Called by the daemon's session.disconnect RPC.</summary>
        public void UserDisconnect()
        {
            // Set before teardown, so any reconnect scheduling triggered afterwards returns early.
            _userDisconnected = true;
            // Closes any extended window, so a later schedule cannot lift the attempt ceiling.
            _extendedReconnectUntil = default;
            CancelReconnect();
            Disconnect(true);
            // Removes this session's entry from the RPC dictionary.
            _onTerminated();
        }

        /// <summary>
        /// Extend the reconnect window. Called by the GUI's restore dialog
        /// when the user clicks "Wiederherstellen" so a transient blip
        /// doesn't finalize before our backoff has had a chance to land.
        /// Resets the attempt counter and re-arms the reconnect timer.
        ///
        /// After a user disconnect (or before any PIN connect) there is
        /// nothing to restore → returns ok=false.
        /// </summary>
        public JsonElement ExtendReconnect(int durationSeconds)
        {
            // A user disconnect or the session limit (both set _userDisconnected), or a session
            // never connected with a PIN, leaves nothing to restore.
            if (_userDisconnected || string.IsNullOrEmpty(_pin))
                return JsonSerializer.SerializeToElement(new {
                    ok = false,
                    error = "Keine aktive Session zum Wiederherstellen.",
                });
            _extendedReconnectUntil = DateTimeOffset.UtcNow.AddSeconds(durationSeconds);
            // With the counter back at 0 the first extended attempt waits 1 s.
            _reconnectAttempts = 0;
            Console.WriteLine($"[session:{SessionId}] extended-wait engaged until {_extendedReconnectUntil:O}");
            // Arms an attempt whatever the current transport state is.
            ScheduleReconnectIfTransient();
            return JsonSerializer.SerializeToElement(new
            {
                ok = true,
                sessionId = SessionId,
                extendedUntil = _extendedReconnectUntil,
            });
        }

        // ---- direct (legacy) connect ------------------------------------

        public async Task<JsonElement> ConnectDirectAsync(string address, int port, CancellationToken ct)
        {
            // Transport-only teardown: the direct path has no backend authorization to end or
            // reuse.
            Disconnect(false);
            Console.WriteLine($"[session:{SessionId}] connectDirect → {address}:{port}");
            LiteNetClient? lc = null;
            try
            {
                // Each connect builds a new client and new consumers, replacing the ones
                // Disconnect just released.
                lc = new LiteNetClient();
                lc.OnLog += msg => Console.WriteLine($"[litenet:{SessionId}] {msg}");
                lc.OnConnected += () =>
                {
                    Console.WriteLine($"[session:{SessionId}] connectDirect: OnConnected");
                    // The endpoint is stored here, so the UI status shows the direct target.
                    SetState("connected", $"{address}:{port}", null);
                    _server.Notify("session.connected", new { sessionId = SessionId, address, port, mode = "direct" });
                    InitFpsCeilingOnConnect(lc);
                };
                lc.OnDisconnected += () =>
                {
                    SetState("disconnected", null, null);
                    _server.Notify("session.disconnected", new { sessionId = SessionId });
                };
                // The getter reads the LiteNet property, so latency feedback stops once Disconnect
                // clears it.
                _frameStats = new SessionRpc.FrameStatsAggregator(_server, SessionId,
                    () => LiteNet,
                    onActivitySample: tiles => OnActivitySample(tiles));
                // Subscribed before the decode pump and the missing-tile tracker, so its receive
                // stamp is already on each batch when they see it.
                lc.OnWscTileBatch += b => _frameStats.OnBatch(b);
                lc.OnFrameComplete += fc => _frameStats.OnFrameComplete(fc);
                _decodePump = new TileDecodePump(_server, SessionId, _getResponsiveness());
                lc.OnTileGridInfo += info => _decodePump.OnTileGridInfo(info);
                lc.OnWscTileBatch += b => _decodePump.OnBatch(b);
                _missingTracker = new MissingTileTracker(_server, SessionId, () => LiteNet);
                lc.OnTileManifest += m => _missingTracker.OnTileManifest(m);
                lc.OnWscTileBatch += b => _missingTracker.OnBatch(b);
                lc.OnFrameComplete += fc => _missingTracker.OnFrameComplete(fc);
                lc.OnTileGridInfo += info => _missingTracker.OnTileGridInfo(info);
                _audioPump = new AudioPump(_server, SessionId);
                lc.OnAudioFrame += f => _audioPump.OnFrame(f);
                lc.OnMonitorListResponse += ResolveMonitorListResponse;
                lc.OnCaptureStatus += msg => _server.Notify("host.captureStatus", new
                {
                    sessionId = SessionId,
                    os = msg.Os,
                    capturing = msg.Capturing,
                    reason = msg.Reason,
                });
                lc.OnConnectionEstablished += marker =>
                {
                    Console.WriteLine($"[session:{SessionId}] marker rx: isServiceMode={marker.IsServiceMode} isPrimary={marker.IsPrimary} peers={marker.PeerCount}");
                    // First announcement of the host-assigned role.
                    _server.Notify("session.role_assigned", new {
                        sessionId = SessionId,
                        isPrimary = marker.IsPrimary,
                        peerCount = marker.PeerCount,
                        isServiceMode = marker.IsServiceMode,
                    });
                    // Re-announce the role a little later in case the UI
                    // was not yet listening for the first notification.
                    var roleSessionId = SessionId;
                    var roleIsServiceMode = marker.IsServiceMode;
                    var roleIsPrimary = marker.IsPrimary;
                    var rolePeerCount = marker.PeerCount;
                    // Two repeats run sequentially, the first about 800 ms after the marker and
                    // the second 2.5 s after that, so about 3.3 s in total.
                    _ = Task.Run(async () =>
                    {
                        foreach (var delay in new[] { 800, 2500 })
                        {
                            await Task.Delay(delay).ConfigureAwait(false);
                            try {
                                _server.Notify("session.role_assigned", new {
                                    sessionId = roleSessionId,
                                    isPrimary = roleIsPrimary,
                                    peerCount = rolePeerCount,
                                    isServiceMode = roleIsServiceMode,
                                });
                            } catch { /* ws channel may have closed on teardown */ }
                        }
                    });
                };
                // WaitAsync stops waiting when ct is cancelled; initialization itself is not
                // cancelled by this.
                await lc.InitializeAsync(enableEncryption: true, enableNatTraversal: true).WaitAsync(ct);
                // Published before the ready callback and the poll timer, so both see this client
                // through LiteNet.
                LiteNet = lc;
                try { _onClientReady(lc); } catch { }
                StartPollTimer(lc);
                SetState("connecting", $"{address}:{port}", null);
                // Returns right after firing the connect; the outcome arrives later as
                // session.connected or session.disconnected.
                lc.Connect(address, port);

                return JsonSerializer.SerializeToElement(new
                {
                    ok = true,
                    sessionId = SessionId,
                    mode = "direct",
                    address, port,
                });
            }
            catch (Exception ex)
            {
                // Once published as LiteNet the client belongs to Disconnect; only an unpublished
                // one is released here.
                if (!ReferenceEquals(lc, LiteNet)) try { lc?.Dispose(); } catch { }
                // Leaves State as "failed" with the exception message.
                return Fail(ex.Message);
            }
        }

        // ---- manual punch connect ----------------------------------------

        public async Task<JsonElement> ConnectAsync(string pin, CancellationToken outer, bool isAutoReconnect)
        {
            // A user connect resets the backoff; an auto-reconnect keeps the counter so delays
            // keep growing.
            if (!isAutoReconnect)
            {
                _userDisconnected = false;
                _extendedReconnectUntil = default;
                CancelReconnect();
                _reconnectAttempts = 0;
            }
            // An auto-reconnect keeps the authorized session state; a fresh
            // user connect tears it down completely.
            Disconnect(!isAutoReconnect);

            // Taken after Disconnect's own increment, so this attempt is the newest until the next
            // connect or disconnect.
            var myEpoch = Interlocked.Increment(ref _connectEpoch);
            _pin = pin;
            // A failed attempt tears the session down only while it is the newest one; a newer connect
            // or a disconnect that superseded it owns what the session holds now.
            void DisconnectIfCurrent()
            {
                // Keeps the same teardown depth as the opening Disconnect, so a failed
                // auto-reconnect preserves the cached authorization and JWT.
                if (myEpoch == Volatile.Read(ref _connectEpoch)) Disconnect(!isAutoReconnect);
            }

            // The previous source was cancelled and disposed by Disconnect above; this one lives
            // until the next Disconnect.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
            _flowCts = cts;
            var ct = cts.Token;

            SetState("connecting", null, null);
            _server.Notify("session.connecting", new { sessionId = SessionId });

            LiteNetClient? flowClient = null;
            try
            {
                // Phase order: authorize → backend-token → wire setup. The
                // backend requires the client session authorize to be cached
                // before a client session token is minted.
                var sanctum = _getAuthToken();
                // The authorize payload carries the per-machine fingerprint.
                // Best-effort — an empty string is sent if it can't be computed.
                string fingerprint;
                try { fingerprint = _getFingerprint(); }
                catch (Exception fpEx) { Console.WriteLine($"[session:{SessionId}] WARN: fingerprint failed: {fpEx.Message}"); fingerprint = string.Empty; }
                // Saved for the heartbeat and the end-session call, even when it is empty.
                _activeFingerprint = fingerprint;

                // Tier limits are decided by the authorize call; no hardcoded
                // defaults on this side.
                if (isAutoReconnect && !string.IsNullOrEmpty(_activeAuthorizedSessionId) && _activeAuthorizedSessionId == SessionId)
                {
                    // Auto-reconnect of an already-authorized session: reuse
                    // the existing authorization instead of authorizing again.
                    Console.WriteLine($"[session:{SessionId}] connect step=authorize (skipped — auto-reconnect)");
                }
                else
                {
                    // Waits for the backend end of this id's previous authorization, even one
                    // started by an earlier Session object. A completed task lets the wait pass at
                    // once.
                    if (EndingSessions.TryGetValue(SessionId, out var ending)) await ending.WaitAsync(ct);
                    // Only the first 16 characters of the fingerprint are logged.
                    Console.WriteLine($"[session:{SessionId}] connect step=authorize fingerprint={(fingerprint.Length >= 16 ? fingerprint.Substring(0, 16) + "…" : fingerprint)} platform={_platform}");
                    var authorize = await _api.AuthorizeClientSessionAsync(fingerprint, SessionId, pin, sanctum, _platform, false)
                        .WaitAsync(ct);
                    Console.WriteLine($"[session:{SessionId}] authorize success={authorize.Success} tier={authorize.Tier} timeLimitSec={authorize.TimeLimitSeconds} heartbeatSec={authorize.HeartbeatIntervalSeconds} error={authorize.Error}");
                    if (!authorize.Success)
                    {
                        // Two errors, "cooldown" and any starting with "session_already_ended",
                        // stop the connect; every other failure continues below.
                        if (!string.IsNullOrEmpty(authorize.Error))
                        {
                            if (authorize.Error == "cooldown" ||
                                authorize.Error.StartsWith("session_already_ended"))
                            {
                                // The backend's message is preferred over the built-in text.
                                return Fail(!string.IsNullOrEmpty(authorize.Message)
                                    ? authorize.Message
                                    : "Verbindung nicht erlaubt.");
                            }
                        }
                        // On non-actionable failures, proceed without a
                        // ceiling rather than blocking the connection.
                        Console.WriteLine($"[session:{SessionId}] authorize fail-open ({authorize.Error}) — proceeding without limit");
                        // Fail-open: no limit is armed for this session.
                        _sessionTimeLimitSeconds = null;
                    }
                    else
                    {
                        // An exhausted quota gets the backend's message and
                        // is NOT connected.
                        if (authorize.TimeLimitSeconds is <= 0)
                            return Fail(!string.IsNullOrEmpty(authorize.Message)
                                ? authorize.Message
                                : "Monatliches Kontingent aufgebraucht. Upgrade auf Pro.");
                        // Reached for a positive limit or none: an absent value does not match the
                        // "<= 0" pattern, so null means unlimited and 0 or less fails above.
                        _sessionTimeLimitSeconds = authorize.TimeLimitSeconds;
                    }
                    // 30 s when the backend omits the interval.
                    _heartbeatIntervalSeconds = authorize.HeartbeatIntervalSeconds ?? 30;
                    _activeAuthorizedSessionId = SessionId;
                    // Reset only on a fresh authorize, so resumed connects measure elapsed time
                    // from here.
                    _sessionStartUtc = DateTime.UtcNow;
                }

                // Mint backend session-token AFTER authorize succeeds.
                // Auto-reconnect: reuse the cached JWT while it has >30 s life
                // left; refresh otherwise.
                string sessionJwt;
                // Example: a token that expires in 45 s is reused, while one expiring in 20 s is
                // refreshed.
                if (isAutoReconnect && !string.IsNullOrEmpty(_lastClientJwt) &&
                    _lastClientJwtExpiresAt > DateTimeOffset.UtcNow.AddSeconds(30))
                {
                    sessionJwt = _lastClientJwt;
                    Console.WriteLine($"[session:{SessionId}] connect step=backend-token (reused, expires {_lastClientJwtExpiresAt:O})");
                }
                else
                {
                    Console.WriteLine($"[session:{SessionId}] connect step=backend-token hasAuthToken={!string.IsNullOrEmpty(sanctum)}");
                    var tokenResp = await _api.GetSessionTokenAsync(SessionId, pin, "client", sanctum).WaitAsync(ct);
                    Console.WriteLine($"[session:{SessionId}] backend-token success={tokenResp.Success} hasJwt={!string.IsNullOrEmpty(tokenResp.JwtToken)} error={tokenResp.Error}");
                    if (!tokenResp.Success || string.IsNullOrEmpty(tokenResp.JwtToken))
                    {
                        // On a user connect this also ends the backend session authorized just
                        // above.
                        DisconnectIfCurrent();
                        return Fail("Backend lieferte keinen Session-Token: " + (tokenResp.Error ?? "unbekannt"));
                    }
                    sessionJwt = tokenResp.JwtToken;
                    _lastClientJwt = sessionJwt;
                    // Example: an unparseable or missing expiry is treated as one hour from now.
                    _lastClientJwtExpiresAt = DateTimeOffset.TryParse(tokenResp.Session?.ExpiresAt, out var jExpiry) ? jExpiry : DateTimeOffset.UtcNow.AddHours(1);
                }

                // Compute the remaining ceiling and arm the session-limit
                // timer on EVERY successful connect, including auto-reconnects.
                int? remainingSessionSeconds = _sessionTimeLimitSeconds;
                // Example: limit 3600 s with 3000 s elapsed leaves 600 s; at 3700 s elapsed
                // Math.Max yields 1, so the timer fires almost at once. A null limit stays null
                // and arms no timer.
                if (_sessionStartUtc is { } startUtc && _sessionTimeLimitSeconds is { } limit)
                {
                    var elapsed = (int)(DateTime.UtcNow - startUtc).TotalSeconds;
                    remainingSessionSeconds = Math.Max(1, limit - elapsed);
                    if (isAutoReconnect)
                    {
                        Console.WriteLine($"[session:{SessionId}] resume: total={limit}s elapsed={elapsed}s → remaining={remainingSessionSeconds}s");
                    }
                }
                // Timers are armed before the transport exists; a later failure clears them
                // through DisconnectIfCurrent.
                StartSessionLimitTimer(remainingSessionSeconds);
                StartHeartbeatTimer(_heartbeatIntervalSeconds);

                flowClient = new LiteNetClient();
                flowClient.OnLog += msg => Console.WriteLine($"[litenet:{SessionId}] {msg}");
                // A working transport ends any backoff: counter reset, pending timer cancelled,
                // extended window closed.
                flowClient.OnConnected += () =>
                {
                    _reconnectAttempts = 0;
                    CancelReconnect();
                    _extendedReconnectUntil = default;
                    SetState("connected", null, null);
                    _server.Notify("session.connected", new { sessionId = SessionId });
                    // Starts the adaptive ceiling from 30 fps, or 1 fps if hidden, on every new
                    // transport.
                    InitFpsCeilingOnConnect(flowClient);
                    // A keyframe is requested so the new connection begins with a complete picture
                    // instead of incremental tiles.
                    try { flowClient.RequestKeyframe(); }
                    catch (Exception kfEx)
                    {
                        Console.WriteLine($"[session:{SessionId}] RequestKeyframe failed: {kfEx.Message}");
                    }
                };
                // A transport drop arms the auto-reconnect, subject to the user flag, the PIN and
                // the attempt ceiling.
                flowClient.OnDisconnected += () =>
                {
                    SetState("disconnected", null, null);
                    _server.Notify("session.disconnected", new { sessionId = SessionId });
                    ScheduleReconnectIfTransient();
                };
                // Forwards the detailed drop reason to the UI; it does not affect reconnect
                // scheduling.
                flowClient.OnDisconnectedDetailed += (reason, source, willRetry) =>
                    _server.Notify("session.disconnect_reason", new
                    {
                        sessionId = SessionId,
                        reason = reason.ToString(),
                        source,
                        willRetry,
                    });
                // Same consumer set as the direct path, in a different subscription order: stats,
                // missing-tile tracker, audio, monitor list, decode pump.
                _frameStats = new SessionRpc.FrameStatsAggregator(_server, SessionId,
                    () => LiteNet,
                    onActivitySample: tiles => OnActivitySample(tiles));
                flowClient.OnWscTileBatch += b => _frameStats.OnBatch(b);
                flowClient.OnFrameComplete += fc => _frameStats.OnFrameComplete(fc);
                _missingTracker = new MissingTileTracker(_server, SessionId, () => LiteNet);
                flowClient.OnTileManifest += m => _missingTracker.OnTileManifest(m);
                flowClient.OnWscTileBatch += b => _missingTracker.OnBatch(b);
                flowClient.OnFrameComplete += fc => _missingTracker.OnFrameComplete(fc);
                flowClient.OnTileGridInfo += info => _missingTracker.OnTileGridInfo(info);
                _audioPump = new AudioPump(_server, SessionId);
                flowClient.OnAudioFrame += f => _audioPump.OnFrame(f);
                flowClient.OnMonitorListResponse += ResolveMonitorListResponse;
                flowClient.OnCaptureStatus += msg => _server.Notify("host.captureStatus", new
                {
                    sessionId = SessionId,
                    os = msg.Os,
                    capturing = msg.Capturing,
                    reason = msg.Reason,
                });
                // The responsiveness monitor is read once here; a monitor set later does not reach
                // this pump.
                _decodePump = new TileDecodePump(_server, SessionId, _getResponsiveness());
                flowClient.OnTileGridInfo += info => _decodePump.OnTileGridInfo(info);
                flowClient.OnWscTileBatch += b => _decodePump.OnBatch(b);
                flowClient.OnConnectionEstablished += marker =>
                {
                    Console.WriteLine($"[session:{SessionId}] marker rx: isServiceMode={marker.IsServiceMode} isPrimary={marker.IsPrimary} peers={marker.PeerCount}");
                    _server.Notify("session.role_assigned", new {
                        sessionId = SessionId,
                        isPrimary = marker.IsPrimary,
                        peerCount = marker.PeerCount,
                        isServiceMode = marker.IsServiceMode,
                    });
                    var roleSessionId = SessionId;
                    var roleIsServiceMode = marker.IsServiceMode;
                    var roleIsPrimary = marker.IsPrimary;
                    var rolePeerCount = marker.PeerCount;
                    _ = Task.Run(async () =>
                    {
                        foreach (var delay in new[] { 800, 2500 })
                        {
                            await Task.Delay(delay).ConfigureAwait(false);
                            try {
                                _server.Notify("session.role_assigned", new {
                                    sessionId = roleSessionId,
                                    isPrimary = roleIsPrimary,
                                    peerCount = rolePeerCount,
                                    isServiceMode = roleIsServiceMode,
                                });
                            } catch { /* ws channel may have closed on teardown */ }
                        }
                    });
                };

                Console.WriteLine($"[session:{SessionId}] connect step=litenet-init");
                await flowClient.InitializeAsync(enableEncryption: true, enableNatTraversal: true).WaitAsync(ct);
                Console.WriteLine($"[session:{SessionId}] litenet ready public={flowClient.PublicIp}:{flowClient.PublicPort}");
                // Superseded during init: this attempt frees its own client, which was never
                // published, and withdraws.
                if (myEpoch != Volatile.Read(ref _connectEpoch)) { try { flowClient.Dispose(); } catch { } Disconnect(!isAutoReconnect); return Fail("Verbindungsversuch durch Trennung überholt."); }
                LiteNet = flowClient;
                try { _onClientReady(flowClient); } catch { /* poll loop below covers */ }
                // Polling starts before signaling, so the socket is pumped while candidates are
                // exchanged.
                StartPollTimer(flowClient);

                // Signaling: relay-based peer discovery + punch coordination.
                var sig = new SignalingClient();
                sig.OnLog += msg => Console.WriteLine($"[signaling:{SessionId}] {msg}");
                sig.OnError += err => _server.Notify("session.error", new { sessionId = SessionId, stage = "signaling", message = err });
                // The reference check also ignores events that arrive before this client is stored
                // in _signaling below, after a successful connect.
                sig.OnSessionEnded += (sid, deliberate) =>
                {
                    if (!ReferenceEquals(_signaling, sig))
                    {
                        // Socket already swapped out — ignore the stale event.
                        Console.WriteLine($"[session:{SessionId}] ignoring stale SessionEnded (signaling already swapped)");
                        return;
                    }
                    // Both branches tear down only the transport with Disconnect(false), keeping
                    // authorization and JWT; the deliberate branch also notifies the UI.
                    if (!deliberate)
                    {
                        Console.WriteLine($"[session:{SessionId}] relay signalled transient peer drop — reconnecting on same id/PIN");
                        // Run on the thread pool, off the signaling client's own callback, since
                        // Disconnect disposes that client.
                        _ = Task.Run(() => Disconnect(false));
                        return;
                    }
                    Console.WriteLine($"[session:{SessionId}] relay notified session ended (deliberate) — entering recovery");
                    _server.Notify("session.ended_by_relay", new { sessionId = SessionId, endReason = "deliberate" });
                    _ = Task.Run(() => Disconnect(false));
                };
                // Completed by the first non-empty candidate list; empty lists are still forwarded
                // to the UI but do not complete it.
                var peerCandidatesTcs = new TaskCompletionSource<CandidateInfo[]>(TaskCreationOptions.RunContinuationsAsynchronously);
                sig.OnPeerCandidates += list =>
                {
                    if (list.Length > 0) peerCandidatesTcs.TrySetResult(list);
                    _server.Notify("session.peer_candidates", new
                    {
                        sessionId = SessionId,
                        candidates = list.Select(c => new { address = c.Address, port = c.Port, kind = c.Kind }).ToArray(),
                    });
                };
                // Catches all exceptions itself, so none escape the asynchronous event handler.
                // The burst uses no cancellation token, so Disconnect does not stop it.
                sig.OnPunchNow += async eps =>
                {
                    try
                    {
                        var endpoints = NatTraversalCoordinator.ParseEndpoints(eps, m => Console.WriteLine($"[punch:{SessionId}] {m}"));
                        _server.Notify("session.punch_now", new { sessionId = SessionId, endpoints = endpoints.Select(e => $"{e.Address}:{e.Port}").ToArray() });
                        // An empty parse result is notified but starts no burst.
                        if (endpoints.Count > 0)
                        {
                            Console.WriteLine($"[session:{SessionId}] punch_now: bursting {endpoints.Count} endpoint(s)");
                            await flowClient.PunchBurstAsync(endpoints, default).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        _server.Notify("session.error", new { sessionId = SessionId, stage = "punch", message = ex.Message });
                    }
                };
                Console.WriteLine("[session:" + SessionId + "] connect step=signaling url=" + SyriVan.Core.Configuration.BackendConfig.SignalingUrl);
                // The session JWT minted or reused above authenticates the signaling connection.
                var sigConnected = await sig.ConnectAsync(SyriVan.Core.Configuration.BackendConfig.SignalingUrl, sessionJwt, ct);
                Console.WriteLine($"[session:{SessionId}] signaling.ConnectAsync returned {sigConnected}");
                if (!sigConnected)
                {
                    // The unstored signaling client is disposed here, because Disconnect only
                    // releases the one held in _signaling.
                    try { sig.Dispose(); } catch { }
                    DisconnectIfCurrent();
                    return Fail("SignalingClient.ConnectAsync gab false zurück.");
                }

                // A concurrent reconnect superseded this attempt while we awaited:
                // publish nothing and latch nothing.
                if (myEpoch != Volatile.Read(ref _connectEpoch))
                {
                    // Same withdrawal as after init: this attempt's signaling client was never
                    // stored, so it is disposed here.
                    try { sig.Dispose(); } catch { }
                    Disconnect(!isAutoReconnect);
                    return Fail("Verbindungsversuch durch Trennung überholt.");
                }

                // From here OnSessionEnded events act, and Disconnect disposes this client.
                _signaling = sig;
                // Short grace before announcing the join.
                await Task.Delay(150, ct);

                // Announce presence; the relay forwards the host's candidate set.
                Console.WriteLine("[session:" + SessionId + "] connect step=signaling-join");
                // The relay matches the join by session id and PIN.
                await sig.JoinClientAsync(SessionId, pin, ct);
                Console.WriteLine("[session:" + SessionId + "] signaling.JoinClientAsync done");

                // Publish our own reachable candidates so the host's punch
                // can target us.
                try
                {
                    var localPort = flowClient.LocalPort;
                    // A LocalPort of 0 means no bound port to advertise; the join continues
                    // without own candidates.
                    if (localPort > 0)
                    {
                        var ownCandidates = CandidateGatherer.Gather(
                            listenPort: localPort,
                            publicIp: flowClient.PublicIp,
                            publicPort: flowClient.PublicPort,
                            discoverySource: flowClient.DiscoveryMethod,
                            portDelta: flowClient.PortAllocationDelta);
                        // A publish failure is only logged; the client then depends on the host's
                        // candidates alone.
                        await sig.SendCandidatesAsync(ownCandidates, ct).ConfigureAwait(false);
                        Console.WriteLine($"[session:{SessionId}] published {ownCandidates.Count} own candidate(s)");
                    }
                    else
                    {
                        Console.WriteLine($"[session:{SessionId}] WARN: LocalPort=0, skipping own-candidate publish");
                    }
                }
                catch (Exception gatherEx)
                {
                    Console.WriteLine($"[session:{SessionId}] WARN: publish own candidates failed: {gatherEx.Message}");
                }

                // Wait for the relay's PeerCandidates (fires when the host joins).
                if (await Task.WhenAny(peerCandidatesTcs.Task, Task.Delay(TimeSpan.FromSeconds(6), ct)) != peerCandidatesTcs.Task)
                {
                    // Reached after 6 s without host candidates, and also when ct is cancelled
                    // during the wait, because the cancelled delay task wins the WhenAny; that
                    // case reports the timeout message.
                    DisconnectIfCurrent();
                    return Fail("Timeout: keine Host-Candidates innerhalb 6 s. Host-PC online + eingeloggt?");
                }
                var peerCandidates = await peerCandidatesTcs.Task;
                Console.WriteLine($"[session:{SessionId}] received {peerCandidates.Length} host candidate(s)");

                // Tell the relay we're about to punch.
                try
                {
                    // Best effort: a failure is logged and the punch still runs.
                    await sig.SendPunchReadyAsync(SessionId, ct).ConfigureAwait(false);
                    Console.WriteLine($"[session:{SessionId}] PunchReady sent");
                }
                catch (Exception prEx)
                {
                    Console.WriteLine($"[session:{SessionId}] WARN: SendPunchReady failed: {prEx.Message}");
                }

                // Multi-candidate burst: ConnectMultiple fires handshakes to
                // each candidate.
                await Task.Delay(80, ct);  // small grace window before firing
                var peerCandidatesList = peerCandidates.ToList();
                // Fires the handshakes and returns; OnConnected later moves the state from
                // "punching" to "connected".
                flowClient.ConnectMultiple(peerCandidatesList);
                // The first candidate, if any, is shown as the host endpoint.
                SetState("punching", peerCandidatesList.FirstOrDefault() is { } p ? $"{p.Address}:{p.Port}" : null, null);
                Console.WriteLine($"[session:{SessionId}] ConnectMultiple racing {peerCandidatesList.Count} candidate(s)");

                // ok means the handshakes were fired, not that a connection exists.
                return JsonSerializer.SerializeToElement(new { ok = true, sessionId = SessionId, state = "punching", candidatesFired = peerCandidatesList.Count });
            }
            catch (OperationCanceledException)
            {
                // Only this attempt's own client is released when a newer one superseded it.
                DisconnectIfCurrent();
                // Wrapped because a published client may already have been disposed by Disconnect.
                try { flowClient?.Dispose(); } catch { }
                return Fail("Verbindungsversuch abgebrochen.");
            }
            catch (Exception ex)
            {
                // Other exceptions take the same path: teardown if current, release of this
                // attempt's client, state "failed".
                DisconnectIfCurrent();
                try { flowClient?.Dispose(); } catch { }
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// Reset the content-driven FPS state and send the initial ceiling
        /// to the host once the transport is connected.
        /// </summary>
        private void InitFpsCeilingOnConnect(LiteNetClient lc)
        {
            // Resets the content state and clears _lastSentFps, so a new transport receives a
            // ceiling even if it equals the value sent before.
            lock (_fpsLock)
            {
                _contentFps = ActiveFps;
                _lowActivityStreak = 0;
                _lastSentFps = -1;
                SendFpsCeilingLocked(lc, ComputeEffectiveFpsLocked());
            }
        }

        private void StartSessionLimitTimer(int? seconds)
        {
            // The old timer is always dropped first, so a null or non-positive value disarms the
            // limit.
            try { _sessionLimitTimer?.Dispose(); } catch { }
            _sessionLimitTimer = null;
            if (seconds is not { } s || s <= 0) return;
            // One-shot: fires once after s seconds.
            _sessionLimitTimer = new Timer(_ =>
            {
                Console.WriteLine($"[session:{SessionId}] session limit {s}s reached — disconnecting");
                _server.Notify("session.limit_reached", new { sessionId = SessionId, seconds = s });
                // Set before teardown, so no reconnect follows the limit.
                _userDisconnected = true;
                // Final teardown ends the backend session, and the terminate callback then removes
                // the dictionary entry.
                Disconnect(true);
                _onTerminated();
            },
            null,
            TimeSpan.FromSeconds(s),
            Timeout.InfiniteTimeSpan);
        }

        private void StartHeartbeatTimer(int intervalSeconds)
        {
            try { _heartbeatTimer?.Dispose(); } catch { }
            _heartbeatTimer = null;
            // Example: 5 becomes 10 and 600 becomes 300.
            intervalSeconds = Math.Clamp(intervalSeconds, 10, 300);
            _heartbeatTimer = new Timer(async _ =>
            {
                // Read on each tick; after a final teardown clears them the ticks do nothing until
                // the timer is disposed.
                var fingerprint = _activeFingerprint;
                var authorizedSessionId = _activeAuthorizedSessionId;
                if (string.IsNullOrEmpty(fingerprint) || string.IsNullOrEmpty(authorizedSessionId)) return;
                try
                {
                    // The async timer callback catches its own exceptions, so a failed call only
                    // logs.
                    var heartbeat = await _api.ClientSessionHeartbeatAsync(fingerprint, authorizedSessionId, _getAuthToken()).ConfigureAwait(false);
                    // The backend may change the session ceiling mid-session;
                    // re-arm the limit timer with the remaining time.
                    if (heartbeat.Success && heartbeat.TimeLimitSeconds is { } newLimit && newLimit != _sessionTimeLimitSeconds)
                    {
                        Console.WriteLine($"[session:{SessionId}] heartbeat: limit {_sessionTimeLimitSeconds} → {newLimit}");
                        _sessionTimeLimitSeconds = newLimit;
                        // Example: a new limit of 1800 s after 1000 s elapsed re-arms for 800 s;
                        // after 2000 s elapsed it re-arms for 1 s.
                        var elapsed = (DateTime.UtcNow - (_sessionStartUtc ?? DateTime.UtcNow)).TotalSeconds;
                        var remaining = newLimit - (int)elapsed;
                        StartSessionLimitTimer(remaining > 0 ? remaining : 1);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[session:{SessionId}] heartbeat failed: {ex.Message}");
                }
            },
            null,
            TimeSpan.FromSeconds(intervalSeconds),
            TimeSpan.FromSeconds(intervalSeconds));
        }

        /// <summary>
        /// Marks the state as failed and notifies; teardown is left to the caller, which runs
        /// DisconnectIfCurrent first so the final state stays "failed" rather than "idle".
        /// </summary>
        private JsonElement Fail(string message)
        {
            SetState("failed", null, message);
            _server.Notify("session.failed", new { sessionId = SessionId, message });
            return JsonSerializer.SerializeToElement(new { ok = false, sessionId = SessionId, error = message });
        }

        private void SetState(string state, string? hostEndpoint, string? message)
        {
            lock (_stateLock)
            {
                // The record copy keeps SessionId, a null endpoint keeps the previous one, and the
                // message is always replaced, so null clears it.
                State = State with { State = state, HostEndpoint = hostEndpoint ?? State.HostEndpoint, Message = message };
            }
        }

        /// <summary>Arm the auto-reconnect timer after a transport-level
        /// drop. Also called when the user extends the reconnect window.</summary>
        private void ScheduleReconnectIfTransient()
        {
            // Nothing reconnects after a user disconnect, the session limit or Dispose.
            if (_userDisconnected) return;
            // PIN must be available for re-handshake; without it the next
            // ConnectAsync would fail at backend-token mint anyway.
            if (string.IsNullOrEmpty(_pin)) return;
            // The extended-wait window (set by `ExtendReconnect`) lifts the
            // 5-attempt ceiling: we keep retrying until the window expires.
            var extended = _extendedReconnectUntil > DateTimeOffset.UtcNow;
            // Example without an extended window: attempts 0..4 get delays 1, 2, 4, 8 and 16 s;
            // with 5 attempts already made it gives up.
            if (!extended && _reconnectAttempts >= MaxReconnectAttempts)
            {
                _server.Notify("session.reconnect_giveup", new { sessionId = SessionId, attempts = _reconnectAttempts });
                return;
            }
            int delaySeconds;
            // With an extended window the first five attempts back off as usual and each later one
            // waits 30 s.
            if (extended)
            {
                // Exponential backoff for the first attempts, then one
                // attempt every 30 s.
                delaySeconds = _reconnectAttempts < MaxReconnectAttempts
                    ? Math.Min(16, 1 << _reconnectAttempts)  // 0→1s, 1→2s, 2→4s, 3→8s, 4→16s
                    : 30;
                // Stop scheduling once the window would be exceeded by the
                // next delay.
                if (DateTimeOffset.UtcNow.AddSeconds(delaySeconds) > _extendedReconnectUntil)
                {
                    // Example: a window ending in 20 s with a 30 s delay due gives up now instead
                    // of arming a timer past the deadline.
                    _server.Notify("session.reconnect_giveup", new { sessionId = SessionId, attempts = _reconnectAttempts, reason = "extended_deadline" });
                    _extendedReconnectUntil = default;
                    return;
                }
            }
            else
            {
                // 1 << attempts doubles per attempt and Math.Min caps it, so the delay never
                // exceeds 16 s.
                delaySeconds = Math.Min(16, 1 << _reconnectAttempts);  // 0→1s, 1→2s, 2→4s, 3→8s, 4→16s
            }
            // Counted when the attempt is armed rather than when it runs.
            _reconnectAttempts++;
            _server.Notify("session.reconnect_pending", new { sessionId = SessionId, attempt = _reconnectAttempts, delaySeconds, extended });
            // Cancelling first keeps at most one pending reconnect.
            CancelReconnect();
            // One-shot; the attempt runs on a thread-pool thread and its task is not awaited.
            _reconnectTimer = new Timer(state => { _ = AttemptReconnectAsync(); }, null, TimeSpan.FromSeconds(delaySeconds), Timeout.InfiniteTimeSpan);
        }

        private async Task AttemptReconnectAsync()
        {
            var pin = _pin;
            // The PIN and the user flag are checked again, because either can change while the
            // timer waits.
            if (string.IsNullOrEmpty(pin)) return;
            if (_userDisconnected) return;             // user disconnected while we were waiting

            bool reportedSuccess = false;
            try
            {
                // Runs the full connect with isAutoReconnect true, so authorize and the JWT are
                // reused when still valid.
                var result = await ConnectAsync(pin, CancellationToken.None, isAutoReconnect: true).ConfigureAwait(false);
                // ConnectAsync answers ok once candidates are fired, before the transport reports
                // connected, so this counts as success and this method schedules nothing further.
                if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("ok", out var sEl) && sEl.ValueKind == JsonValueKind.True)
                    reportedSuccess = true;
                else if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("error", out var mEl) && mEl.ValueKind == JsonValueKind.String)
                    Console.WriteLine($"[session:{SessionId}] auto-reconnect failed: {mEl.GetString()}");
            }
            catch (Exception ex)
            {
                _server.Notify("session.error", new { sessionId = SessionId, stage = "reconnect", message = ex.Message });
                Console.WriteLine($"[session:{SessionId}] auto-reconnect threw: {ex.Message}");
            }
            // Schedule the next attempt whenever the current one didn't succeed.
            if (!reportedSuccess && !_userDisconnected)
            {
                // Each failure feeds the next scheduling call, which increases the delay or gives
                // up.
                ScheduleReconnectIfTransient();
            }
        }

        private void CancelReconnect()
        {
            // Disposing the timer stops an attempt that has not fired yet; one already running
            // continues.
            try { _reconnectTimer?.Dispose(); } catch { }
            _reconnectTimer = null;
        }

        /// <param name="finalTeardown">
        /// <c>true</c> ends the authorized backend session and clears the
        /// cached authorization, limit and JWT. <c>false</c> only tears down
        /// the transport so an auto-reconnect can reuse them.
        /// </param>
        private void Disconnect(bool finalTeardown = true)
        {
            // Supersede any in-flight connect attempt.
            Interlocked.Increment(ref _connectEpoch);
            // Each step is wrapped, so one failing disposal does not stop the rest; the poll timer
            // goes first so no new PollEvents ticks are queued against the client disposed below.
            try { _pollTimer?.Dispose(); } catch { }
            _pollTimer = null;
            // Cancelling wakes any await of an in-flight ConnectAsync with
            // OperationCanceledException.
            try { _flowCts?.Cancel(); } catch { }
            try { _flowCts?.Dispose(); } catch { }
            _flowCts = null;
            try { _signaling?.Dispose(); } catch { }
            _signaling = null;
            // The published client is released here, whichever connect path created it.
            try { LiteNet?.Dispose(); } catch { }
            LiteNet = null;
            try { _frameStats?.Dispose(); } catch { }
            _frameStats = null;
            try { _decodePump?.Dispose(); } catch { }
            _decodePump = null;
            try { _missingTracker?.Dispose(); } catch { }
            _missingTracker = null;
            try { _audioPump?.Dispose(); } catch { }
            _audioPump = null;
            // The shared responsiveness monitor is reset with the transport.
            try { _getResponsiveness()?.Reset(); } catch { }
            // Cancelled waiters make RequestMonitorListAsync return the cached list instead of
            // waiting out its timeout.
            foreach (var waiter in _pendingMonitorListRequests.Values)
            {
                waiter.TrySetCanceled();
            }
            _pendingMonitorListRequests.Clear();
            // Heartbeat and limit timers stop even on transport-only teardown; the next successful
            // connect re-arms them from the cached start time and limit.
            try { _heartbeatTimer?.Dispose(); } catch { }
            _heartbeatTimer = null;
            try { _sessionLimitTimer?.Dispose(); } catch { }
            _sessionLimitTimer = null;
            if (finalTeardown)
            {
                var fp = _activeFingerprint;
                var sid = _activeAuthorizedSessionId;
                // The backend end call is made only for a session that was actually authorized.
                if (!string.IsNullOrEmpty(fp) && !string.IsNullOrEmpty(sid))
                {
                    // The end call runs in the background, and its task is stored so the next
                    // authorize of this id waits for it.
                    EndingSessions[sid] = Task.Run(async () =>
                    {
                        try { await _api.EndClientSessionAsync(fp, sid).ConfigureAwait(false); }
                        catch { }
                    });
                }
                // Clearing these makes the next connect authorize again and mint a new token.
                _activeFingerprint = null;
                _activeAuthorizedSessionId = null;
                _sessionStartUtc = null;
                _sessionTimeLimitSeconds = null;
                _lastClientJwt = null;
                _lastClientJwtExpiresAt = default;
            }
            lock (_stateLock)
            {
                // Anything but idle is reset to idle; a Fail that follows then sets "failed".
                if (State.State != "idle")
                    State = new SessionState("idle", SessionId, null, null);
            }
        }

        /// <summary>
        /// Like UserDisconnect but without the terminate callback; SessionRpc.Dispose clears the
        /// dictionary itself.
        /// </summary>
        public void Dispose()
        {
            _userDisconnected = true;
            CancelReconnect();
            Disconnect(true);
        }
    }

    /// <summary>
    /// Serialized as-is for session.status; State holds values such as idle, connecting, punching,
    /// connected, disconnected and failed.
    /// </summary>
    public record SessionState(string State, string SessionId, string? HostEndpoint, string? Message);

    // ---- frame stats aggregator ---------------------------------------

    /// <summary>
    /// Owns the per-session 1 Hz frame.stats accumulators wired to
    /// LiteNetClient.OnWscTileBatch / OnFrameComplete. Each Flush emits
    /// frame.stats tagged with the `sessionId` and sends E2E latency
    /// feedback to the host.
    /// </summary>
    private sealed class FrameStatsAggregator : IDisposable
    {
        private readonly LoopbackWsServer _server;
        private readonly string _sessionId;
        /// <summary>
        /// Null in neither connect path here; when null, Flush skips the latency feedback.
        /// </summary>
        private readonly Func<LiteNetClient?>? _getClient;
        private readonly Action<long>? _onActivitySample;
        private readonly object _lock = new();
        private long _batches;
        private long _tiles;
        private long _bytes;
        /// <summary>
        /// double.MaxValue means "no sample yet" and is reported as 0.
        /// </summary>
        private double _e2eLatencyMsMin = double.MaxValue;
        private double _e2eLatencyMsSum;
        private double _e2eLatencyMsMax;
        private long _e2eSamples;
        private readonly System.Threading.Timer _timer;
        private DateTimeOffset _windowStart;
        /// <summary>
        /// Lowest raw latency seen, used as the clock-offset baseline; double.MaxValue until the
        /// first sample.
        /// </summary>
        private double _e2eBaselineMs = double.MaxValue;

        public FrameStatsAggregator(LoopbackWsServer server, string sessionId,
            Func<LiteNetClient?>? getClient = null,
            Action<long>? onActivitySample = null)
        {
            _server = server;
            _sessionId = sessionId;
            _getClient = getClient;
            _onActivitySample = onActivitySample;
            _windowStart = DateTimeOffset.UtcNow;
            // First flush one second after construction, then every second until Dispose.
            _timer = new System.Threading.Timer(Flush, state: null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// A zero ClientReceiveTimestamp is overwritten on the shared batch object, so consumers
        /// subscribed after this one see the stamp.
        /// </summary>
        public void OnBatch(WscTileBatchMessage batch)
        {
            // Fallback receive stamp when none was set yet.
            if (batch.ClientReceiveTimestamp is 0)
                batch.ClientReceiveTimestamp = DateTime.UtcNow.Ticks;

            // Byte counting happens outside the lock; only the counter updates need it.
            long bytes = 0;
            foreach (var t in batch.Tiles)
                bytes += t.Data.Length;

            lock (_lock)
            {
                _batches++;
                _tiles += batch.Tiles.Count;
                _bytes += bytes;
            }
        }

        public void OnFrameComplete(FrameCompleteMessage frameComplete)
        {
            // Frames without a capture stamp are skipped.
            if (frameComplete.CaptureTimestamp is 0) return;
            var now = DateTime.UtcNow.Ticks;
            // Raw latency mixes network delay with the offset between host and client clocks, so
            // only its change is meaningful.
            var rawLatencyMs = (now - frameComplete.CaptureTimestamp) / (double)TimeSpan.TicksPerMillisecond;
            lock (_lock)
            {
                // Adaptive clock-offset baseline: latencies are reported
                // relative to the lowest one seen.
                if (rawLatencyMs < _e2eBaselineMs) _e2eBaselineMs = rawLatencyMs;
                // Example: raw samples 250 ms then 262 ms give 0 and 12 ms. After three flushes
                // the baseline has drifted to 265 ms, so a raw 262 ms lowers it to 262 and reads
                // 0.
                var latencyMs = rawLatencyMs - _e2eBaselineMs;
                // Clamped at zero.
                if (latencyMs < 0d) latencyMs = 0d;
                _e2eLatencyMsSum += latencyMs;
                _e2eSamples++;
                if (latencyMs > _e2eLatencyMsMax) _e2eLatencyMsMax = latencyMs;
                if (latencyMs < _e2eLatencyMsMin) _e2eLatencyMsMin = latencyMs;
            }
        }

        private void Flush(object? _)
        {
            // Values are copied and reset under the lock, then reported outside it, so handlers
            // are not blocked while the notification is sent.
            long batches, tiles, bytes, e2eSamples;
            double e2eLatencyMsSum, e2eLatencyMsMax, e2eLatencyMsMin;
            DateTimeOffset windowStart;
            lock (_lock)
            {
                batches = _batches;
                tiles = _tiles;
                bytes = _bytes;
                e2eSamples = _e2eSamples;
                e2eLatencyMsSum = _e2eLatencyMsSum;
                e2eLatencyMsMax = _e2eLatencyMsMax;
                // The "no sample" sentinel is reported as 0.
                e2eLatencyMsMin = _e2eLatencyMsMin == double.MaxValue ? 0 : _e2eLatencyMsMin;
                windowStart = _windowStart;
                _batches = 0; _tiles = 0; _bytes = 0;
                _e2eSamples = 0;
                _e2eLatencyMsSum = 0d;
                _e2eLatencyMsMax = 0d;
                _e2eLatencyMsMin = double.MaxValue;
                _windowStart = DateTimeOffset.UtcNow;
                // Let the baseline drift upwards 5 ms per window so it can
                // follow a rising clock offset.
                if (_e2eBaselineMs != double.MaxValue)
                    _e2eBaselineMs += 5d;
            }
            // Drive the auto-FPS state machine from the tile rate of the
            // just-closed window, even when `batches == 0` (static content).
            try { _onActivitySample?.Invoke(tiles); }
            catch (Exception sampleEx) { Console.WriteLine($"[session:{_sessionId}] activity-sample callback threw: {sampleEx.Message}"); }

            // The activity sample ran before this check, so empty windows still count toward the
            // low-activity streak; only the stats and feedback are skipped.
            if (batches == 0)
            {
                return;
            }

            Console.WriteLine($"[session:{_sessionId}] frame.stats flush: batches={batches} tiles={tiles} samples={e2eSamples}");
            var elapsedMs = (DateTimeOffset.UtcNow - windowStart).TotalMilliseconds;
            // Counts batches per second, not frames: 30 batches over 1000 ms gives 30.
            var fps = elapsedMs > 0 ? batches * 1000.0 / elapsedMs : 0.0;
            // Example: 1,250,000 bytes in 1000 ms is 10 Mbps.
            var bandwidthMbps = elapsedMs > 0 ? (bytes * 8.0 / 1_000_000.0) / (elapsedMs / 1000.0) : 0.0;
            var averageE2ELatencyMs = e2eSamples > 0 ? e2eLatencyMsSum / e2eSamples : 0.0;

            _server.Notify("frame.stats", new
            {
                sessionId = _sessionId,
                batches,
                tiles,
                bytes,
                fps = Math.Round(fps, 2),
                bandwidthMbps = Math.Round(bandwidthMbps, 2),
                averageE2ELatencyMs = Math.Round(averageE2ELatencyMs, 2),
                maxE2ELatencyMs = Math.Round(e2eLatencyMsMax, 2),
                minE2ELatencyMs = Math.Round(e2eLatencyMsMin, 2),
            });

            // Push the measured E2E latency + frame rate to the host. Skip the
            // send when there's no client reference or when the window had no
            // completion samples.
            var liteNetClient = _getClient?.Invoke();
            // Sent only when a client exists and the window had at least one frame-complete
            // sample.
            if (liteNetClient is not null && e2eSamples > 0)
            {
                try
                {
                    // The two tile-loss fields are sent as zero.
                    var feedback = new E2ELatencyFeedbackMessage
                    {
                        AverageE2ELatencyMs = averageE2ELatencyMs,
                        MaxE2ELatencyMs = e2eLatencyMsMax,
                        MinE2ELatencyMs = e2eLatencyMsMin,
                        FramesReceived = (int)batches,
                        RenderedFps = fps,
                        ClientSendTimestamp = DateTime.UtcNow.Ticks,
                        TileLossPercentRecent = 0d,
                        AvgMissingTilesPerFrame = 0,
                    };
                    liteNetClient.SendE2ELatencyFeedback(feedback);
                }
                catch (Exception feedbackEx)
                {
                    Console.WriteLine($"[session:{_sessionId}] SendE2ELatencyFeedback failed: {feedbackEx.Message}");
                }
            }
        }

        /// <summary>
        /// Stops further flushes; a flush already running may still finish.
        /// </summary>
        public void Dispose()
        {
            try { _timer.Dispose(); } catch { }
        }
    }
}
