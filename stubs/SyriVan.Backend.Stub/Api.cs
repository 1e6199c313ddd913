// Stands in for the product's backend API and signaling relay, which are not in the repository.
// The REST paths SyriVanApiClient calls, plus the browser steps a person (or a test) takes:
//   POST /stub/client-login/{loginToken}  {email, password}  approves a QR login
//   POST /stub/stepup/{confirmToken}                        confirms a passkey step-up
// A refusal answers 404 (unknown), 409 (conflict) or 422 with {success:false, error|reason, message};
// a missing or unknown user token answers 401.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyriVan.Backend.Stub;

public static class Api
{
    private record LoginBody(string? Email, string? Password);
    private record VerifyBody(string? Code, string? TempToken);
    private record ClientLoginBody(string? SecretSha256, string? DeviceName);
    private record PollBody(string? LoginToken, string? Secret);
    private record FolderBody(string? Name, string? Color, int? ParentId);
    private record AssignBody(int? FolderId, int[]? PairingIds, int[]? HostIds);
    private record FavoriteBody(bool? Favorite);
    private record RenameBody(string? DeviceName);
    private record AuthorizeBody(string? Fingerprint, string? SessionId, string? Pin, string? Platform);
    private record TokenBody(string? SessionId, string? Pin, string? Role);
    private record ClientSessionBody(string? Fingerprint, string? SessionId);
    private record EnrolBody(string? HardwareFingerprint, string? DeviceName, string? PublicKeyPem, string? KeyStorage,
        string? PasskeyStepupToken, string? MfaCode, string? SigningPublicKeyPem);
    private record ConnectBody(string? DeviceToken, int PairingId);
    private record HeartbeatBody(string? DeviceToken, string? AccountId, string? AdminUsername,
        string? Signature, long? Timestamp, string? PublicKey);
    private record EventBody(string? Event);
    private record AckBody(string? Action);
    private record FeedbackBody(string? Category, string? Message, string? Platform, string? ClientVersion);

    public static void Map(WebApplication app, StubState s)
    {
        var api = app.MapGroup("/api/v1");
        var now = () => DateTimeOffset.UtcNow;

        // ── auth ──
        api.MapPost("/auth/login", (LoginBody b) => Locked(s, () =>
        {
            if (Check(s, b.Email, b.Password) is not { } a)
                return Refuse(422, new { success = false, message = "Invalid email or password." });
            if (a.Seed.TotpSecret is null)
                return Results.Json(new { success = true, token = s.IssueToken(a), user = a.User });
            var temp = StubState.NewToken();
            s.TempTokens[temp] = a;
            return Results.Json(new { success = false, requires_2fa = true, temp_token = temp, message = "Enter the code from your authenticator app." });
        }));
        api.MapPost("/auth/2fa/verify", (VerifyBody b) => Locked(s, () =>
        {
            // The temp token is spent by any answer, as the client drops it after any answer.
            if (b.TempToken is null || !s.TempTokens.Remove(b.TempToken, out var a))
                return Refuse(422, new { success = false, message = "No 2FA login in progress." });
            return StubState.VerifyTotp(a, b.Code)
                ? Results.Json(new { success = true, token = s.IssueToken(a), user = a.User })
                : Refuse(422, new { success = false, message = "Invalid code." });
        }));
        api.MapGet("/auth/me", (HttpContext ctx) => User(s, ctx, a =>
            Results.Json(new { success = true, user = a.User, license = new { tier = a.Tier } })));
        api.MapPost("/auth/logout", (HttpContext ctx) => User(s, ctx, a =>
        {
            s.Tokens.Remove(Bearer(ctx)!);
            return Results.Json(new { success = true });
        }));
        api.MapPost("/auth/client-login", (HttpContext ctx, ClientLoginBody b) => Locked(s, () =>
        {
            if (string.IsNullOrEmpty(b.SecretSha256)) return Refuse(422, new { success = false, error = "secret_sha256 required" });
            var t = StubState.NewToken();
            var q = new QrLogin { SecretHash = b.SecretSha256.ToLowerInvariant(), DeviceName = b.DeviceName ?? "", ExpiresAt = now().AddMinutes(5) };
            s.QrLogins[t] = q;
            return Results.Json(new { success = true, login_token = t, login_url = $"{Base(ctx)}/stub/client-login/{t}", expires_at = q.ExpiresAt.ToString("O") });
        }));
        api.MapPost("/auth/client-login/poll", (PollBody b) => Locked(s, () =>
        {
            if (!s.QrLogins.TryGetValue(b.LoginToken ?? "", out var q) || StubState.Sha256Hex(b.Secret ?? "") != q.SecretHash)
                return Refuse(404, new { success = false, error = "Unknown login." });
            if (q.Status == "pending" && now() > q.ExpiresAt) q.Status = "expired";
            if (q.Status != "approved") return Results.Json(new { success = true, status = q.Status });
            q.Status = "claimed";
            return Results.Json(new { success = true, status = "approved", token = q.Token, user = q.Account!.User });
        }));
        app.MapPost("/stub/client-login/{loginToken}", (string loginToken, LoginBody b) => Locked(s, () =>
        {
            if (!s.QrLogins.TryGetValue(loginToken, out var q)) return Refuse(404, new { success = false, error = "Unknown login." });
            if (q.Status != "pending" || now() > q.ExpiresAt) return Refuse(409, new { success = false, error = "Login is " + q.Status });
            if (Check(s, b.Email, b.Password) is not { } a) return Refuse(422, new { success = false, error = "Invalid email or password." });
            (q.Account, q.Token, q.Status) = (a, s.IssueToken(a), "approved");
            return Results.Json(new { success = true });
        }));

        // ── devices ──
        api.MapGet("/hosts", (HttpContext ctx) => User(s, ctx, a => Results.Json(new
        {
            success = true,
            hosts = s.Hosts.Where(h => h.Owner == a).Select(h => new
            {
                id = h.Id, device_id = h.Fingerprint, is_online = s.IsOnline(h.LastSeen),
                last_seen_at = h.LastSeen.ToString("O"), folder_id = h.FolderId, is_favorite = h.IsFavorite,
            }).ToList(),
        })));
        api.MapGet("/unattended/pairings", (HttpContext ctx) => User(s, ctx, a => Results.Json(new
        {
            success = true,
            pairings = s.Pairings.Where(p => p.Owner == a).Select(p => new
            {
                id = p.Id, is_active = !p.Revoked, device_name = p.DeviceName, is_online = !p.Revoked && s.IsOnline(p.LastSeen),
                last_seen_at = p.LastSeen?.ToString("O"), folder_id = p.FolderId, is_favorite = p.IsFavorite, is_owner = true,
                enrolled_by_name = a.Seed.Name, enrolled_by_email = a.Seed.Email, created_at = p.CreatedAt.ToString("O"),
                pairing_status = p.Revoked ? "revoked" : "active",
            }).ToList(),
        })));
        api.MapGet("/host-folders", (HttpContext ctx) => User(s, ctx, a =>
            Results.Json(new { success = true, folders = s.Folders.Where(f => f.Owner == a).Select(f => f.Json).ToList() })));
        api.MapPost("/host-folders", (HttpContext ctx, FolderBody b) => User(s, ctx, a =>
        {
            if (string.IsNullOrWhiteSpace(b.Name) || (b.ParentId is { } pid && FolderOf(s, a, pid) is null))
                return Refuse(422, new { success = false, error = "A name and an own parent folder are needed." });
            var f = new Folder { Id = s.NextId(), Owner = a, Name = b.Name, Color = b.Color, ParentId = b.ParentId };
            s.Folders.Add(f);
            return Results.Json(new { success = true, folder = f.Json });
        }));
        api.MapPatch("/host-folders/{id:int}", (HttpContext ctx, int id, FolderBody b) => User(s, ctx, a =>
        {
            if (FolderOf(s, a, id) is not { } f) return Refuse(404, new { success = false, error = "Unknown folder." });
            f.Name = string.IsNullOrWhiteSpace(b.Name) ? f.Name : b.Name;
            f.Color = b.Color ?? f.Color;
            return Results.Json(new { success = true });
        }));
        api.MapDelete("/host-folders/{id:int}", (HttpContext ctx, int id) => User(s, ctx, a =>
        {
            if (FolderOf(s, a, id) is not { } f) return Refuse(404, new { success = false, error = "Unknown folder." });
            s.Folders.Remove(f);
            foreach (var p in s.Pairings.Where(p => p.FolderId == id)) p.FolderId = null;
            foreach (var h in s.Hosts.Where(h => h.FolderId == id)) h.FolderId = null;
            foreach (var c in s.Folders.Where(c => c.ParentId == id)) c.ParentId = null;
            return Results.Json(new { success = true });
        }));
        api.MapPost("/host-folders/assign", (HttpContext ctx, AssignBody b) => User(s, ctx, a =>
        {
            if (b.FolderId is { } fid && FolderOf(s, a, fid) is null) return Refuse(404, new { success = false, error = "Unknown folder." });
            foreach (var p in s.Pairings.Where(p => p.Owner == a && (b.PairingIds ?? []).Contains(p.Id))) p.FolderId = b.FolderId;
            foreach (var h in s.Hosts.Where(h => h.Owner == a && (b.HostIds ?? []).Contains(h.Id))) h.FolderId = b.FolderId;
            return Results.Json(new { success = true });
        }));
        api.MapPost("/unattended/pairings/{id:int}/favorite", (HttpContext ctx, int id, FavoriteBody b) => User(s, ctx, a =>
        {
            if (PairingOf(s, a, id) is not { } p) return Refuse(404, new { success = false, error = "Unknown pairing." });
            p.IsFavorite = b.Favorite ?? !p.IsFavorite;
            p.FavoritedAt = p.IsFavorite ? now() : null;
            return Results.Json(new { success = true, is_favorite = p.IsFavorite, favorited_at = p.FavoritedAt?.ToString("O") });
        }));
        api.MapPost("/unattended/pairings/{id:int}/rename", (HttpContext ctx, int id, RenameBody b) => User(s, ctx, a =>
        {
            if (PairingOf(s, a, id) is not { } p) return Refuse(404, new { success = false, error = "Unknown pairing." });
            if (string.IsNullOrWhiteSpace(b.DeviceName)) return Refuse(422, new { success = false, error = "device_name required" });
            p.DeviceName = b.DeviceName;
            return Results.Json(new { success = true });
        }));
        api.MapPost("/unattended/pairings/{id:int}/revoke", (HttpContext ctx, int id) => User(s, ctx, a =>
        {
            if (PairingOf(s, a, id) is not { } p) return Refuse(404, new { success = false, error = "Unknown pairing." });
            p.Revoked = true;
            return Results.Json(new { success = true });
        }));

        // ── sessions (anonymous callers are free tier) ──
        api.MapPost("/sessions/authorize", (HttpContext ctx, AuthorizeBody b) => Anyone(s, ctx, a =>
        {
            if (string.IsNullOrEmpty(b.SessionId)) return Refuse(422, new { success = false, error = "session_id required" });
            s.EndClientSession(b.SessionId);
            var cs = new ClientSession(b.Fingerprint ?? "", a, now());
            var left = s.TimeLimit(cs);
            // A spent quota authorizes nothing.
            if (left > 0) s.ClientSessions[b.SessionId] = cs;
            return Results.Json(new
            {
                success = true, tier = a?.Tier ?? "free", time_limit_seconds = left,
                heartbeat_interval_seconds = s.Settings.HeartbeatIntervalSeconds,
            });
        }));
        api.MapPost("/sessions/token", (HttpContext ctx, TokenBody b) => Anyone(s, ctx, a =>
        {
            if (string.IsNullOrEmpty(b.SessionId) || string.IsNullOrEmpty(b.Pin))
                return Refuse(422, new { success = false, error = "session_id and pin required" });
            if (b.Role == "host")
            {
                var fp = ctx.Request.Headers["X-Hardware-Fingerprint"].ToString();
                if (s.Sessions.TryGetValue(b.SessionId, out var held) && held.Fingerprint != fp)
                    return Refuse(409, new { success = false, error = "session_id_in_use" });
                s.Sessions[b.SessionId] = (b.Pin, fp);
                var host = s.Hosts.FirstOrDefault(h => h.Fingerprint == fp);
                if (host is null) s.Hosts.Add(host = new HostRecord { Id = s.NextId(), Fingerprint = fp });
                (host.Owner, host.SessionId, host.Pin, host.LastSeen) = (a ?? host.Owner, b.SessionId, b.Pin, now());
            }
            else if (b.Role == "client")
            {
                if (!s.Sessions.TryGetValue(b.SessionId, out var reg) || reg.Pin != b.Pin)
                    return Refuse(422, new { success = false, error = "invalid_session_or_pin" });
                // The client's session is authorized before its token is minted.
                if (!s.ClientSessions.ContainsKey(b.SessionId))
                    return Refuse(409, new { success = false, error = "not_authorized" });
            }
            else return Refuse(422, new { success = false, error = "role must be host or client" });
            var exp = now().AddHours(1);
            var jwt = SessionJwt.Issue(s.JwtKey, new SessionClaims(b.SessionId, b.Pin, b.Role, exp.ToUnixTimeSeconds()));
            return Results.Json(new { success = true, jwt_token = jwt, session = new { session_id = b.SessionId, expires_at = exp.ToString("O") } });
        }));
        api.MapPost("/sessions/heartbeat", (HttpContext ctx, ClientSessionBody b) => Anyone(s, ctx, a =>
            s.ClientSessions.TryGetValue(b.SessionId ?? "", out var cs) && cs.Fingerprint == b.Fingerprint
                ? Results.Json(new { success = true, time_limit_seconds = s.TimeLimit(cs) })
                : Refuse(404, new { success = false, error = "unknown_session" })));
        api.MapPost("/sessions/end", (HttpContext ctx, ClientSessionBody b) => Anyone(s, ctx, a =>
        {
            if (s.ClientSessions.TryGetValue(b.SessionId ?? "", out var cs) && cs.Fingerprint == b.Fingerprint)
                s.EndClientSession(b.SessionId!);
            return Results.Json(new { success = true });
        }));

        // ── unattended ──
        api.MapPost("/unattended/enrol", (HttpContext ctx, EnrolBody b) => User(s, ctx, a =>
        {
            if (b.PasskeyStepupToken is { } st)
            {
                if (!s.StepUps.TryGetValue(st, out var su) || su.Account != a || !su.Completed || su.Used)
                    return Refuse(422, new { success = false, reason = "stepup-invalid", message = "Passkey confirmation missing or used." });
                su.Used = true;
            }
            else if (a.Seed.TotpSecret is null)
                return Refuse(422, new { success = false, reason = "stepup-required", message = "A passkey confirmation is needed to pair." });
            else if (!StubState.VerifyTotp(a, b.MfaCode))
                return Refuse(422, new { success = false, reason = "mfa-required", message = "A valid 2FA code is needed to pair." });
            return Enrol(s, a, b);
        }));
        api.MapPost("/unattended/enrol-by-device", (HttpContext ctx, EnrolBody b) => Locked(s, () =>
        {
            // Authorized by the device token of the host's attended pairing, for the same machine.
            var old = s.Pairings.FirstOrDefault(p => !p.Revoked && p.DeviceToken == Bearer(ctx));
            if (old is null) return Refuse(401, new { success = false, error = "unauthorized" });
            if (old.Fingerprint != b.HardwareFingerprint)
                return Refuse(422, new { success = false, reason = "fingerprint-mismatch", message = "Not the paired machine." });
            return Enrol(s, old.Owner, b);
        }));
        api.MapPost("/unattended/connect", (ConnectBody b) => Locked(s, () =>
        {
            var p = s.Pairings.FirstOrDefault(x => x.Id == b.PairingId && x.DeviceToken == b.DeviceToken);
            if (p is null) return Refuse(404, new { success = false, reason = "token-not-found" });
            if (p.Revoked) return Refuse(422, new { success = false, reason = "pairing-revoked" });
            var host = s.Hosts.FirstOrDefault(h => h.Fingerprint == p.Fingerprint && h.SessionId is not null);
            var online = s.IsOnline(p.LastSeen) && host is not null;
            return Results.Json(new
            {
                success = true, host_online = online, session_id = online ? host!.SessionId : null,
                pin = online ? host!.Pin : null, device_name = p.DeviceName,
            });
        }));
        api.MapPost("/unattended/stepup", (HttpContext ctx) => User(s, ctx, a =>
        {
            if (!a.Seed.Passkey) return Results.Json(new { success = true, no_passkey = true });
            var t = StubState.NewToken();
            var su = new StepUp { Account = a, ExpiresAt = now().AddMinutes(5) };
            s.StepUps[t] = su;
            return Results.Json(new { success = true, confirm_token = t, confirm_url = $"{Base(ctx)}/stub/stepup/{t}", expires_at = su.ExpiresAt.ToString("O") });
        }));
        api.MapGet("/unattended/stepup/{token}", (string token) => Locked(s, () =>
            s.StepUps.TryGetValue(token, out var su) && now() < su.ExpiresAt
                ? Results.Json(new { success = true, completed = su.Completed })
                : Refuse(404, new { success = false, error = "expired" })));
        app.MapPost("/stub/stepup/{token}", (string token) => Locked(s, () =>
        {
            if (!s.StepUps.TryGetValue(token, out var su) || now() >= su.ExpiresAt) return Refuse(404, new { success = false, error = "expired" });
            su.Completed = true;
            return Results.Json(new { success = true });
        }));
        api.MapPost("/unattended/heartbeat", (HeartbeatBody b) => Locked(s, () =>
        {
            var p = s.Pairings.FirstOrDefault(x => x.DeviceToken == b.DeviceToken);
            if (p is null) return Refuse(404, new { success = false, reason = "token-not-found" });
            if (p.Revoked) return Refuse(422, new { success = false, reason = "pairing-revoked" });
            if (b.Signature is not null)
            {
                var key = p.SigningKeyPem ?? b.PublicKey;
                if (key is null) return Refuse(422, new { success = false, reason = "no-signing-key-registered" });
                var canon = $"v1|{StubState.Sha256Hex(b.DeviceToken!)}|{b.AccountId}|{b.AdminUsername}|{b.Timestamp}";
                if (!VerifySignature(key, canon, b.Signature)) return Refuse(422, new { success = false, reason = "signature-invalid" });
                p.SigningKeyPem = key;
            }
            else if (p.SigningKeyPem is not null) return Refuse(422, new { success = false, reason = "signature-required" });
            p.LastSeen = now();
            foreach (var h in s.Hosts.Where(h => h.Fingerprint == p.Fingerprint)) h.LastSeen = now();
            return Results.Json(new { success = true, pairing = new { status = "active", revoked = false } });
        }));

        // ── messages, feedback, telemetry ──
        api.MapGet("/messages/inbox", (HttpContext ctx) => User(s, ctx, a => Results.Json(new
        {
            success = true,
            messages = s.Settings.Messages.Where(m => string.Equals(m.Email, a.Seed.Email, StringComparison.OrdinalIgnoreCase))
                .Select(m => new
                {
                    id = m.Id, title = m.Title, body = m.Body,
                    seen = s.MessageEvents.Any(e => e.MessageId == m.Id && e.Kind == "seen" && e.Email == a.Seed.Email),
                }).ToList(),
        })));
        api.MapGet("/messages/broadcast", (HttpContext ctx, string audience, string? locale) => Anyone(s, ctx, a => Results.Json(new
        {
            success = true,
            messages = s.Settings.Messages
                .Where(m => m.Email is null && (m.Audience == "all" || m.Audience == audience) && (m.Locale is null || locale is null || m.Locale == locale))
                .Select(m => new { id = m.Id, title = m.Title, body = m.Body, locale = m.Locale }).ToList(),
        })));
        api.MapPost("/messages/{id:int}/event", (HttpContext ctx, int id, EventBody b) => Anyone(s, ctx, a =>
            Record(s, id, "event", b.Event, a)));
        api.MapPost("/messages/{id:int}/seen", (HttpContext ctx, int id) => User(s, ctx, a => Record(s, id, "seen", null, a)));
        api.MapPost("/messages/{id:int}/ack", (HttpContext ctx, int id, AckBody b) => User(s, ctx, a =>
            b.Action is "click" or "dismiss" ? Record(s, id, "ack", b.Action, a)
                : Refuse(422, new { success = false, error = "action must be click or dismiss" })));
        api.MapPost("/feedback", (HttpContext ctx, FeedbackBody b) => Anyone(s, ctx, a =>
        {
            if (string.IsNullOrWhiteSpace(b.Category) || string.IsNullOrWhiteSpace(b.Message))
                return Refuse(422, new { success = false, error = "category and message required" });
            s.Feedback.Add(new FeedbackEntry(a?.Seed.Email, b.Category, b.Message, b.Platform ?? "", b.ClientVersion));
            return Results.Json(new { success = true, id = s.Feedback.Count });
        }));
        api.MapPost("/telemetry/connection", (JsonElement body) => Results.Json(new { success = true }));
    }

    private static IResult Enrol(StubState s, Account owner, EnrolBody b)
    {
        if (string.IsNullOrEmpty(b.HardwareFingerprint) || string.IsNullOrEmpty(b.PublicKeyPem))
            return Refuse(422, new { success = false, reason = "bad-request", message = "hardware_fingerprint and public_key_pem required" });
        var p = new Pairing
        {
            Id = s.NextId(), Owner = owner, DeviceName = b.DeviceName ?? "", Fingerprint = b.HardwareFingerprint,
            KeyStorage = b.KeyStorage ?? "", DeviceToken = StubState.NewToken(), SigningKeyPem = b.SigningPublicKeyPem,
            CreatedAt = DateTimeOffset.UtcNow,
        };
        s.Pairings.Add(p);
        return Results.Json(new { success = true, device_token = p.DeviceToken, pairing = new { id = p.Id, device_name = p.DeviceName, key_storage = p.KeyStorage } });
    }

    private static IResult Record(StubState s, int id, string kind, string? value, Account? a)
    {
        if (s.Settings.Messages.All(m => m.Id != id)) return Refuse(404, new { success = false, error = "Unknown message." });
        s.MessageEvents.Add(new MessageEvent(id, kind, value, a?.Seed.Email));
        return Results.Json(new { success = true });
    }

    private static bool VerifySignature(string pem, string canon, string signatureBase64)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            return key.VerifyData(Encoding.UTF8.GetBytes(canon), Convert.FromBase64String(signatureBase64),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is FormatException or ArgumentException or CryptographicException)
        {
            return false;
        }
    }

    private static Account? Check(StubState s, string? email, string? password) =>
        email is not null && s.Accounts.TryGetValue(email, out var a) && a.Seed.Password == password ? a : null;

    private static Folder? FolderOf(StubState s, Account a, int id) => s.Folders.FirstOrDefault(f => f.Id == id && f.Owner == a);

    private static Pairing? PairingOf(StubState s, Account a, int id) => s.Pairings.FirstOrDefault(p => p.Id == id && p.Owner == a);

    private static string? Bearer(HttpContext ctx)
    {
        var h = ctx.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : null;
    }

    private static string Base(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

    private static IResult Refuse(int status, object body) => Results.Json(body, statusCode: status);

    private static IResult Locked(StubState s, Func<IResult> f)
    {
        lock (s.Gate) return f();
    }

    /// <summary>Needs a known user token; 401 otherwise.</summary>
    private static IResult User(StubState s, HttpContext ctx, Func<Account, IResult> f) => Locked(s, () =>
        s.UserOf(Bearer(ctx)) is { } a ? f(a) : Refuse(401, new { success = false, error = "unauthorized" }));

    /// <summary>Takes no token (anonymous) or a known one; 401 for an unknown one.</summary>
    private static IResult Anyone(StubState s, HttpContext ctx, Func<Account?, IResult> f) => Locked(s, () =>
    {
        var t = Bearer(ctx);
        var a = s.UserOf(t);
        return t is not null && a is null ? Refuse(401, new { success = false, error = "unauthorized" }) : f(a);
    });
}
