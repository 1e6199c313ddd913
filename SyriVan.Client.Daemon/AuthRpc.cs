/*
 * Serves the auth.* RPC methods of the loopback server and keeps the API client's bearer token in
 * step with the token stored in TokenPersistence. The "auth" scope holds the session token and
 * "auth-temp" holds a pending two-factor token. Tokens come from a password login, optionally
 * followed by auth.verify2fa, from a passkey token handed in by the caller, or from a QR login.
 * The QR login is started by auth.beginQrLogin and finished by repeated auth.pollQrLogin calls
 * that share two pending fields. When the backend answers 401 or 403, the stored token is deleted
 * and an "auth.token_revoked" notification is sent. Register must run before that notification can
 * reach anyone.
 */
using System.Text.Json;
using SyriVan.Core.Auth;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Services;

namespace SyriVan.Client.Daemon;

/// <summary>
/// Auth-RPC für den Daemon.
/// </summary>
public sealed class AuthRpc
{
    private const string ScopeAuth = "auth";
    private const string ScopeTemp = "auth-temp";

    private readonly SyriVanApiClient _api;
    private readonly TokenPersistence _persistence;
    /// <summary>
    /// Stays null until Register; RevokeLocalToken uses a null-conditional call, so a revocation
    /// before Register only clears local state.
    /// </summary>
    private LoopbackWsServer? _server;
    /// <summary>
    /// This field and the next describe one pending QR login. They are set together in
    /// BeginQrLoginAsync and cleared together when a poll ends it.
    /// </summary>
    private string? _qrLoginToken;
    private string? _qrDeviceSecret;

    public AuthRpc(SyriVanApiClient api, TokenPersistence persistence)
    {
        _api = api;
        _persistence = persistence;
    }

    public void Register(LoopbackWsServer server)
    {
        _server = server;
        server.Register("auth.getStored", GetStoredAsync);
        server.Register("auth.login", LoginAsync);
        server.Register("auth.verify2fa", Verify2FaAsync);
        server.Register("auth.passkeyLogin", PasskeyLoginAsync);
        server.Register("auth.beginQrLogin", BeginQrLoginAsync);
        server.Register("auth.pollQrLogin", PollQrLoginAsync);
        server.Register("auth.profile", ProfileAsync);
        server.Register("auth.logout", LogoutAsync);
    }

    /// <summary>
    /// Returns true as soon as a stored token exists, without asking the backend. The token is
    /// checked in the background by RefreshEmailAsync, which may revoke it afterwards.
    /// </summary>
    public bool TryRestoreToken()
    {
        var token = _persistence.Load(ScopeAuth);
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }
        _api.SetAuthToken(token);
        // The task is discarded; RefreshEmailAsync catches every exception itself.
        _ = RefreshEmailAsync();
        return true;
    }

    /// <summary>
    /// On success only LastKnownEmail changes. A 401 or 403 revokes the token. Any other failure
    /// leaves the restored token in place.
    /// </summary>
    private async Task RefreshEmailAsync()
    {
        // Fire-and-forget: holt die Email zum wiederhergestellten Token.
        try
        {
            var user = await _api.GetCurrentUserAsync();
            if (user.Success)
            {
                if (!string.IsNullOrEmpty(user.User?.Email))
                {
                    LastKnownEmail = user.User!.Email;
                }
            }
        }
        catch (HttpRequestException ex) when (IsUnauthorized(ex))
        {
            // Restored token server-side revoked — clear local state.
            RevokeLocalToken("expired_or_revoked");
        }
        catch
        {
            // Toleriere Fehler — der Token-Restore-Pfad ist nicht blockierend für den Daemon-Start.
        }
    }

    private static bool IsUnauthorized(HttpRequestException ex) =>
        ex.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
        ex.StatusCode == System.Net.HttpStatusCode.Forbidden;

    /// <summary>
    /// Clears the stored token, the API client's token (set to an empty string) and the cached
    /// email, then tells connected clients why.
    /// </summary>
    private void RevokeLocalToken(string reason)
    {
        _persistence.Delete(ScopeAuth);
        _api.SetAuthToken(string.Empty);
        LastKnownEmail = null;
        _server?.Notify("auth.token_revoked", new { reason });
    }

    public string? LastKnownEmail { get; private set; }

    /// <summary>The signed-in user's token, null when signed out.</summary>
    public string? AuthToken => _persistence.Load(ScopeAuth);

    /// <summary>
    /// Reports only whether a token is stored, not whether the backend still accepts it.
    /// </summary>
    private Task<JsonElement> GetStoredAsync(JsonElement? _, CancellationToken __)
    {
        return Task.FromResult(JsonSerializer.SerializeToElement(new { stored = _persistence.Has(ScopeAuth) }));
    }

    /// <summary>
    /// There are three outcomes: a two-factor step is pending, the login succeeded, or it failed
    /// with a message. Only HttpRequestException is turned into an error reply. Other exceptions,
    /// such as cancellation through WaitAsync, propagate to the server.
    /// </summary>
    private async Task<JsonElement> LoginAsync(JsonElement? @params, CancellationToken ct)
    {
        var (email, password, rememberMe) = ParseLogin(@params);
        try
        {
            var login = await _api.LoginAsync(email, password).WaitAsync(ct);
            // Requires2FA == true treats a null flag as false.
            if (login.Requires2FA == true && !string.IsNullOrEmpty(login.TempToken))
            {
                // The temp token is never kept past the session; it only bridges to
                // auth.verify2fa.
                _persistence.Save(ScopeTemp, login.TempToken, rememberMe: false);
                return JsonSerializer.SerializeToElement(new
                {
                    success = false,
                    requires2fa = true,
                    message = login.Message,
                });
            }
            if (login.Success && !string.IsNullOrEmpty(login.Token))
            {
                // The caller's rememberMe choice applies only to this direct login path.
                _persistence.Save(ScopeAuth, login.Token!, rememberMe);
                _api.SetAuthToken(login.Token!);
                LastKnownEmail = login.User?.Email;
                return JsonSerializer.SerializeToElement(new
                {
                    success = true,
                    requires2fa = false,
                    user = SerializeUser(login.User),
                });
            }
            return JsonSerializer.SerializeToElement(new
            {
                success = false,
                requires2fa = false,
                message = login.Message ?? "Login fehlgeschlagen.",
            });
        }
        catch (HttpRequestException ex)
        {
            return JsonSerializer.SerializeToElement(new
            {
                success = false,
                error = "Backend nicht erreichbar: " + ex.Message,
            });
        }
    }

    /// <summary>
    /// Needs a "code" property and a temp token saved by LoginAsync. Without the temp token, the
    /// user has to log in again.
    /// </summary>
    private async Task<JsonElement> Verify2FaAsync(JsonElement? @params, CancellationToken ct)
    {
        if (!@params.HasValue || !@params.Value.TryGetProperty("code", out var codeEl))
        {
            return JsonSerializer.SerializeToElement(new { success = false, error = "code required" });
        }
        // A JSON null code becomes an empty string and is still sent to the backend.
        var code = codeEl.GetString() ?? string.Empty;
        var temp = _persistence.Load(ScopeTemp);
        if (string.IsNullOrEmpty(temp))
        {
            return JsonSerializer.SerializeToElement(new
            {
                success = false,
                error = "Kein 2FA-Login in Bearbeitung. Bitte erneut anmelden.",
            });
        }
        try
        {
            var res = await _api.Verify2FAAsync(code, temp).WaitAsync(ct);
            // The temp token is deleted after any backend answer, success or not, so a wrong code
            // needs a fresh auth.login.
            _persistence.Delete(ScopeTemp);
            if (res.Success && !string.IsNullOrEmpty(res.Token))
            {
                // The token is saved with rememberMe true, whatever was passed to auth.login.
                _persistence.Save(ScopeAuth, res.Token!, rememberMe: true);
                _api.SetAuthToken(res.Token!);
                LastKnownEmail = res.User?.Email;
                return JsonSerializer.SerializeToElement(new
                {
                    success = true,
                    user = SerializeUser(res.User),
                });
            }
            return JsonSerializer.SerializeToElement(new
            {
                success = false,
                error = res.Message ?? "Verifizierung fehlgeschlagen.",
            });
        }
        catch (HttpRequestException ex)
        {
            return JsonSerializer.SerializeToElement(new
            {
                success = false,
                error = "Backend nicht erreichbar: " + ex.Message,
            });
        }
    }

    /// <summary>
    /// Accepts a token obtained elsewhere and makes no backend call. It checks only that "token" is
    /// a non-empty string before saving it and clearing any pending two-factor token.
    /// </summary>
    private Task<JsonElement> PasskeyLoginAsync(JsonElement? @params, CancellationToken _)
    {
        if (!@params.HasValue)
        {
            return Task.FromResult(JsonSerializer.SerializeToElement(new
            {
                success = false,
                error = "passkeyLogin: payload required.",
            }));
        }

        var p = @params.Value;
        if (!p.TryGetProperty("token", out var tokenEl) || tokenEl.ValueKind != JsonValueKind.String)
        {
            return Task.FromResult(JsonSerializer.SerializeToElement(new
            {
                success = false,
                error = "passkeyLogin: token required.",
            }));
        }

        var token = tokenEl.GetString();
        if (string.IsNullOrEmpty(token))
        {
            return Task.FromResult(JsonSerializer.SerializeToElement(new
            {
                success = false,
                error = "passkeyLogin: token is empty.",
            }));
        }

        _persistence.Save(ScopeAuth, token, rememberMe: true);
        _persistence.Delete(ScopeTemp);
        _api.SetAuthToken(token);

        // An optional "user" object is echoed back unchanged and supplies LastKnownEmail. A
        // missing or non-object user is returned as null.
        JsonElement? userNode = null;
        if (p.TryGetProperty("user", out var userEl) && userEl.ValueKind == JsonValueKind.Object)
        {
            userNode = userEl;
            if (userEl.TryGetProperty("email", out var emailEl) && emailEl.ValueKind == JsonValueKind.String)
            {
                LastKnownEmail = emailEl.GetString();
            }
        }

        return Task.FromResult(JsonSerializer.SerializeToElement(new
        {
            success = true,
            user = userNode,
        }));
    }

    /// <summary>
    /// Creates a device secret of 32 random bytes written as 64 lowercase hex characters. Only its
    /// SHA-256 hash, also 64 hex characters, goes to the backend at creation. The plain secret
    /// stays in memory and is presented later by PollQrLoginAsync. The device name falls back to
    /// the machine name when "deviceName" is missing or blank.
    /// </summary>
    private async Task<JsonElement> BeginQrLoginAsync(JsonElement? @params, CancellationToken ct)
    {
        var device = Environment.MachineName;
        if (@params.HasValue && @params.Value.TryGetProperty("deviceName", out var devEl)
            && devEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(devEl.GetString()))
        {
            device = devEl.GetString()!;
        }

        var deviceSecret = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var deviceSecretHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(deviceSecret))).ToLowerInvariant();

        try
        {
            var created = await _api.CreateClientLoginAsync(deviceSecretHash, device).WaitAsync(ct);
            if (!created.Success || string.IsNullOrEmpty(created.LoginToken))
            {
                return JsonSerializer.SerializeToElement(new
                {
                    success = false,
                    error = created.Error ?? created.Message ?? "Anmelde-Code konnte nicht erstellt werden.",
                });
            }

            // Pending state is stored only after a successful create, so a failed begin leaves any
            // earlier pending login untouched.
            _qrLoginToken = created.LoginToken;
            _qrDeviceSecret = deviceSecret;

            return JsonSerializer.SerializeToElement(new
            {
                success = true,
                loginToken = created.LoginToken,
                loginUrl = created.LoginUrl,
                expiresAt = created.ExpiresAt,
            });
        }
        catch (HttpRequestException ex)
        {
            return JsonSerializer.SerializeToElement(new
            {
                success = false,
                error = "Backend nicht erreichbar: " + ex.Message,
            });
        }
    }

    /// <summary>
    /// Reports "idle" when no QR login is pending. Pending state is cleared on a failed poll, on
    /// approval with a token, and on "expired", "rejected" or "claimed". Any other status keeps it
    /// for the next poll, and an empty status is reported as "pending". Example: a "pending" answer
    /// leaves both fields set, while "expired" clears them and the next call returns "idle".
    /// </summary>
    private async Task<JsonElement> PollQrLoginAsync(JsonElement? _, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_qrLoginToken) || string.IsNullOrEmpty(_qrDeviceSecret))
        {
            return JsonSerializer.SerializeToElement(new { success = true, status = "idle" });
        }

        try
        {
            var poll = await _api.PollClientLoginAsync(_qrLoginToken, _qrDeviceSecret).WaitAsync(ct);
            if (!poll.Success)
            {
                _qrLoginToken = null;
                _qrDeviceSecret = null;
                return JsonSerializer.SerializeToElement(new
                {
                    success = false,
                    status = "error",
                    message = poll.Error ?? poll.Message ?? "Anmeldung fehlgeschlagen.",
                });
            }

            if (poll.Status == "approved" && !string.IsNullOrEmpty(poll.Token))
            {
                _persistence.Save(ScopeAuth, poll.Token!, rememberMe: true);
                _persistence.Delete(ScopeTemp);
                _api.SetAuthToken(poll.Token);
                LastKnownEmail = poll.User?.Email;
                _qrLoginToken = null;
                _qrDeviceSecret = null;

                // This user object has no licenseTier, unlike SerializeUser.
                return JsonSerializer.SerializeToElement(new
                {
                    success = true,
                    status = "approved",
                    user = poll.User == null ? null : new
                    {
                        id = poll.User.Id,
                        name = poll.User.Name,
                        email = poll.User.Email,
                    },
                });
            }

            if (poll.Status is "expired" or "rejected" or "claimed")
            {
                _qrLoginToken = null;
                _qrDeviceSecret = null;
            }

            return JsonSerializer.SerializeToElement(new
            {
                success = true,
                status = string.IsNullOrEmpty(poll.Status) ? "pending" : poll.Status,
            });
        }
        catch (HttpRequestException ex)
        {
            // A network failure keeps the pending state, so a later poll can try again.
            return JsonSerializer.SerializeToElement(new
            {
                success = false,
                status = "error",
                message = "Backend nicht erreichbar: " + ex.Message,
            });
        }
    }

    /// <summary>
    /// Passes the backend's success flag through and serializes the license object as is when
    /// present. A 401 or 403 revokes the local token and sets requiresReauth. Other HTTP failures
    /// keep the token.
    /// </summary>
    private async Task<JsonElement> ProfileAsync(JsonElement? _, CancellationToken ct)
    {
        try
        {
            var user = await _api.GetCurrentUserAsync().WaitAsync(ct);
            var ok = user.Success;
            var userNode = SerializeUser(user.User);
            JsonElement? license = user.License is null
                ? null
                : JsonSerializer.SerializeToElement(user.License);
            return JsonSerializer.SerializeToElement(new
            {
                success = ok,
                user = userNode,
                license,
            });
        }
        catch (HttpRequestException ex) when (IsUnauthorized(ex))
        {
            // Token abgelaufen oder widerrufen -> lokales Token weg, UI zeigt Login.
            RevokeLocalToken("expired_or_revoked");
            return JsonSerializer.SerializeToElement(new
            {
                success = false,
                requiresReauth = true,
                error = "Sitzung abgelaufen. Bitte erneut anmelden.",
            });
        }
        catch (HttpRequestException ex)
        {
            return JsonSerializer.SerializeToElement(new
            {
                success = false,
                error = "Backend nicht erreichbar: " + ex.Message,
            });
        }
    }

    /// <summary>
    /// Local state is removed before the backend call, so logout still holds when that call fails
    /// or is cancelled; the bare catch swallows both.
    /// </summary>
    private async Task<JsonElement> LogoutAsync(JsonElement? _, CancellationToken ct)
    {
        _persistence.Delete(ScopeAuth);
        _persistence.Delete(ScopeTemp);
        LastKnownEmail = null;
        try
        {
            await _api.LogoutAsync().WaitAsync(ct);
        }
        catch
        {
            // Lokaler Logout reicht.
        }
        return JsonSerializer.SerializeToElement(new { success = true });
    }

    /// <summary>
    /// Missing params or fields become empty strings. rememberMe is true only for the JSON literal
    /// true, so a string like "true" counts as false.
    /// </summary>
    private static (string email, string password, bool rememberMe) ParseLogin(JsonElement? @params)
    {
        if (!@params.HasValue)
        {
            return ("", "", false);
        }
        var p = @params.Value;
        var email = p.TryGetProperty("email", out var emailEl) ? emailEl.GetString() ?? "" : "";
        var password = p.TryGetProperty("password", out var pwEl) ? pwEl.GetString() ?? "" : "";
        var rememberMe = p.TryGetProperty("rememberMe", out var rmEl) && rmEl.ValueKind == JsonValueKind.True;
        return (email, password, rememberMe);
    }

    /// <summary>
    /// A null user becomes a JSON null element, so callers still get a "user" property set to null.
    /// </summary>
    private static JsonElement SerializeUser(UserData? user)
    {
        if (user is null)
        {
            return JsonSerializer.SerializeToElement<UserData?>(null);
        }
        return JsonSerializer.SerializeToElement(new
        {
            id = user.Id,
            name = user.Name,
            email = user.Email,
            licenseTier = user.LicenseTier,
        });
    }
}
