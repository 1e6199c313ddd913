using SyriVan.Core.Abstractions;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Services;

namespace SyriVan.Core.Unattended;

/// <summary>
/// Periodic heartbeat loop that runs ONLY in Unattended mode. Sits in
/// SyriVan.Core.Unattended rather than SyriVan.Shared.Services because it
/// depends on LoopbackWsServer (SyriVan.Core.Ipc), and Shared cannot
/// reference Core per the layering rule.
///
/// Behaviour:
///
/// 1. Read the device token from the token store (cheap).
/// 2. POST a heartbeat every 30s while the device token is in place.
/// 3. On success → emit `host.unattended_online` IPC notification so
///    the local UI can refresh any "Online" badges.
/// 4. On "pairing-revoked" / "pairing-expired" / "token-not-found" →
///    clear the device token and emit `host.unattended_revoked` so the UI
///    can flip back to Standard mode + show the error.
/// 5. On any other failure (network / 5xx) → emit
///    `host.unattended_offline` (sticky warn) and continue retrying.
///
/// The token is never logged or copied into IPC payloads.
/// </summary>
public sealed class UnattendedHeartbeatService : IDisposable
{
    /// <summary>30s — the typical backend "online = recent heartbeat" window.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// This scope holds the device token itself. Its presence is what defines Unattended mode for
    /// this loop.
    /// </summary>
    private const string TokenScope = "unattended-device-token";

    /// <summary>
    /// Token-store scope flag set once a heartbeat that carried `publicKey`
    /// has been accepted. Deleting it causes the next tick to re-upload the PEM.
    /// </summary>
    public const string PubKeyUploadedScope = "unattended-signing-key-uploaded";

    /// <summary>Versioned payload prefix embedded in every signed heartbeat.</summary>
    private const string SignaturePayloadVersion = "v1";

    private readonly LoopbackWsServer _server;
    private readonly SyriVanApiClient _api;
    private readonly IDeviceTokenStore _tokenStore;
    /// <summary>
    /// This returns a snapshot tuple. Either part may be null and is sent as-is to the API but as
    /// empty in the signed payload.
    /// </summary>
    private readonly Func<(string accountId, string adminUsername)> _getCurrentSession;
    private readonly IHeartbeatSigner _signer;
    private readonly Action<string> _log;

    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private bool _disposed;

    /// <summary>Optional callback for hosts that want to react to a heartbeat
    /// outcome without polling the IPC bus. Best-effort.</summary>
    public Action<bool>? OnHeartbeatResult { get; set; }

    /// <summary>
    /// Optional callback fired when the backend reports the pairing has been
    /// revoked / expired (response.pairing.status == "revoked",
    /// response.pairing.revoked == true, or a terminal failure reason).
    ///
    /// Independent of <see cref="OnHeartbeatResult"/> — the revoked
    /// path emits BOTH callbacks.
    /// </summary>
    public Action? OnPairingRevoked { get; set; }

    /// <summary>
    /// Fired when the backend reports the heartbeat pairing status as
    /// "pending" (the admin paired while this host was either offline or
    /// racing the claim). Hosts wire this to a one-shot trigger of the claim
    /// puller so the host can self-heal. Runs in the background; exceptions
    /// are logged.
    /// </summary>
    public Func<Task>? OnPairingPendingClaim { get; set; }

    public UnattendedHeartbeatService(
        LoopbackWsServer server,
        SyriVanApiClient api,
        IDeviceTokenStore tokenStore,
        Func<(string accountId, string adminUsername)> getCurrentSession,
        IHeartbeatSigner signer,
        Action<string> log)
    {
        _server = server;
        _api = api;
        _tokenStore = tokenStore;
        _getCurrentSession = getCurrentSession;
        _signer = signer;
        _log = log;
    }

    public void Start()
    {
        // A second Start is a no-op while a loop exists. After Dispose the token is cancelled, so
        // a new loop would exit at the first delay.
        if (_loop is not null) return;
        // Task.Run lets Start return at once. The loop's first await is the 2s stagger.
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Stagger the first beat by a couple of seconds after start.
        try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            // Exceptions are swallowed per tick so that one failing beat never ends the loop. Only
            // cancellation exits.
            try { await TickOnceAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) { _log($"unattended-heartbeat tick threw: {ex.Message}"); }

            // The interval is measured from the end of a tick, so beats are 30s plus the request
            // time apart.
            try { await Task.Delay(Interval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Fire one heartbeat immediately without waiting for the next
    /// 30-second tick. Runs in the background; exceptions are logged.
    /// </summary>
    public void TriggerImmediateBeat()
    {
        _ = Task.Run(async () =>
        {
            // This uses the service's token, so an immediate beat started after Dispose drops its
            // result at the post-request cancellation check.
            try { await TickOnceAsync(_cts.Token).ConfigureAwait(false); }
            catch (Exception ex) { _log($"unattended-heartbeat immediate-beat threw: {ex.Message}"); }
        });
    }

    /// <summary>
    /// Single heartbeat attempt. Reads the device token + current session
    /// snapshot, builds the request, dispatches to the backend, and either
    /// emits the right IPC notification or clears the token on a revoke.
    /// </summary>
    internal async Task<bool> TickOnceAsync(CancellationToken ct)
    {
        var token = _tokenStore.LoadDeviceToken(TokenScope);
        // Without a token no request is made and no notification or callback fires, so Standard
        // mode stays quiet.
        if (string.IsNullOrEmpty(token)) return false; // Standard mode → silent

        // The session is read fresh on every tick, so account or admin changes show up in the next
        // beat without a restart.
        var sess = _getCurrentSession();
        var accountId = sess.accountId;
        var admin = sess.adminUsername;

        // Sign every heartbeat when a key is registered.
        // Payload is "v1|<sha256hex(deviceToken)>|<accountId>|<admin>|<unixSeconds>".
        // The raw device token never crosses the wire in this payload — only its
        // SHA-256 hex digest.
        string? signature = null;
        long? timestamp = null;
        // The public key is offered only until the backend has accepted a
        // heartbeat that carried it (tracked by the "uploaded" flag).
        string? pubKeyPem = null;
        bool pubKeyOfferedThisTick = false;

        // With no key, signature, timestamp and publicKey all go out as null.
        if (_signer.HasKey)
        {
            var now = DateTimeOffset.UtcNow;
            var tsSeconds = now.ToUnixTimeSeconds();
            var fingerprintHex = Sha256Hex(token);
            // A null accountId or admin becomes an empty field, and the separators are kept. For
            // example, account "a1", no admin and time 1700000000 give "v1|<64
            // hex>|a1||1700000000".
            var payload = $"{SignaturePayloadVersion}|{fingerprintHex}|{accountId ?? string.Empty}|{admin ?? string.Empty}|{tsSeconds}";
            var sig = _signer.Sign(System.Text.Encoding.UTF8.GetBytes(payload));
            // A null or empty signature sends the beat unsigned. Timestamp and public key stay
            // null as well, so they are only ever sent together with a signature.
            if (sig is not null && sig.Length > 0)
            {
                signature = Convert.ToBase64String(sig);
                timestamp = tsSeconds;

                // The uploaded flag is read on every signed tick. Any empty or missing value means
                // the key is offered again, so deleting the flag re-triggers the upload.
                if (string.IsNullOrEmpty(_tokenStore.LoadDeviceToken(PubKeyUploadedScope)))
                {
                    var keyPem = _signer.PublicKeyPem;
                    pubKeyPem = keyPem;
                    // An empty or null PEM counts as not offered, so the uploaded flag is never
                    // persisted for a key the backend never received.
                    pubKeyOfferedThisTick = !string.IsNullOrEmpty(keyPem);
                }
            }
            else
            {
                _log("unattended-heartbeat: signer present but Sign() returned null; sending unsigned");
            }
        }

        var resp = await _api.UnattendedHeartbeatAsync(
            token, accountId, admin,
            signature: signature,
            timestamp: timestamp,
            publicKey: pubKeyPem)
            .ConfigureAwait(false);

        // The request is not given the token, so a Dispose during the POST only takes effect here.
        // The response is then dropped: no token deletion, flag write, notification or callback
        // happens after cancellation.
        if (ct.IsCancellationRequested) return false;

        if (resp.Success)
        {
            // Only flip the "uploaded" flag once the backend
            // has actually accepted a heartbeat that carried the PEM.
            // Persisting before the response would risk losing the key
            // forever if the matching POST dropped on a flaky network.
            if (pubKeyOfferedThisTick)
            {
                try { _tokenStore.SaveDeviceToken(PubKeyUploadedScope, "1"); }
                catch (Exception ex)
                {
                    _log($"unattended-heartbeat: failed to persist pubkey-uploaded flag: {ex.Message}");
                }
            }

            // Even an HTTP {success:true} body may carry pairing.{ status, revoked }
            // when the pairing was cancelled or expired between beats. We act on
            // those BEFORE the online emit so the UI never briefly
            // shows "Online" right after the revoke callback fires.
            var pairingInfo = resp.Pairing;
            if (pairingInfo is not null)
            {
                if (pairingInfo.Revoked || string.Equals(pairingInfo.Status, "revoked", StringComparison.OrdinalIgnoreCase))
                {
                    _log("unattended-heartbeat: pairing.revoked=true in 200 response — clearing token and notifying UI");
                    // Both scopes are deleted before the UI is notified, so anything reacting to
                    // the revoke sees the cleared store. Later ticks then return at the
                    // empty-token check.
                    try { _tokenStore.DeleteDeviceToken(TokenScope); } catch { /* best-effort */ }
                    // Wipe the pubkey-uploaded flag so a re-pair starts fresh.
                    try { _tokenStore.DeleteDeviceToken(PubKeyUploadedScope); } catch { /* best-effort */ }
                    _server.Notify("host.unattended_revoked", new { reason = "pairing-revoked" });
                    // The revoked path reports false first and then the revoke, and it returns
                    // before the online emit.
                    OnHeartbeatResult?.Invoke(false);
                    OnPairingRevoked?.Invoke();
                    return false;
                }

                // pairing pending → the admin paired while we were down (the
                // original claim was lost or the admin pasted before our claim
                // posted). Kick the claim pull immediately so the host
                // self-heals instead of stalling until the pull loop's next tick.
                if (string.Equals(pairingInfo.Status, "pending", StringComparison.OrdinalIgnoreCase))
                {
                    _log("unattended-heartbeat: pairing.status=pending — triggering claim pull");
                    // The handler is copied to a local so that if it is reassigned to null between
                    // the null check and the background invocation, the task still calls a
                    // non-null delegate.
                    var claimPull = OnPairingPendingClaim;
                    if (claimPull is not null)
                    {
                        _ = Task.Run(async () =>
                        {
                            try { await claimPull().ConfigureAwait(false); }
                            catch (Exception ex) { _log($"unattended-heartbeat: claim pull threw: {ex.Message}"); }
                        });
                    }
                }
            }

            // lastSeenAt is Unix milliseconds, while the signed timestamp is in seconds.
            _server.Notify("host.unattended_online", new { lastSeenAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            OnHeartbeatResult?.Invoke(true);
            return true;
        }

        // Backend said no — branch on the reason. Terminal failures
        // (pairing-revoked/expired or token-not-found) clear the token
        // so the UI flips back to Standard mode; transient failures
        // (network, 5xx) keep the token and just emit a sticky warn so
        // the next 30s tick can retry.
        var reason = resp.Reason ?? resp.Error ?? "unknown";
        // This is a case-insensitive substring match on Reason, falling back to Error and then
        // "unknown", so any reason text containing one of these phrases is treated as terminal.
        var terminal =
            reason.Contains("pairing-revoked", StringComparison.OrdinalIgnoreCase) ||
            reason.Contains("pairing-expired", StringComparison.OrdinalIgnoreCase) ||
            reason.Contains("token-not-found", StringComparison.OrdinalIgnoreCase);
        // "no-signing-key-registered" is non-terminal. Drop the pubkey-uploaded
        // flag so the next tick re-offers the key — useful when a backend reset
        // wiped the stored key between releases.
        var allowPubKeyReset =
            reason.Contains("no-signing-key-registered", StringComparison.OrdinalIgnoreCase);

        if (terminal)
        {
            _log($"unattended-heartbeat: terminal failure ({reason}); clearing local token");
            // Every step here is best-effort, so a store failure still lets the UI be told about
            // the revoke.
            try { _tokenStore.DeleteDeviceToken(TokenScope); } catch { /* best-effort */ }
            try { _tokenStore.DeleteDeviceToken(PubKeyUploadedScope); } catch { /* best-effort */ }
            _server.Notify("host.unattended_revoked", new { reason });
            OnHeartbeatResult?.Invoke(false);
            OnPairingRevoked?.Invoke();
        }
        else
        {
            // This path keeps the device token. Only the upload marker is cleared, so the next
            // signed tick offers the PEM again.
            if (allowPubKeyReset)
            {
                _log("unattended-heartbeat: backend has no signing key on file; resetting upload marker to re-offer next tick");
                try { _tokenStore.DeleteDeviceToken(PubKeyUploadedScope); } catch { /* best-effort */ }
            }
            // All non-terminal reasons, including "unknown", keep the token and leave retrying to
            // the next interval.
            _server.Notify("host.unattended_offline", new { reason });
            OnHeartbeatResult?.Invoke(false);
        }

        return false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancel wakes both Task.Delay calls. An in-flight request is only observed afterwards, at
        // the cancellation check.
        try { _cts.Cancel(); } catch { /* already cancelled */ }
        // 2s cap: Task.Delay returns on Cancel, the request body is tiny,
        // so we never hit the wait in practice — the bound is insurance.
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch { /* swallow during dispose */ }
        // The source is disposed after the bounded wait. Code paths still holding its token only
        // read IsCancellationRequested or a delay already cancelled.
        _cts.Dispose();
    }

    /// <summary>
    /// Lower-case hex of SHA-256(<paramref name="input"/> as UTF-8).
    /// </summary>
    private static string Sha256Hex(string input) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
}
