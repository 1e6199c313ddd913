using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using SyriVan.Core.Auth;
using SyriVan.Core.Ipc;
using SyriVan.Platform.Windows;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Models;
using SyriVan.Shared.Network;
using SyriVan.Shared.Services;

namespace SyriVan.Client.Daemon;

/// <summary>
/// Unattended-access methods on the loopback WS IPC.
///
///   unattended.pairCurrentHost   — attest the connected host and enrol it
///                                  at the backend; stores the device token.
///   unattended.attestCurrentHost — attest only, no backend write.
///   unattended.connect           — connect with the stored device token.
///                                  Returns SessionId + PIN when the host
///                                  is online.
///   unattended.rename            — {pairingId, deviceName}
///   unattended.revoke            — {pairingId}
///   unattended.assignFolder      — {pairingId, folderId|null}
///   unattended.toggleFavorite    — {pairingId, favorite?}
///   unattended.startPasskeyStepup / unattended.pollPasskeyStepup
///   hostFolders.list / create / rename / delete
/// </summary>
public sealed class UnattendedClientRpc
{
    private readonly LoopbackWsServer _server;
    private readonly SyriVanApiClient _api;
    private readonly TokenPersistence _persistence;
    private readonly Func<LiteNetClient?> _getClient;
    private readonly Func<string?> _getUserEmail;

    private const string TokenScopePrefix = "unattended-device-token";

    /// <summary>
    /// At most one attest is held at a time; a newer attest overwrites it. Cleared on every
    /// pairCurrentHost that gets past the attest stage, so each attest feeds at most one enrol
    /// call. Client is the connection the attest came over; only a pair on that connection
    /// reuses it.
    /// </summary>
    private (UnattendedAttestResponseMessage Attest, string DeviceName, int RequestId, DateTime CachedAt, LiteNetClient Client)? _pendingAttest;

    public UnattendedClientRpc(
        LoopbackWsServer server,
        SyriVanApiClient api,
        TokenPersistence persistence,
        Func<LiteNetClient?> getClient,
        Func<string?> getUserEmail)
    {
        _server = server;
        _api = api;
        _persistence = persistence;
        _getClient = getClient;
        _getUserEmail = getUserEmail;
    }

    public void Register()
    {
        _server.Register("unattended.pairCurrentHost", PairCurrentHostAsync);
        _server.Register("unattended.attestCurrentHost", AttestCurrentHostAsync);
        _server.Register("unattended.connect", ConnectAsync);
        _server.Register("unattended.rename", RenameAsync);
        _server.Register("unattended.revoke", RevokeAsync);
        _server.Register("unattended.assignFolder", AssignFolderAsync);
        _server.Register("hostFolders.list", FoldersListAsync);
        _server.Register("hostFolders.create", FoldersCreateAsync);
        _server.Register("hostFolders.rename", FoldersRenameAsync);
        _server.Register("hostFolders.delete", FoldersDeleteAsync);
        _server.Register("unattended.toggleFavorite", ToggleFavoriteAsync);
        _server.Register("unattended.startPasskeyStepup", StartPasskeyStepupAsync);
        _server.Register("unattended.pollPasskeyStepup", PollPasskeyStepupAsync);
    }

    /// <summary>
    /// Toggles the per-pair favorite (toggle when the `favorite` key is
    /// omitted, else explicit). Returns the resulting isFavorite so the UI
    /// can refresh its row state without a full list re-fetch.
    /// </summary>
    private async Task<JsonElement> ToggleFavoriteAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        if (!TryReadPairingId(@params, out var pairingId))
            return Fail("bad-params", "pairingId required.");

        bool? favorite = null;
        // A missing key, or any value that is not a JSON boolean, leaves favorite null, and the
        // backend then flips the current state. An explicit true or false sets the state instead.
        if (@params is { ValueKind: JsonValueKind.Object } e
            && e.TryGetProperty("favorite", out var favEl))
        {
            if (favEl.ValueKind == JsonValueKind.True) favorite = true;
            else if (favEl.ValueKind == JsonValueKind.False) favorite = false;
        }

        UnattendedFavoriteResponse resp;
        try
        {
            resp = await _api.ToggleUnattendedFavoriteAsync(pairingId, favorite).ConfigureAwait(false);
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }

        if (!resp.Success)
        {
            return Fail("backend-rejected",
                resp.Error ?? resp.Message ?? "Favorit-Toggle abgelehnt.");
        }

        // Broadcast to all IPC listeners before replying, so other views update as well as the
        // caller.
        _server.Notify("unattended.pair_favorited", new
        {
            pairingId,
            isFavorite = resp.IsFavorite,
            favoritedAt = resp.FavoritedAt
        });

        return JsonSerializer.SerializeToElement(new
        {
            success = true,
            pairingId,
            isFavorite = resp.IsFavorite
        });
    }

    /// <summary>
    /// pair_rename via IPC.
    /// Body: {pairingId:number, deviceName:string}
    /// </summary>
    private async Task<JsonElement> RenameAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        if (!TryReadPairingId(@params, out var pairingId))
            return Fail("bad-params", "pairingId required.");
        var newName = ExtractString(@params, "deviceName");
        if (string.IsNullOrWhiteSpace(newName))
            return Fail("bad-params", "deviceName required.");

        SyriVan.Shared.Models.ApiResponse resp;
        try
        {
            resp = await _api.RenameUnattendedPairingAsync(pairingId, newName.Trim()).ConfigureAwait(false);
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }

        if (!resp.Success)
        {
            return Fail("backend-rejected", resp.Error ?? resp.Message ?? "Rename abgelehnt.");
        }

        _server.Notify("unattended.pair_renamed", new { pairingId, deviceName = newName.Trim() });
        return JsonSerializer.SerializeToElement(new { success = true, pairingId, deviceName = newName.Trim() });
    }

    /// <summary>
    /// Revokes a pair via IPC and clears the locally stored device token.
    /// </summary>
    private async Task<JsonElement> RevokeAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        if (!TryReadPairingId(@params, out var pairingId))
            return Fail("bad-params", "pairingId required.");

        SyriVan.Shared.Models.ApiResponse resp;
        try
        {
            resp = await _api.RevokeUnattendedPairingAsync(pairingId).ConfigureAwait(false);
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }

        if (!resp.Success)
        {
            return Fail("backend-rejected", resp.Error ?? resp.Message ?? "Revoke abgelehnt.");
        }

        // Token lokal zerstören.
        try
        {
            // Deletes the per-pair scope from memory and disk; ConnectAsync then falls back to the
            // unscoped token. A persistence failure is swallowed because the backend revoke has
            // already succeeded.
            _persistence.Delete($"{TokenScopePrefix}:{pairingId}");
        }
        catch { }

        _server.Notify("unattended.pair_revoked", new { pairingId });
        return JsonSerializer.SerializeToElement(new { success = true, pairingId });
    }

    /// <summary>
    /// Set/clear a pair's folder assignment.
    /// Body: {pairingId:int, folderId:int|null}
    ///   folderId = null → unassign ("Alle Geräte")
    ///   folderId = &lt;int&gt; → assign to that folder
    /// </summary>
    private async Task<JsonElement> AssignFolderAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        if (!TryReadPairingId(@params, out var pairingId))
            return Fail("bad-params", "pairingId required.");

        int? folderId = null;
        if (@params is { ValueKind: JsonValueKind.Object } e
            && e.TryGetProperty("folderId", out var fEl))
        {
            // A JSON number that is not an int makes GetInt32 throw. A string that does not parse,
            // or any other kind, is treated the same as null and unassigns the pair.
            if (fEl.ValueKind == JsonValueKind.Number)
                folderId = fEl.GetInt32();
            else if (fEl.ValueKind == JsonValueKind.String
                     && int.TryParse(fEl.GetString(), out var parsed))
                folderId = parsed;
        }

        SyriVan.Shared.Models.ApiResponse resp;
        try
        {
            // A single-element array is passed; the shared call takes a batch of pairings.
            resp = await _api.AssignFolderAsync(folderId, new[] { pairingId }, null).ConfigureAwait(false);
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }

        if (!resp.Success)
        {
            return Fail("backend-rejected", resp.Error ?? resp.Message ?? "Folder-Zuweisung abgelehnt.");
        }

        _server.Notify("unattended.pair_folder_changed", new { pairingId, folderId });
        return JsonSerializer.SerializeToElement(new { success = true, pairingId, folderId });
    }

    /// <summary>List all folders for the active user.</summary>
    private async Task<JsonElement> FoldersListAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        try
        {
            var resp = await _api.GetHostFoldersAsync().ConfigureAwait(false);
            return JsonSerializer.SerializeToElement(new
            {
                success = resp.Success,
                folders = resp.Folders ?? Array.Empty<HostFolderInfo>(),
                error   = resp.Error
            });
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }
    }

    /// <summary>Create new folder. Body: {name, color?, parentId?}</summary>
    private async Task<JsonElement> FoldersCreateAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        var name = ExtractString(@params, "name");
        if (string.IsNullOrWhiteSpace(name))
            return Fail("bad-params", "name required.");
        var color = ExtractString(@params, "color");
        int? parentId = null;
        // Only a JSON number is accepted here; a string parentId is ignored, unlike folderId and
        // pairingId.
        if (@params is { ValueKind: JsonValueKind.Object } e
            && e.TryGetProperty("parentId", out var pEl)
            && pEl.ValueKind == JsonValueKind.Number)
        {
            parentId = pEl.GetInt32();
        }

        try
        {
            var resp = await _api.CreateHostFolderAsync(name.Trim(), color, parentId).ConfigureAwait(false);
            if (!resp.Success || resp.Folder is null)
            {
                return Fail("backend-rejected",
                    resp.Error ?? resp.Message ?? "Folder-Erstellung abgelehnt.");
            }
            _server.Notify("unattended.folder_added", new { folder = resp.Folder });
            return JsonSerializer.SerializeToElement(new { success = true, folder = resp.Folder });
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }
    }

    /// <summary>Rename folder. Body: {folderId, name}</summary>
    private async Task<JsonElement> FoldersRenameAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        if (!TryReadFolderId(@params, out var folderId))
            return Fail("bad-params", "folderId required.");
        var newName = ExtractString(@params, "name");
        if (string.IsNullOrWhiteSpace(newName))
            return Fail("bad-params", "name required.");

        SyriVan.Shared.Models.ApiResponse resp;
        try
        {
            resp = await _api.UpdateHostFolderAsync(folderId, newName.Trim(), null).ConfigureAwait(false);
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }
        if (!resp.Success)
            return Fail("backend-rejected", resp.Error ?? resp.Message ?? "Rename abgelehnt.");

        _server.Notify("unattended.folder_renamed", new { folderId, name = newName.Trim() });
        return JsonSerializer.SerializeToElement(new { success = true, folderId, name = newName.Trim() });
    }

    /// <summary>Delete folder. Body: {folderId}</summary>
    private async Task<JsonElement> FoldersDeleteAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        if (!TryReadFolderId(@params, out var folderId))
            return Fail("bad-params", "folderId required.");

        SyriVan.Shared.Models.ApiResponse resp;
        try
        {
            resp = await _api.DeleteHostFolderAsync(folderId).ConfigureAwait(false);
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }
        if (!resp.Success)
            return Fail("backend-rejected", resp.Error ?? resp.Message ?? "Löschen abgelehnt.");

        _server.Notify("unattended.folder_deleted", new { folderId });
        return JsonSerializer.SerializeToElement(new { success = true, folderId });
    }

    private static bool TryReadFolderId(JsonElement? @params, out int folderId)
    {
        folderId = 0;
        if (@params is not { ValueKind: JsonValueKind.Object } e) return false;
        if (!e.TryGetProperty("folderId", out var idEl)) return false;
        if (idEl.ValueKind == JsonValueKind.Number) folderId = idEl.GetInt32();
        else if (idEl.ValueKind == JsonValueKind.String && int.TryParse(idEl.GetString(), out var p)) folderId = p;
        else return false;
        // Unlike pairingId, a negative folderId is rejected rather than folded, so -3 fails here.
        return folderId > 0;
    }

    private static string? ExtractString(JsonElement? @params, string field)
    {
        if (@params is not { ValueKind: JsonValueKind.Object } e) return null;
        if (!e.TryGetProperty(field, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    private static bool TryReadPairingId(JsonElement? @params, out int pairingId)
    {
        pairingId = 0;
        if (@params is not { ValueKind: JsonValueKind.Object } e) return false;
        if (!e.TryGetProperty("pairingId", out var idEl)) return false;
        if (idEl.ValueKind == JsonValueKind.Number) pairingId = idEl.GetInt32();
        else if (idEl.ValueKind == JsonValueKind.String && int.TryParse(idEl.GetString(), out var parsed)) pairingId = parsed;
        else return false;
        // A negative id is folded to its absolute value, so -7 and 7 address the same pair. Zero,
        // or text that does not parse, fails. A numeric value outside the int range makes GetInt32
        // throw instead of returning false.
        if (pairingId < 0) pairingId = -pairingId;
        return pairingId > 0;
    }

    private async Task<JsonElement> ConnectAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        if (@params is not { ValueKind: JsonValueKind.Object } obj
            || !obj.TryGetProperty("pairingId", out var idEl))
        {
            return Fail("bad-params", "pairingId required.");
        }

        int pairingId;
        if (idEl.ValueKind == JsonValueKind.Number) pairingId = idEl.GetInt32();
        else if (idEl.ValueKind == JsonValueKind.String && int.TryParse(idEl.GetString(), out var parsed))
            pairingId = parsed;
        else return Fail("bad-params", "pairingId must be a number.");

        // Same folding as TryReadPairingId, but zero is let through. It then reads the
        // "unattended-device-token:0" scope and falls through to the unscoped token.
        if (pairingId < 0) pairingId = -pairingId;

        var deviceToken = _persistence.Load($"{TokenScopePrefix}:{pairingId}");
        // Falls back to the unscoped token that PairCurrentHostAsync stores when enrol returns no
        // pairing id. The token may still be null or empty when it reaches the backend.
        if (string.IsNullOrEmpty(deviceToken))
            deviceToken = _persistence.Load(TokenScopePrefix);

        SyriVan.Shared.Models.UnattendedConnectResponse resp;
        try
        {
            resp = await _api.ConnectUnattendedAsync(deviceToken, pairingId).ConfigureAwait(false);
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }

        if (!resp.Success)
        {
            var reason = resp.Reason ?? "backend-rejected";
            var msg = resp.Message ?? resp.Error ?? "Direkt-Verbindung abgelehnt.";
            return Fail(reason, msg);
        }

        // Success alone is not enough to report a connection: the UI needs both the SessionId and
        // the PIN. A missing heartbeat or either value empty is reported as host-offline.
        if (!resp.HostOnline || string.IsNullOrEmpty(resp.SessionId) || string.IsNullOrEmpty(resp.Pin))
        {
            return Fail("host-offline",
                $"\"{resp.DeviceName ?? "Gerät"}\" ist gerade nicht erreichbar (kein Heartbeat). " +
                "Sobald der Host wieder läuft, klappt der Direkt-Verbindung-Klick.");
        }

        return JsonSerializer.SerializeToElement(new
        {
            success = true,
            pairingId,
            deviceName = resp.DeviceName,
            sessionId = resp.SessionId,
            pin = resp.Pin
        });
    }

    /// <summary>
    /// Diagnostic attest. Sends an UnattendedAttestRequestMessage to the
    /// connected host and waits up to 60 seconds for its response. A
    /// successful response is cached for a follow-up pairCurrentHost call;
    /// nothing is sent to the backend here.
    ///
    /// Params (optional): {deviceName: string}.
    /// </summary>
    private async Task<JsonElement> AttestCurrentHostAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        var client = _getClient();
        if (client is null || !client.IsConnected)
        {
            return Fail("not-connected",
                "Es ist gerade keine Sitzung aktiv. Verbinden Sie sich zuerst per Session-ID + PIN.");
        }

        var deviceName = "";
        if (@params is { ValueKind: JsonValueKind.Object } obj
            && obj.TryGetProperty("deviceName", out var dnEl)
            && dnEl.ValueKind == JsonValueKind.String)
        {
            deviceName = dnEl.GetString() ?? "";
        }

        // Random.Shared is used because the method is reachable from concurrent IPC calls. The id
        // is echoed back in SendUnattendedPairCompleted so the host can match the commit to this
        // attest.
        var requestId = System.Random.Shared.Next();
        var attestRequest = new SyriVan.Shared.Messages.UnattendedAttestRequestMessage
        {
            RequestId = requestId,
            RequestedByEmail = _getUserEmail() ?? "",
            DeviceName = deviceName,
            Timestamp = DateTime.UtcNow.Ticks
        };

        SyriVan.Shared.Messages.UnattendedAttestResponseMessage? attest;
        try
        {
            // A null result means the 60-second wait elapsed. Cancellation from ct is reported
            // separately as cancelled.
            attest = await client.RequestUnattendedAttestAsync(
                attestRequest,
                TimeSpan.FromSeconds(60),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Fail("cancelled", "Pairing-Anfrage abgebrochen.");
        }
        catch (Exception ex)
        {
            return Fail("wire-error", $"Wire-Übertragung fehlgeschlagen: {ex.Message}");
        }

        if (attest is null)
        {
            return Fail("timeout",
                "Der Host hat innerhalb von 60 Sekunden nicht geantwortet. " +
                "Hat der Benutzer am Host die biometrische Aufforderung bestätigt?");
        }
        if (!attest.Success)
        {
            return Fail(attest.Reason ?? "host-rejected",
                attest.Message ?? "Host hat die Pairing-Anfrage abgelehnt.");
        }

        // Only successful attests are cached. PairCurrentHostAsync reads this tuple right after
        // calling this method to get the attest it just produced.
        _pendingAttest = (attest, deviceName, requestId, DateTime.UtcNow, client);

        return JsonSerializer.SerializeToElement(new
        {
            success = true,
            deviceName = string.IsNullOrEmpty(attest.DeviceName) ? deviceName : attest.DeviceName
        });
    }

    /// <summary>
    /// Starts a passkey step-up for the next pair-current-host call.
    /// Returns `passkey` mode + confirm token/URL when available; `totp`
    /// mode when the user has no passkey or the backend answers 404.
    /// 401/403 and other failures surface as errors.
    /// </summary>
    private async Task<JsonElement> StartPasskeyStepupAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        SyriVan.Shared.Models.PairingStepUpInitResponse init;
        try
        {
            init = await _api.InitPairingStepUpAsync().ConfigureAwait(false);
        }
        catch (System.InvalidOperationException)
        {
            return Fail("not-authenticated", "Nicht angemeldet. Bitte zuerst einloggen.");
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }

        // Hard fallback conditions — TOTP-only path.
        if (init.NoPasskey || init.HttpStatus == 404)
        {
            return JsonSerializer.SerializeToElement(new { mode = "totp" });
        }
        var status = init.HttpStatus;
        if (status == 401 || status == 403)
        {
            return Fail("stepup-unauthorized",
                $"Passkey-Bestätigung konnte nicht gestartet werden (HTTP {status}). " +
                "Bitte in der SyriVan-App neu anmelden und erneut verknüpfen.");
        }
        if (!init.Success || string.IsNullOrEmpty(init.ConfirmToken) || string.IsNullOrEmpty(init.ConfirmUrl))
        {
            return Fail("stepup-failed",
                init.Error ?? init.Message ?? $"Passkey-Bestätigung fehlgeschlagen (HTTP {status}).");
        }

        return JsonSerializer.SerializeToElement(new
        {
            mode = "passkey",
            confirmToken = init.ConfirmToken,
            confirmUrl = init.ConfirmUrl,
            expiresAt = init.ExpiresAt
        });
    }

    /// <summary>
    /// Polls the step-up confirmation status.
    /// Returns `{success, completed}`. Caller polls until completed
    /// or its own timeout expires.
    /// </summary>
    private async Task<JsonElement> PollPasskeyStepupAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        var token = ExtractString(@params, "token");
        if (string.IsNullOrEmpty(token))
            return Fail("bad-params", "token required.");

        SyriVan.Shared.Models.PairingStepUpStatusResponse? resp;
        try
        {
            resp = await _api.PairingStepUpStatusAsync(token).ConfigureAwait(false);
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }

        // A null status response is read as an expired or unknown confirm token. Other failures
        // arrive as exceptions or as completed=false.
        if (resp is null)
            return Fail("expired", "Der Bestätigungs-Link ist abgelaufen. Bitte erneut versuchen.");

        return JsonSerializer.SerializeToElement(new
        {
            success = true,
            completed = resp.Completed
        });
    }

    /// <summary>
    /// TTL for a cached attest response awaiting a follow-up enrol call
    /// carrying the passkey step-up token.
    /// </summary>
    private static readonly TimeSpan PendingAttestTtl = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One-click pair of the currently-connected host:
    ///
    ///   1. Asks the connected host to attest (or reuses a cached attest
    ///      that is still within the TTL).
    ///   2. Forwards the attestation to the backend enrol call, which
    ///      returns a device_token.
    ///   3. Persists the token under the per-pair TokenScope the
    ///      Connect-button uses.
    ///   4. Tells the host the pair has committed and fires the
    ///      "unattended.pairing_added" notification.
    /// </summary>
    private async Task<JsonElement> PairCurrentHostAsync(JsonElement? @params, System.Threading.CancellationToken ct)
    {
        var client = _getClient();
        if (client is null || !client.IsConnected)
        {
            return Fail("not-connected",
                "Es ist gerade keine Sitzung aktiv. Verbinden Sie sich zuerst per Session-ID + PIN.");
        }

        var deviceName = "";
        if (@params is { ValueKind: JsonValueKind.Object } obj
            && obj.TryGetProperty("deviceName", out var dnEl)
            && dnEl.ValueKind == JsonValueKind.String)
        {
            deviceName = dnEl.GetString() ?? "";
        }

        // Optional MFA + recovery codes flow through from the UI dialog.
        var mfaCode = "";
        var mfaRecovery = "";
        // Passkey step-up token; when present, takes priority over mfaCode.
        string? passkeyStepupToken = null;
        if (@params is { ValueKind: JsonValueKind.Object } p)
        {
            if (p.TryGetProperty("mfaCode", out var mcEl) && mcEl.ValueKind == JsonValueKind.String)
                mfaCode = mcEl.GetString() ?? "";
            if (p.TryGetProperty("mfaRecoveryCode", out var rcEl) && rcEl.ValueKind == JsonValueKind.String)
                mfaRecovery = rcEl.GetString() ?? "";
            if (p.TryGetProperty("passkeyStepupToken", out var pkEl) && pkEl.ValueKind == JsonValueKind.String)
                passkeyStepupToken = pkEl.GetString();
        }

        // ── Attest-reuse for the second pass ──
        // When passkey step-up is required, the UI calls this method
        // twice: first without a token, then again with the token. If a
        // fresh attest is cached we skip the wire round-trip and jump
        // straight to the enrol call.
        UnattendedAttestResponseMessage attest;
        int requestId;
        string cachedDeviceName;
        // The cached attest is reused only when it came over the connection that is active now,
        // so a host connected since then is attested itself. It also has to be younger than
        // PendingAttestTtl, for example cached 4 minutes ago means it is reused, 6 minutes ago
        // means a new attest is sent.
        if (_pendingAttest is { } cached
            && ReferenceEquals(cached.Client, client)
            && DateTime.UtcNow - cached.CachedAt <= PendingAttestTtl)
        {
            attest = cached.Attest;
            requestId = cached.RequestId;
            cachedDeviceName = cached.DeviceName;
        }
        else
        {
            // On success this call sets _pendingAttest, so the next line depends on it not being
            // cleared in between.
            var attestResult = await AttestCurrentHostAsync(@params, ct).ConfigureAwait(false);
            if (!attestResult.TryGetProperty("success", out var sucEl)
                || sucEl.ValueKind != JsonValueKind.True)
            {
                // Attest gave back a clean error — bubble it up unchanged.
                return attestResult;
            }
            (attest, cachedDeviceName, requestId, _, _) = _pendingAttest!.Value;
        }
        // A deviceName supplied on this call wins over the one cached at attest time. An empty one
        // falls back to the cached name.
        if (string.IsNullOrEmpty(deviceName))
            deviceName = cachedDeviceName;
        // Cleared before the enrol call. A backend rejection therefore forces a fresh host attest
        // on the next try.
        _pendingAttest = null;

        // Forward to backend.
        var enrolReq = new SyriVan.Shared.Models.UnattendedEnrolRequest
        {
            HardwareFingerprint = attest.HardwareFingerprint ?? "",
            DeviceName = string.IsNullOrEmpty(attest.DeviceName) ? deviceName : attest.DeviceName,
            PublicKeyPem = attest.PublicKeyPem ?? "",
            PublicKeyAlgorithm = "ECDSA-P256",
            KeyStorage = attest.KeyStorage ?? "",
            AttestationMethod = attest.AttestationMethod ?? "",
            AttestationBlob = attest.AttestationBlob,
            // Passkey path takes priority over TOTP fields.
            PasskeyStepupToken = string.IsNullOrEmpty(passkeyStepupToken) ? null : passkeyStepupToken,
            MfaCode = (!string.IsNullOrEmpty(passkeyStepupToken) || string.IsNullOrEmpty(mfaCode)) ? null : mfaCode,
            MfaRecoveryCode = (!string.IsNullOrEmpty(passkeyStepupToken) || string.IsNullOrEmpty(mfaRecovery)) ? null : mfaRecovery,
            SigningPublicKeyPem = attest.SigningPublicKeyPem
        };
        SyriVan.Shared.Models.UnattendedEnrolResponse enrol;
        try
        {
            enrol = await _api.EnrolUnattendedAsync(enrolReq).ConfigureAwait(false);
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", $"Backend nicht erreichbar: {hre.Message}");
        }

        if (!enrol.Success || string.IsNullOrEmpty(enrol.DeviceToken))
        {
            var reason = enrol.Reason ?? "backend-rejected";
            var msg = enrol.Message ?? enrol.Error ?? "Backend hat die Pairing-Anfrage abgelehnt.";
            return Fail(reason, msg);
        }

        var pairingId = enrol.Pairing?.Id ?? 0;
        // With no pairing id from the backend, the token goes into the unscoped slot that
        // ConnectAsync uses as its fallback.
        var scope = pairingId > 0 ? $"{TokenScopePrefix}:{pairingId}" : TokenScopePrefix;
        _persistence.Save(scope, enrol.DeviceToken, rememberMe: true);

        // Tell the host the pair has committed. Best-effort.
        try
        {
            // The device token is also handed to the host. A send failure does not undo the
            // backend enrol or the locally saved token.
            client.SendUnattendedPairCompleted(new SyriVan.Shared.Messages.UnattendedPairCompletedMessage
            {
                RequestId = requestId,
                PairingId = pairingId,
                DeviceToken = enrol.DeviceToken
            });
        }
        catch { /* best-effort */ }

        _server.Notify("unattended.pairing_added", new
        {
            pairingId,
            deviceName = enrol.Pairing?.DeviceName ?? deviceName,
            keyStorage = enrol.Pairing?.KeyStorage
        });

        return JsonSerializer.SerializeToElement(new
        {
            success = true,
            pairingId,
            deviceName = enrol.Pairing?.DeviceName ?? deviceName,
            keyStorage = enrol.Pairing?.KeyStorage
        });
    }

    /// <summary>
    /// Uniform error shape {success:false, reason, message}. PairCurrentHostAsync relies on success
    /// being a JSON boolean when it checks the result of an attest.
    /// </summary>
    private static JsonElement Fail(string reason, string message)
        => JsonSerializer.SerializeToElement(new { success = false, reason, message });
}
