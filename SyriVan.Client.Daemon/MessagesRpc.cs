/*
 * Exposes the backend's message endpoints to the renderer as five RPC methods on the loopback
 * WebSocket server, each forwarding to SyriVanApiClient and returning the backend's JSON body as
 * the result. Methods that take an id or other fields validate them first through TryReadId and
 * ExtractString and answer bad input with a Fail object, without calling the backend.
 * HttpRequestException becomes a failure object, while any other exception, such as invalid JSON
 * from the backend, propagates to the server.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Services;

namespace SyriVan.Client.Daemon;

/// <summary>
/// Bridges the renderer ↔ HTTP backend for server-to-client broadcasts.
///
///   messages.inbox          — list of undelivered messages
///   messages.broadcast      — recent broadcasts for the given locale
///   messages.broadcastEvent — POST event-driven broadcast for toast display
///   messages.seen           — mark message as seen (dedupe)
///   messages.ack            — record ack/dismiss from toast buttons
/// </summary>
public sealed class MessagesRpc
{
    private readonly SyriVanApiClient _api;

    public MessagesRpc(SyriVanApiClient api)
    {
        _api = api;
    }

    public void Register(LoopbackWsServer server)
    {
        server.Register("messages.inbox", InboxAsync);
        server.Register("messages.broadcast", BroadcastAsync);

        server.Register("messages.broadcastEvent", BroadcastEventAsync);
        server.Register("messages.seen", SeenAsync);
        server.Register("messages.ack", AckAsync);
    }

    private async Task<JsonElement> BroadcastEventAsync(
        JsonElement? @params, CancellationToken ct)
    {
        // Id is checked before event, so a request missing both reports the id.
        if (!TryReadId(@params, out var id))
            return Fail("bad-params", "id required");

        var eventType = ExtractString(@params, "event");
        if (string.IsNullOrEmpty(eventType))
            return Fail("bad-params", "event required");

        try
        {
            // The null-forgiving operator holds because the check above returned on null or empty.
            var raw = await _api.PostBroadcastEventAsync(id, eventType!).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            // Cloning is required because the document is disposed at the end of this scope, which
            // would invalidate its RootElement.
            return doc.RootElement.Clone();
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", hre.Message);
        }
    }

    private async Task<JsonElement> BroadcastAsync(JsonElement? @params, CancellationToken ct)
    {
        try
        {
            // Locale stays null when absent or not a JSON string and is passed on as null.
            var locale = ExtractString(@params, "locale");
            var json = await _api.GetMessagesBroadcastAsync("client", locale).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.Clone();
        }
        catch (HttpRequestException hre)
        {
            // This failure shape has no reason field, unlike the one built by Fail.
            return JsonSerializer.SerializeToElement(
                new { ok = false, message = $"Backend nicht erreichbar: {hre.Message}" });
        }
    }

    private async Task<JsonElement> InboxAsync(JsonElement? @params, CancellationToken ct)
    {
        try
        {
            var json = await _api.GetMessagesInboxAsync().ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.Clone();
        }
        catch (HttpRequestException hre)
        {
            return JsonSerializer.SerializeToElement(
                new { ok = false, message = $"Backend nicht erreichbar: {hre.Message}" });
        }
    }

    private async Task<JsonElement> SeenAsync(JsonElement? @params, CancellationToken ct)
    {
        if (!TryReadId(@params, out var id))
            return Fail("bad-params", "id required");

        try
        {
            var raw = await _api.MarkMessageSeenAsync(id).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.Clone();
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", hre.Message);
        }
    }

    private async Task<JsonElement> AckAsync(JsonElement? @params, CancellationToken ct)
    {
        if (!TryReadId(@params, out var id))
            return Fail("bad-params", "id required");

        var action = ExtractString(@params, "action");
        // The comparison is exact and case-sensitive, so "Click" is rejected.
        if (string.IsNullOrEmpty(action) || (action != "click" && action != "dismiss"))
            return Fail("bad-params", "action must be 'click' or 'dismiss'");

        try
        {
            var raw = await _api.AckMessageAsync(id, action!).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.Clone();
        }
        catch (HttpRequestException hre)
        {
            return Fail("backend-unreachable", hre.Message);
        }
    }

    /// <summary>
    /// Read a JSON-RPC params.id and accept it as either int or string.
    /// </summary>
    private static bool TryReadId(JsonElement? @params, out int id)
    {
        // Assigned first so every false return leaves id at 0.
        id = 0;
        if (!@params.HasValue || @params.Value.ValueKind != JsonValueKind.Object)
            return false;
        if (!@params.Value.TryGetProperty("id", out var raw))
            return false;

        if (raw.ValueKind == JsonValueKind.Number)
        {
            // GetInt32 throws for values that do not fit an int, such as 1.5 or 3000000000, and
            // that exception leaves the handler instead of producing bad-params.
            id = raw.GetInt32();
            // Only positive ids pass, so 0 or -3 return false.
            return id > 0;
        }
        // Numeric strings are accepted: "42" yields 42, while "abc" falls through to false.
        if (raw.ValueKind == JsonValueKind.String && int.TryParse(raw.GetString(), out var parsed))
        {
            id = parsed;
            return id > 0;
        }
        return false;
    }

    private static string? ExtractString(JsonElement? @params, string field)
    {
        // The pattern matches only a present params value that is a JSON object.
        if (@params is not { ValueKind: JsonValueKind.Object } p) return null;
        if (!p.TryGetProperty(field, out var v)) return null;
        // Non-string values count as missing, so {"event": 5} is treated like an absent event.
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// Produces the {ok:false, reason, message} failure shape shared by the id-based handlers.
    /// </summary>
    private static JsonElement Fail(string reason, string message) =>
        JsonSerializer.SerializeToElement(new { ok = false, reason, message });
}
