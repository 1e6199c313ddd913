using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyriVan.Core.Abstractions;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Services;

namespace SyriVan.Host.Daemon;

/// <summary>
/// Heartbeat loop for unattended-published devices.
///
/// Why: A first-time published device runs a loopback host with no
/// renewable profile token. If the user's bearer expires or the user
/// is offline, the device looks down on the main app — but the
/// operator's phone keeps trying to dial it and gets HOST_OFFLINE.
/// A 30s heartbeat (gated by a device-bound token issued once during
/// the publish-confirm handshake) solves this without requiring the
/// user to keep SyriVan.App open.
///
/// Signed payload (device-allocated key)
/// =====================================
/// The request body carries an OPTIONAL signature tuple — an unsigned
/// beat is still sent when the device holds no key, but registered
/// signers populate it so a compromised backend DB (without the
/// device's local private key) cannot forge a host-online event.
///
///   Canon = "v1" + "|" + lower-case-hex-sha256(deviceToken)
///           + "|" + sessionUsername + "|" + sessionDomain
///           + "|" + unix-seconds
///   Sig   = Base64(Sign(UTF-8(canon)))
/// </summary>
public sealed class UnattendedHeartbeatService : IDisposable
{
    private const string TokenScope = "unattended-device-token";

    /// <summary>
    /// Cache flag indicating PROD has already received this device's
    /// registered public key. Written after the first successful upload
    /// and cleared when the local token is cleared or when the backend
    /// reports it has no signing key on file. Avoids re-uploading the
    /// pubkey on every tick.
    /// </summary>
    public const string PubKeyUploadedScope = "unattended-signing-key-uploaded";

    /// <summary>
    /// Schema version of the signed beat tuple. Bumped here only when
    /// the canon layout changes (e.g. add a 5th field).
    /// </summary>
    private const string SignaturePayloadVersion = "v1";

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly LoopbackWsServer _server;
    private readonly SyriVanApiClient _api;
    private readonly IDeviceTokenStore _tokenStore;
    private readonly Func<(string username, string domain)> _getCurrentSession;
    private readonly IHeartbeatSigner _signer;
    private readonly Action<string> _log;
    private Task? _loop;
    private bool _disposed;
    private readonly CancellationTokenSource _cts = new();

    public UnattendedHeartbeatService(
        LoopbackWsServer server,
        SyriVanApiClient api,
        IDeviceTokenStore tokenStore,
        Func<(string username, string domain)> getCurrentSession,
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
        // Calling Start more than once keeps the first loop, so only one loop ever runs per
        // instance.
        if (_loop is not null) return;
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Initial delay so the host's IPC server is up before we try
        // the PROD handshake. If the loopback isn't ready yet, the
        // operator's phone hits HOST_OFFLINE at the loopback transport
        // even though PROD thinks we're online.
        try { await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await TickOnceAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception from a tick is logged and swallowed so one failed round-trip never
                // ends the loop; the next attempt still waits a full interval.
                _log($"unattended-heartbeat tick threw: {ex.Message}");
            }

            // Cancellation during the wait ends the loop without another tick.
            try { await Task.Delay(Interval, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Fire one heartbeat tick immediately, bypassing the 30 s
    /// scheduling loop, so the device shows "Online" in the dashboard
    /// within a few seconds rather than waiting for the next scheduled
    /// beat (or, for a device that just started its loop, the 2-second
    /// initial delay + full 30 s interval).
    ///
    /// Non-blocking: dispatches on a ThreadPool task so the caller's
    /// continuation isn't held up by network I/O.
    /// </summary>
    public void TriggerImmediateBeat()
    {
        // This task is not tracked, so Dispose does not wait for it, and it may overlap a tick of
        // the main loop.
        _ = Task.Run(async () =>
        {
            // Passing the shared token lets Dispose stop this beat's result from being acted on,
            // but after Dispose the source is already disposed, so reading its Token may throw
            // inside this task and be logged.
            try { await TickOnceAsync(_cts.Token).ConfigureAwait(false); }
            catch (Exception ex) { _log($"unattended-heartbeat immediate-beat threw: {ex.Message}"); }
        });
    }

    /// <summary>
    /// One PROD round-trip. Returns true on success (host marked online).
    /// Emits host.unattended_online / host.unattended_offline /
    /// host.unattended_revoked notifications to the loopback clients.
    /// </summary>
    internal async Task<bool> TickOnceAsync(CancellationToken ct)
    {
        var token = _tokenStore.LoadDeviceToken(TokenScope);
        // A missing token makes the tick a no-op that returns false, with no notification, so the
        // loop just idles until a token is stored.
        if (string.IsNullOrEmpty(token)) return false; // not unattended-published

        var (username, domain) = _getCurrentSession();

        // ---------- try to sign this beat ----------
        //
        // We only attempt a signature when the signer holds a key. If
        // Sign() returns nothing we fall through to the unsigned post.
        string? signatureBase64 = null;
        long? signedAt = null;
        string? offerPubKey = null;
        var pubKeyOfferedThisTick = false;

        if (_signer.HasKey)
        {
            var now = DateTimeOffset.UtcNow;
            var unixSeconds = now.ToUnixTimeSeconds();
            // Only the token's hash enters the signed string, so the signature can be checked
            // without the raw token ever being part of the signed text.
            var tokenHashHex = Sha256Hex(token);
            // Canon: version|tokenHash|username|domain|unixSeconds
            // (the device's signature input must match the server's
            // reconstruct exactly — no reordering on either side)
            var canon = $"{SignaturePayloadVersion}|{tokenHashHex}|{username ?? string.Empty}|{domain ?? string.Empty}|{unixSeconds}";
            var sig = _signer.Sign(Encoding.UTF8.GetBytes(canon));

            // An empty array counts the same as null: the beat goes out unsigned and no public key
            // is offered.
            if (sig is { Length: > 0 })
            {
                signatureBase64 = Convert.ToBase64String(sig);
                signedAt = unixSeconds;

                // First time we've held a key AND we haven't yet sent it
                // up — piggyback the pubkey on this beat.
                if (string.IsNullOrEmpty(_tokenStore.LoadDeviceToken(PubKeyUploadedScope)))
                {
                    offerPubKey = _signer.PublicKeyPem;
                    // Only a non-empty PEM arms the flag, so a signer without a public key never
                    // marks the key as uploaded.
                    pubKeyOfferedThisTick = !string.IsNullOrEmpty(offerPubKey);
                }
            }
            else
            {
                _log("unattended-heartbeat: signer present but Sign() returned null; sending unsigned");
            }
        }

        var result = await _api.UnattendedHeartbeatAsync(
            token, username, domain, signatureBase64, signedAt, offerPubKey).ConfigureAwait(false);

        // A result that arrives after cancellation is dropped: no flag is saved and no
        // notification is sent, even if the backend accepted the beat.
        if (ct.IsCancellationRequested) return false;

        if (result.Success)
        {
            // Mark the pubkey as uploaded — only persist on success so
            // a transient failure (e.g. PROD 500) triggers a retry on
            // the next tick rather than silently dropping the key.
            if (pubKeyOfferedThisTick)
            {
                // Any non-empty value acts as the flag; only emptiness is tested when it is read.
                try { _tokenStore.SaveDeviceToken(PubKeyUploadedScope, "1"); }
                catch (Exception ex) { _log($"unattended-heartbeat: failed to persist pubkey-uploaded flag: {ex.Message}"); }
            }

            _server.Notify("host.unattended_online",
                new { at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
            return true;
        }

        // Reason is preferred over Error; when both are null the beat is reported offline with
        // "unknown" and nothing local is cleared.
        var reason = result.Reason ?? result.Error ?? "unknown";

        // Pairing-revoked / expired / unknown token is terminal: drop the
        // device token + the pubkey-uploaded flag and emit a notification
        // so the unattended card falls back to the pre-publish state.
        // Without this branch a device whose pairing was revoked would
        // keep heartbeating forever.
        if (reason.Contains("pairing-revoked", StringComparison.OrdinalIgnoreCase) ||
            reason.Contains("pairing-expired", StringComparison.OrdinalIgnoreCase) ||
            reason.Contains("token-not-found", StringComparison.OrdinalIgnoreCase))
        {
            _log($"unattended-heartbeat: terminal failure ({reason}); clearing local token");
            // Store failures are swallowed so the revoked notification is still sent; if the
            // delete failed, the next tick loads the token again and repeats this branch.
            try { _tokenStore.DeleteDeviceToken(TokenScope); } catch { }
            // Same logic for the signing-key-uploaded flag — otherwise
            // a re-publish would skip the pubkey upload assuming PROD
            // still has the key.
            try { _tokenStore.DeleteDeviceToken(PubKeyUploadedScope); } catch { }
            _server.Notify("host.unattended_revoked", new { reason });
        }
        else
        {
            // If PROD said "no-signing-key-registered" it has lost our
            // pubkey. Reset the upload-flag so the next tick re-uploads
            // it; otherwise we'd silently fall back to unsigned forever
            // even though the device still holds a valid signer.
            if (reason.Contains("no-signing-key-registered", StringComparison.OrdinalIgnoreCase))
            {
                _log("unattended-heartbeat: backend has no signing key on file; resetting upload marker to re-offer next tick");
                try { _tokenStore.DeleteDeviceToken(PubKeyUploadedScope); } catch { }
            }

            _server.Notify("host.unattended_offline",
                new { reason });
        }
        return false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before cancelling so a second Dispose returns at once and does not
        // dispose the source twice.
        _disposed = true;
        try { _cts.Cancel(); } catch { }
        // The wait is capped at two seconds; a tick still blocked in network I/O may outlive
        // Dispose.
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _cts.Dispose();
    }

    private static string Sha256Hex(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Lower-case is required because the canon carries lower-case hex; Convert.ToHexString
        // alone yields upper-case.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
