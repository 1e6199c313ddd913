using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SyriVan.Core.Abstractions;
using SyriVan.Core.Crypto;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Network;

namespace SyriVan.Host.Service;

/// <summary>
/// Ticket-less ("unbeaufsichtigt") first-pair on the SERVICE side: answers an unattended
/// attest request with a consent-gated, hardware-backed public key, and obtains the device
/// token once the pairing has been completed.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ServiceUnattendedAttest
{
    /// <summary>Host-side device-token key.</summary>
    private const string DeviceTokenKey = "unattended-device-token";

    /// <summary>How long the native consent box stays open.</summary>
    private const uint ConsentTimeoutSeconds = 30u;

    private readonly IUnattendedAttestor _attestor;
    private readonly IHardwareFingerprint _fingerprint;
    private readonly IDeviceTokenStore _tokenStore;
    private readonly Action<string> _log;

    private readonly Action _onTokenStored;

    /// <summary>
    /// Publishes the current unanswered consent dialog. null clears it.
    /// </summary>
    private readonly Action<PendingPairingInfo?> _publishPending;

    /// <summary>
    /// The Service's signing identity (read-only here). Its PUBLIC half rides in every
    /// unattended attest response as <c>signing_public_key_pem</c>. Without a key the
    /// response carries null and a later claim-pull cannot succeed.
    /// </summary>
    public SoftwareEcdsaHeartbeatSigner? HeartbeatSigner { get; set; }

    /// <summary>
    /// Invoked on a "pair completed" delivery (UnattendedPairCompleted) to claim-pull the
    /// device token. When not set, the delivered wire token is stored directly.
    /// </summary>
    public Func<Task>? OnPairCompletedClaim { get; set; }

    /// <summary>
    /// Consent dialogs waiting for the host app's ack and answer, keyed by request id.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, ConsentWaiter> _pending = new();

    /// <summary>How long the host app gets to acknowledge the dialog before the service shows its own.</summary>
    private static readonly TimeSpan AppAckTimeout = TimeSpan.FromSeconds(4);

    /// <summary>How long a present-but-silent host application may sit on the dialog.</summary>
    private static readonly TimeSpan AppAnswerTimeout = TimeSpan.FromSeconds(50);

    /// <summary>
    /// The host app acknowledges that it shows the dialog. Without it the ack window runs
    /// out and the service shows its own native box.
    /// </summary>
    public bool AckPending(int requestId)
    {
        if (_pending.TryGetValue(requestId, out var w)) { w.Ack.TrySetResult(true); return true; }
        return false;
    }

    /// <summary>The host app resolved the dialog itself (user clicked Approve/Deny there).</summary>
    public bool RespondPending(int requestId, bool approved)
    {
        if (_pending.TryGetValue(requestId, out var w)) { w.Ack.TrySetResult(true); w.Answer.TrySetResult(approved); return true; }
        return false;
    }
    private sealed class ConsentWaiter
    {
        public readonly TaskCompletionSource<bool> Ack = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource<bool> Answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public ServiceUnattendedAttest(
        IUnattendedAttestor attestor,
        IHardwareFingerprint fingerprint,
        IDeviceTokenStore tokenStore,
        Action<string> log,
        Action onTokenStored,
        Action<PendingPairingInfo?> publishPending)
    {
        _attestor = attestor;
        _fingerprint = fingerprint;
        _tokenStore = tokenStore;
        _log = log;
        _onTokenStored = onTokenStored;
        _publishPending = publishPending;
    }

    /// <summary>Subscribes to the service's LiteNetHost unattended handlers.</summary>
    public void BindToHost(SyriVan.Shared.Network.LiteNetHost host)
    {
        host.OnUnattendedAttestRequest += request => HandleAttest(host, request);
        host.OnUnattendedPairCompleted += HandlePairCompleted;
    }

    private async void HandleAttest(SyriVan.Shared.Network.LiteNetHost host, UnattendedAttestRequestMessage request)
    {
        try
        {
            // Replay window: at most 10 s ahead, at most 60 s old.
            var skew = (DateTime.UtcNow.Ticks - request.Timestamp) / TimeSpan.TicksPerMillisecond;
            if (skew < -10_000L || skew > 60_000L)
            {
                Reject(host, request, "timestamp-too-old",
                    $"Anfrage zu alt ({skew} ms) — bitte erneut versuchen.");
                return;
            }

            // Who is asking: the email first, then the device name, else a generic label.
            var requester = !string.IsNullOrWhiteSpace(request.RequestedByEmail)
                ? request.RequestedByEmail
                : !string.IsNullOrWhiteSpace(request.DeviceName) ? request.DeviceName : "Ein SyriVan-Benutzer";

            // CONSENT GATE — no key is bound to this host for unattended access without
            // an explicit yes at the host.
            ConsentOutcome outcome;
            try
            {
                outcome = await RequestConsentAsync(request.RequestId, requester, request.DeviceName ?? "").ConfigureAwait(false);
            }
            catch (Exception cex)
            {
                _log($"[unattended-attest] consent failed: {cex.Message} (req#{request.RequestId})");
                Reject(host, request, "consent-error", "Bestätigungsdialog konnte nicht angezeigt werden.");
                return;
            }
            if (outcome != ConsentOutcome.Approved)
            {
                _log($"[unattended-attest] consent={outcome} (req#{request.RequestId}, by={requester}) — rejecting");
                var (reason, msg) = outcome switch
                {
                    ConsentOutcome.Declined => ("user-declined", "Die Verknüpfung wurde am Host abgelehnt."),
                    ConsentOutcome.TimedOut => ("consent-timeout", "Am Host wurde nicht rechtzeitig bestätigt."),
                    ConsentOutcome.NoInteractiveUser => ("no-interactive-user", "Am Host ist niemand angemeldet, der bestätigen kann."),
                    _ => ("consent-error", "Bestätigung am Host fehlgeschlagen.")
                };
                Reject(host, request, reason, msg);
                return;
            }

            // The key must exist before its public half leaves this host.
            AttestResult attest;
            try
            {
                attest = await _attestor.AttestAsync("SyriVan Service-Mode Verknüpfung", CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception aex)
            {
                Reject(host, request, "attestation-error", $"Lokale Bestätigung fehlgeschlagen: {aex.Message}");
                return;
            }

            if (attest.Outcome != AttestOutcome.Succeeded || string.IsNullOrEmpty(attest.PublicKeyPem))
            {
                Reject(host, request, MapAttestOutcome(attest.Outcome),
                    attest.ErrorMessage ?? "Lokale Bestätigung wurde abgebrochen.");
                return;
            }

            // The pairing is looked up by the machine fingerprint.
            var fp = _fingerprint?.GetMachineFingerprint();
            if (string.IsNullOrEmpty(fp) || fp.Length < 32)
            {
                Reject(host, request, "hardware-fingerprint-missing",
                    "Geräte-Identifikation konnte nicht ermittelt werden.");
                return;
            }

            var deviceName = string.IsNullOrEmpty(request.DeviceName) ? Environment.MachineName : request.DeviceName;
            var sigPem = HeartbeatSigner?.HasKey == true ? HeartbeatSigner.PublicKeyPem : null;
            if (string.IsNullOrEmpty(sigPem))
            {
                _log($"[unattended-attest] WARNING: HeartbeatSigner not set or has no key (req#{request.RequestId}) — signing_public_key_pem will be null; claim-pull will fail until key is registered");
            }
            host.SendUnattendedAttestResponse(new UnattendedAttestResponseMessage
            {
                RequestId = request.RequestId,
                Success = true,
                HardwareFingerprint = fp,
                PublicKeyPem = attest.PublicKeyPem,
                AttestationBlob = attest.AttestationBlob,
                KeyStorage = MapKeyStorage(attest.KeyStorage),
                AttestationMethod = MapAttestMethod(attest.Method),
                DeviceName = deviceName,
                SigningPublicKeyPem = sigPem
            });

            // Heads-up if the client already gave up, so a slow consent gets diagnosed
            // instead of looking like a broken accept.
            if (!host.IsClientConnected)
            {
                _log($"[unattended-attest] WARNING: approved req#{request.RequestId} but client already disconnected " +
                     "- response not delivered (client likely hit its 60s timeout during consent/keygen)");
            }
            else
            {
                _log($"[unattended-attest] approved + delivered: req#{request.RequestId} storage={attest.KeyStorage} by={requester}");
            }
        }
        catch (Exception ex)
        {
            _log($"[unattended-attest] handler crashed: {ex.GetType().Name}: {ex.Message}");
            // Fail CLOSED with a real answer instead of leaving the caller waiting for its timeout.
            try
            {
                Reject(host, request, "host-internal-error", "Hostseitiger Fehler — bitte erneut versuchen.");
            }
            catch
            {
                // The connection may already be gone; the client-side timeout is then the backstop.
            }
        }
    }

    private void Reject(
        SyriVan.Shared.Network.LiteNetHost host,
        UnattendedAttestRequestMessage request,
        string reason,
        string message)
    {
        host.SendUnattendedAttestResponse(new UnattendedAttestResponseMessage
        {
            RequestId = request.RequestId,
            Success = false,
            Reason = reason,
            Message = message
        });
    }

    private enum ConsentOutcome { Approved, Declined, TimedOut, NoInteractiveUser, Error }

    /// <summary>
    /// Consent gate. The dialog is published for the host app first; if the app acks within
    /// <see cref="AppAckTimeout"/> it owns the answer, otherwise the service shows a native
    /// confirm box in the active user session.
    /// </summary>
    private async Task<ConsentOutcome> RequestConsentAsync(int requestId, string requester, string deviceName)
    {
        var waiter = new ConsentWaiter();
        _pending[requestId] = waiter;
        try
        {
            _publishPending(new PendingPairingInfo
            {
                RequestId = requestId,
                Requester = requester,
                DeviceName = deviceName,
                ExpiresAtUtc = DateTime.UtcNow.Add(AppAnswerTimeout)
            });

            // Stage 1: does a host application turn up to answer?
            var appTask = waiter.Ack.Task;
            if (await Task.WhenAny(appTask, Task.Delay(AppAckTimeout)).ConfigureAwait(false) == appTask && appTask.IsCompletedSuccessfully)
            {
                // Stage 2: it owns the visual interaction now.
                var answerTask = waiter.Answer.Task;
                if (await Task.WhenAny(answerTask, Task.Delay(AppAnswerTimeout)).ConfigureAwait(false) == answerTask
                    && answerTask.IsCompletedSuccessfully)
                    return answerTask.Result ? ConsentOutcome.Approved : ConsentOutcome.Declined;

                _log($"[unattended-attest] host-app acked but did not answer in time (req#{requestId})");
                return ConsentOutcome.TimedOut;
            }

            _log($"[unattended-attest] no host-app ack (req#{requestId}) -> native consent dialog");

            // No host app answered — show the native confirm box in the active user session.
            var message = requester + " möchte diesen Computer dauerhaft mit SyriVan verknüpfen (unbeaufsichtigter Zugriff).\n\nDanach ist der Zugriff ohne erneute Bestätigung an diesem Host möglich.\n\nMöchten Sie das erlauben?";
            var consent = await Task.Run(() => Interop.AskConsentOnActiveSession(
                "SyriVan — Dauerhafte Verknüpfung", message, ConsentTimeoutSeconds)).ConfigureAwait(false);
            return consent switch
            {
                ConsentResult.Yes => ConsentOutcome.Approved,
                ConsentResult.No => ConsentOutcome.Declined,
                ConsentResult.TimedOut => ConsentOutcome.TimedOut,
                ConsentResult.NoSession => ConsentOutcome.NoInteractiveUser,
                _ => ConsentOutcome.Error,
            };
        }
        finally
        {
            _pending.TryRemove(requestId, out _);
            _publishPending(null); // at most ONE unanswered dialog is published
        }
    }

    /// <summary>
    /// A "pair completed" delivery: triggers the claim pull, or — when none is wired —
    /// stores the delivered wire token directly.
    /// </summary>
    private void HandlePairCompleted(SyriVan.Shared.Messages.UnattendedPairCompletedMessage delivery)
    {
        _log($"[unattended] pair-completed hint received (pair#{delivery.PairingId}, req#{delivery.RequestId}) — triggering claim pull");

        // The service pulls the token itself when a claim callback is wired.
        var claimFn = OnPairCompletedClaim;
        if (claimFn is not null)
        {
            _ = Task.Run(async () =>
            {
                try { await claimFn().ConfigureAwait(false); }
                catch (Exception ex) { _log($"[unattended] claim pull after pair-completed threw: {ex.Message}"); }
            });
            return;
        }

        // Fallback when no claim callback was wired: persist the wire token directly.
        if (string.IsNullOrEmpty(delivery.DeviceToken))
        {
            _log($"[unattended] pair-completed: no claim callback and empty wire token (req#{delivery.RequestId}) — ignoring");
            return;
        }
        try
        {
            _tokenStore.SaveDeviceToken(DeviceTokenKey, delivery.DeviceToken);
            try { _tokenStore.DeleteDeviceToken("unattended-signing-key-uploaded"); } catch { }
            _log($"[unattended] pair-completed: fallback wire-token stored (pair#{delivery.PairingId}, len={delivery.DeviceToken.Length}); kicking heartbeat + status snapshot");
            try { _onTokenStored?.Invoke(); } catch { }
        }
        catch (Exception ex)
        {
            _log($"[unattended] pair-completed: fallback token-store failed for pair#{delivery.PairingId}: {ex.Message}");
        }
    }

    private static string MapKeyStorage(AttestKeyStorage s) => s switch
    {
        AttestKeyStorage.Tpm => "tpm",
        AttestKeyStorage.SecureEnclave => "secure-enclave",
        AttestKeyStorage.DpapiFallback => "dpapi-fallback",
        AttestKeyStorage.KeychainFallback => "keychain-fallback",
        _ => "dpapi-fallback"
    };

    private static string MapAttestMethod(AttestMethod m) => m switch
    {
        AttestMethod.WindowsHello => "windows-hello",
        AttestMethod.TouchId => "touch-id",
        AttestMethod.MacOsPin => "macos-pin",
        AttestMethod.HardwareKey => "hardware-key",
        AttestMethod.WindowsTpmMachine => "windows-tpm-machine",
        _ => "hardware-key"
    };

    private static string MapAttestOutcome(AttestOutcome o) => o switch
    {
        AttestOutcome.UserCancelled => "user-cancelled",
        AttestOutcome.BiometricUnavailable => "biometric-unavailable",
        AttestOutcome.HardwareKeyStoreFailed => "hardware-key-store-failed",
        AttestOutcome.UnsupportedPlatform => "unsupported-platform",
        _ => "unknown"
    };
}
