using System.Net.Http;
using System.Text.Json;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Services;

namespace SyriVan.Host.Daemon;

/// <summary>
/// Pulls cross-device messages from the backend API on
/// behalf of the shell, so HTTP egress goes through this daemon.
/// </summary>
public sealed class MessagesRpc
{
    private readonly SyriVanApiClient _api;

    public MessagesRpc(SyriVanApiClient api) => _api = api;

    public void Register(LoopbackWsServer server)
    {
        server.Register("messages.broadcast", BroadcastAsync);

        // Confirmation of a message event is forwarded to the backend; the
        // wire shape is <c>{ id, event }</c>.
        server.Register("messages.broadcastEvent", BroadcastEventAsync);
    }

    private async Task<JsonElement> BroadcastEventAsync(JsonElement? @params, CancellationToken ct)
    {
        int id = 0;
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty("id", out var idEl))
        {
            // The id is accepted either as a JSON number or as a numeric string, so callers may
            // send "7" or 7. A number that is not a 32-bit integer makes GetInt32 throw, which is
            // not caught here.
            if (idEl.ValueKind == JsonValueKind.Number)
                id = idEl.GetInt32();
            else if (idEl.ValueKind == JsonValueKind.String && int.TryParse(idEl.GetString(), out var n))
                id = n;
        }
        var evt = ExtractString(@params, "event");

        // Both fields are required; a missing, zero, negative or non-numeric id is rejected here
        // without calling the backend, as is an absent or empty event.
        if (id <= 0 || string.IsNullOrEmpty(evt))
            return JsonSerializer.SerializeToElement(new { ok = false, message = "id + event required" });

        try
        {
            var raw = await _api.PostBroadcastEventAsync(id, evt).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            // Clone is needed because the root element would be invalid once the JsonDocument is
            // disposed at the end of this scope.
            return doc.RootElement.Clone();
        }
        catch (HttpRequestException ex)
        {
            // Only HTTP failures become an ok:false reply; a malformed backend body makes
            // JsonDocument.Parse throw JsonException, which propagates to the server.
            return JsonSerializer.SerializeToElement(new { ok = false, message = ex.Message });
        }
    }

    private async Task<JsonElement> BroadcastAsync(JsonElement? @params, CancellationToken ct)
    {
        try
        {
            var locale = ExtractString(@params, "locale");
            // The locale is passed through as given and may be null when the caller omits it or
            // sends a non-string.
            var raw = await _api.GetMessagesBroadcastAsync("host", locale).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.Clone();
        }
        catch (HttpRequestException ex)
        {
            // Surface as { ok:false, message } so the caller renders it
            // as a normal list state ("Backend nicht erreichbar …") instead of
            // an unhandled RPC error.
            return JsonSerializer.SerializeToElement(new { ok = false, message = "Backend nicht erreichbar: " + ex.Message });
        }
    }

    /// <summary>
    /// Returns null for absent params, a non-object params value, a missing field or a field that
    /// is not a JSON string; numbers are not converted.
    /// </summary>
    private static string? ExtractString(JsonElement? @params, string field)
    {
        if (@params is { ValueKind: JsonValueKind.Object } p
            && p.TryGetProperty(field, out var v)
            && v.ValueKind == JsonValueKind.String)
        {
            return v.GetString();
        }
        return null;
    }
}
