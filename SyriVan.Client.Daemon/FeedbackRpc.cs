/*
 * Handles the 'feedback.submit' request. The category is checked against a fixed set, blank
 * messages are rejected, and the message is trimmed and capped. The text is then forwarded to the
 * API client together with an OS tag and the entry assembly's version. The backend's JSON reply
 * goes back to the caller as a cloned element. Validation failures and exceptions instead become
 * an object with ok=false, a short reason code and a message. The handler is reachable only after
 * Register has added it to the loopback server.
 */
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Services;

namespace SyriVan.Client.Daemon;

/// <summary>
/// 'feedback.submit' — nimmt eine Freitext-Rückmeldung vom
/// Client-UI entgegen und leitet sie an das Backend weiter
/// (SyriVanApiClient.SubmitFeedbackAsync). Die UI bekommt die Antwort
/// des Backends bzw. ein Ok/Fail-Ergebnis zurück.
/// </summary>
public sealed class FeedbackRpc
{
    // 'feedback.submit' params: { category: "bug"|"feature"|"usability"|"other",
    // message: string }. Plattform/Version füllt der Daemon selbst aus.
    private static readonly System.Collections.Generic.HashSet<string> AllowedCategories =
        new(StringComparer.OrdinalIgnoreCase)
    {
        "bug", "feature", "usability", "other",
    };

    // Hartes Kappen gegen Spam/Megatext.
    private const int MaxMessageLength = 5000;

    /// <summary>
    /// Every accepted submission is sent through this client; nothing is queued or retried here.
    /// </summary>
    private readonly SyriVanApiClient _api;

    public FeedbackRpc(SyriVanApiClient api)
    {
        _api = api;
    }

    public void Register(LoopbackWsServer server)
    {
        server.Register("feedback.submit", SubmitAsync);
    }

    private async Task<JsonElement> SubmitAsync(JsonElement? @params, CancellationToken ct)
    {
        // A missing or non-object params value fails before any field lookup.
        if (@params is null || @params.Value.ValueKind != JsonValueKind.Object)
        {
            return Fail("bad-params", "category and message required");
        }

        var category = ExtractString(@params, "category");
        var message = ExtractString(@params, "message");
        // The set uses a case-insensitive comparer, so 'Bug' passes here and is lowered to 'bug'
        // before sending. A category that is not a JSON string comes back as null and fails here.
        if (string.IsNullOrWhiteSpace(category) || !AllowedCategories.Contains(category))
        {
            return Fail("bad-category", "category must be bug, feature, usability or other");
        }
        if (string.IsNullOrWhiteSpace(message))
        {
            return Fail("empty-message", "message must not be empty");
        }
        // The trim runs before the cap, so surrounding whitespace does not count toward the 5000
        // characters. A 6000-character message is cut to its first 5000 characters rather than
        // rejected.
        message = message.Trim();
        if (message.Length > MaxMessageLength)
        {
            message = message[..MaxMessageLength];
        }

        try
        {
            var responseJson = await _api.SubmitFeedbackAsync(
                category.ToLowerInvariant(),
                message,
                DetectPlatform(),
                DetectClientVersion()).ConfigureAwait(false);
            // Clone detaches the root from the document, which is disposed when this block ends. A
            // reply that is not valid JSON throws here and is reported as 'unexpected'.
            using var doc = JsonDocument.Parse(responseJson);
            return doc.RootElement.Clone();
        }
        catch (HttpRequestException ex)
        {
            // Transport failures get their own reason code; every other exception falls to the
            // generic branch below.
            return Fail("backend-unreachable", ex.Message);
        }
        catch (Exception ex)
        {
            return Fail("unexpected", ex.Message);
        }
    }

    /// <summary>
    /// Checks Windows, then macOS, then Linux, and returns 'unknown' for any other runtime OS.
    /// </summary>
    private static string DetectPlatform()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "win";
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return "mac";
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return "linux";
        }
        return "unknown";
    }

    /// <summary>
    /// Versions-String: InformationalVersion mit Fallback auf die normale
    /// Assembly-Version.
    /// </summary>
    private static string? DetectClientVersion()
    {
        // The entry assembly can be null; the null-conditional chain then yields null and the
        // method returns null.
        var asm = Assembly.GetEntryAssembly();
        var infoVersion = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                          ?? asm?.GetName().Version?.ToString();
        if (string.IsNullOrWhiteSpace(infoVersion))
        {
            return null;
        }
        // InformationalVersion kommt oft als "1.2.3+abc123" — nur den
        // Teil vor dem '+' senden.
        var plus = infoVersion.IndexOf('+');
        return plus > 0 ? infoVersion[..plus] : infoVersion;
    }

    /// <summary>
    /// Returns null unless params is an object that holds the field as a JSON string; numbers and
    /// booleans are not converted.
    /// </summary>
    private static string? ExtractString(JsonElement? @params, string field)
    {
        if (@params is null
            || @params.Value.ValueKind != JsonValueKind.Object
            || !@params.Value.TryGetProperty(field, out var prop)
            || prop.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return prop.GetString();
    }

    private static JsonElement Fail(string reason, string message)
    {
        // Every failure in this handler uses this shape, { ok: false, reason, message }.
        return JsonSerializer.SerializeToElement(new
        {
            ok = false,
            reason,
            message,
        });
    }
}
