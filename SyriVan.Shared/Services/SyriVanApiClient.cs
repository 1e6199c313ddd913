using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyriVan.Shared.Models;

namespace SyriVan.Shared.Services;

/// <summary>
/// REST client of the SyriVan backend (<c>{apiBaseUrl}/api/v1/…</c>, snake_case JSON).
///
/// Every request carries the hardware fingerprint in the <c>X-Hardware-Fingerprint</c> header and,
/// when one is set, the user's token as a bearer token. The session calls take the token as an
/// argument instead. HTTP 401/403 and server errors surface as <see cref="HttpRequestException"/>
/// with <see cref="HttpRequestException.StatusCode"/>; any other answer is read from its JSON body,
/// so a refusal arrives as <c>Success = false</c> with Error, Message or Reason.
/// </summary>
public class SyriVanApiClient
{
    private const string FingerprintHeader = "X-Hardware-Fingerprint";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private volatile string _authToken = string.Empty;

    public SyriVanApiClient(string apiBaseUrl, string hardwareFingerprint)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/api/v1/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
        _http.DefaultRequestHeaders.TryAddWithoutValidation(FingerprintHeader, hardwareFingerprint);
    }

    /// <summary>An empty string clears the token.</summary>
    public void SetAuthToken(string token) => _authToken = token ?? string.Empty;

    // ── auth ──

    public Task<LoginResponse> LoginAsync(string email, string password) =>
        SendAsync<LoginResponse>(HttpMethod.Post, "auth/login", new { email, password }, null);

    public Task<LoginResponse> Verify2FAAsync(string code, string tempToken) =>
        SendAsync<LoginResponse>(HttpMethod.Post, "auth/2fa/verify", new { code, tempToken }, null);

    public Task<CurrentUserResponse> GetCurrentUserAsync() =>
        SendAsync<CurrentUserResponse>(HttpMethod.Get, "auth/me", null, _authToken);

    /// <summary>Only the SHA-256 of the device secret goes out here; the secret itself only when polling.</summary>
    public Task<ClientLoginCreateResponse> CreateClientLoginAsync(string secretSha256Hex, string deviceName) =>
        SendAsync<ClientLoginCreateResponse>(HttpMethod.Post, "auth/client-login",
            new { secretSha256 = secretSha256Hex, deviceName }, null);

    public Task<ClientLoginPollResponse> PollClientLoginAsync(string loginToken, string secret) =>
        SendAsync<ClientLoginPollResponse>(HttpMethod.Post, "auth/client-login/poll", new { loginToken, secret }, null);

    /// <summary>Ends the token at the backend and clears it here, whatever the backend answers.</summary>
    public async Task LogoutAsync()
    {
        var token = _authToken;
        _authToken = string.Empty;
        await SendAsync<ApiResponse>(HttpMethod.Post, "auth/logout", null, token).ConfigureAwait(false);
    }

    // ── devices ──

    public Task<HostsListResponse> GetHostsAsync()
    {
        RequireToken();
        return SendAsync<HostsListResponse>(HttpMethod.Get, "hosts", null, _authToken);
    }

    public Task<UnattendedPairingsListResponse> GetUnattendedPairingsAsync()
    {
        RequireToken();
        return SendAsync<UnattendedPairingsListResponse>(HttpMethod.Get, "unattended/pairings", null, _authToken);
    }

    public Task<HostFoldersResponse> GetHostFoldersAsync() =>
        SendAsync<HostFoldersResponse>(HttpMethod.Get, "host-folders", null, _authToken);

    public Task<HostFolderResponse> CreateHostFolderAsync(string name, string? color, int? parentId) =>
        SendAsync<HostFolderResponse>(HttpMethod.Post, "host-folders", new { name, color, parentId }, _authToken);

    /// <summary>A null name or color leaves that field as it is.</summary>
    public Task<ApiResponse> UpdateHostFolderAsync(int folderId, string? name, string? color) =>
        SendAsync<ApiResponse>(HttpMethod.Patch, $"host-folders/{folderId}", new { name, color }, _authToken);

    public Task<ApiResponse> DeleteHostFolderAsync(int folderId) =>
        SendAsync<ApiResponse>(HttpMethod.Delete, $"host-folders/{folderId}", null, _authToken);

    /// <summary>A null folderId takes the pairings and hosts out of their folder.</summary>
    public Task<ApiResponse> AssignFolderAsync(int? folderId, int[]? pairingIds, int[]? hostIds) =>
        SendAsync<ApiResponse>(HttpMethod.Post, "host-folders/assign",
            new { folderId, pairingIds = pairingIds ?? Array.Empty<int>(), hostIds = hostIds ?? Array.Empty<int>() },
            _authToken);

    /// <summary>A null favorite flips the current state.</summary>
    public Task<UnattendedFavoriteResponse> ToggleUnattendedFavoriteAsync(int pairingId, bool? favorite) =>
        SendAsync<UnattendedFavoriteResponse>(HttpMethod.Post, $"unattended/pairings/{pairingId}/favorite",
            new { favorite }, _authToken);

    public Task<ApiResponse> RenameUnattendedPairingAsync(int pairingId, string deviceName) =>
        SendAsync<ApiResponse>(HttpMethod.Post, $"unattended/pairings/{pairingId}/rename", new { deviceName }, _authToken);

    public Task<ApiResponse> RevokeUnattendedPairingAsync(int pairingId) =>
        SendAsync<ApiResponse>(HttpMethod.Post, $"unattended/pairings/{pairingId}/revoke", null, _authToken);

    // ── sessions ──

    public Task<SessionAuthorizeResponse> AuthorizeClientSessionAsync(
        string fingerprint, string sessionId, string pin, string? authToken, string platform, bool unattended) =>
        SendAsync<SessionAuthorizeResponse>(HttpMethod.Post, "sessions/authorize",
            new { fingerprint, sessionId, pin, platform, unattended }, authToken);

    /// <summary>Role is "host" (registers the session id + PIN) or "client" (must name a registered one).</summary>
    public Task<SessionTokenResponse> GetSessionTokenAsync(string sessionId, string pin, string role, string? authToken) =>
        SendAsync<SessionTokenResponse>(HttpMethod.Post, "sessions/token", new { sessionId, pin, role }, authToken);

    public Task<ClientSessionHeartbeatResponse> ClientSessionHeartbeatAsync(string fingerprint, string sessionId, string? authToken) =>
        SendAsync<ClientSessionHeartbeatResponse>(HttpMethod.Post, "sessions/heartbeat", new { fingerprint, sessionId }, authToken);

    public Task<ApiResponse> EndClientSessionAsync(string fingerprint, string sessionId) =>
        SendAsync<ApiResponse>(HttpMethod.Post, "sessions/end", new { fingerprint, sessionId }, _authToken);

    // ── unattended ──

    public Task<UnattendedEnrolResponse> EnrolUnattendedAsync(UnattendedEnrolRequest request) =>
        SendAsync<UnattendedEnrolResponse>(HttpMethod.Post, "unattended/enrol", request, _authToken);

    /// <summary>The auth token set here is the device token of the host's attended pairing.</summary>
    public Task<UnattendedEnrolResponse> EnrolUnattendedByDeviceAsync(UnattendedEnrolRequest request) =>
        SendAsync<UnattendedEnrolResponse>(HttpMethod.Post, "unattended/enrol-by-device", request, _authToken);

    public Task<UnattendedConnectResponse> ConnectUnattendedAsync(string? deviceToken, int pairingId) =>
        SendAsync<UnattendedConnectResponse>(HttpMethod.Post, "unattended/connect", new { deviceToken, pairingId }, _authToken);

    /// <summary>Answers whatever the status; the caller reads <see cref="PairingStepUpInitResponse.HttpStatus"/>.</summary>
    public async Task<PairingStepUpInitResponse> InitPairingStepUpAsync()
    {
        RequireToken();
        using var resp = await SendRawAsync(HttpMethod.Post, "unattended/stepup", null, _authToken).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        var init = body.StartsWith('{') ? JsonSerializer.Deserialize<PairingStepUpInitResponse>(body, Json)! : new();
        init.HttpStatus = (int)resp.StatusCode;
        return init;
    }

    /// <summary>Null when the backend no longer knows the confirm token (expired).</summary>
    public async Task<PairingStepUpStatusResponse?> PairingStepUpStatusAsync(string confirmToken)
    {
        using var resp = await SendRawAsync(HttpMethod.Get, $"unattended/stepup/{Uri.EscapeDataString(confirmToken)}", null, _authToken)
            .ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        return JsonSerializer.Deserialize<PairingStepUpStatusResponse>(await ReadBodyAsync(resp).ConfigureAwait(false), Json);
    }

    /// <summary>
    /// A network failure or server error answers Success = false with Error, so the heartbeat loop
    /// reports the host offline and keeps its token.
    /// </summary>
    public async Task<UnattendedHeartbeatResponse> UnattendedHeartbeatAsync(
        string deviceToken, string? accountId, string? adminUsername,
        string? signature, long? timestamp, string? publicKey)
    {
        try
        {
            return await SendAsync<UnattendedHeartbeatResponse>(HttpMethod.Post, "unattended/heartbeat",
                new { deviceToken, accountId, adminUsername, signature, timestamp, publicKey }, null).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return new UnattendedHeartbeatResponse { Success = false, Error = ex.Message };
        }
    }

    // ── messages and feedback (raw JSON) ──

    public Task<string> GetMessagesInboxAsync() => SendAsync(HttpMethod.Get, "messages/inbox", null, _authToken);

    public Task<string> GetMessagesBroadcastAsync(string audience, string? locale) =>
        SendAsync(HttpMethod.Get,
            $"messages/broadcast?audience={Uri.EscapeDataString(audience)}" +
            (locale is null ? "" : $"&locale={Uri.EscapeDataString(locale)}"), null, _authToken);

    public Task<string> PostBroadcastEventAsync(int id, string @event) =>
        SendAsync(HttpMethod.Post, $"messages/{id}/event", new { @event }, _authToken);

    public Task<string> MarkMessageSeenAsync(int id) => SendAsync(HttpMethod.Post, $"messages/{id}/seen", null, _authToken);

    /// <summary>Action is "click" or "dismiss".</summary>
    public Task<string> AckMessageAsync(int id, string action) =>
        SendAsync(HttpMethod.Post, $"messages/{id}/ack", new { action }, _authToken);

    public Task<string> SubmitFeedbackAsync(string category, string message, string platform, string? clientVersion) =>
        SendAsync(HttpMethod.Post, "feedback", new { category, message, platform, clientVersion }, _authToken);

    // ── plumbing ──

    private void RequireToken()
    {
        if (string.IsNullOrEmpty(_authToken))
            throw new InvalidOperationException("Not signed in.");
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? bearer)
    {
        var text = await SendAsync(method, path, body, bearer).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(text, Json)!;
    }

    private async Task<string> SendAsync(HttpMethod method, string path, object? body, string? bearer)
    {
        using var resp = await SendRawAsync(method, path, body, bearer).ConfigureAwait(false);
        return await ReadBodyAsync(resp).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object? body, string? bearer)
    {
        using var req = new HttpRequestMessage(method, path);
        if (!string.IsNullOrEmpty(bearer))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null)
            req.Content = JsonContent.Create(body, body.GetType(), options: Json);
        return await _http.SendAsync(req).ConfigureAwait(false);
    }

    /// <summary>401/403, server errors and answers without a JSON body throw; the rest is the body.</summary>
    private static async Task<string> ReadBodyAsync(HttpResponseMessage resp)
    {
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        var status = resp.StatusCode;
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden || (int)status >= 500
            || (!resp.IsSuccessStatusCode && !text.StartsWith('{')))
        {
            throw new HttpRequestException(
                $"{(int)status} {resp.ReasonPhrase} ({resp.RequestMessage?.RequestUri?.AbsolutePath})", null, status);
        }
        return text;
    }
}
