/*
 * Turns 'input.send' requests into mouse and keyboard messages on the network client resolved from
 * the request's session id. A missing or disconnected client fails the request before anything
 * else is read. The 'kind' field picks the message type. Coordinates, button, wheel delta, key
 * code and modifiers default to 0, Left or false when absent. Inputs other than pointer movement
 * and wheel are reported to the optional responsiveness monitor before sending.
 */
using System.Text.Json;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Network;

namespace SyriVan.Client.Daemon;

/// <summary>
/// 'input.send' — speist Tastatur-/Maus-Ereignisse in die laufende
/// LiteNetClient-Session der angegebenen sessionId.
/// </summary>
public sealed class InputRpc
{
    private readonly LoopbackWsServer _server;
    /// <summary>
    /// No session table is kept here; each request looks up its client through this delegate.
    /// </summary>
    private readonly Func<string, LiteNetClient?> _resolveClient;
    /// <summary>
    /// Optional; when it is null, input recording is skipped.
    /// </summary>
    private readonly HostResponsivenessMonitor? _responsiveness;

    public InputRpc(
        LoopbackWsServer server,
        Func<string, LiteNetClient?> resolveClient,
        HostResponsivenessMonitor? responsiveness = null)
    {
        _server = server;
        _resolveClient = resolveClient;
        _responsiveness = responsiveness;
    }

    public void Register()
    {
        _server.Register("input.send", SendAsync);
    }

    private Task<JsonElement> SendAsync(JsonElement? @params, CancellationToken ct)
    {
        var sessionId = GetString(@params, "sessionId");
        // A missing sessionId reaches the resolver as null, so the delegate must handle null
        // input.
        var client = _resolveClient(sessionId!);
        if (client is null || !client.IsConnected)
        {
            return Task.FromResult(Fail("Keine aktive Session."));
        }

        // A missing kind becomes the empty string. It is still reported to the monitor, because
        // recording happens before the switch rejects it as unknown.
        var kind = GetString(@params, "kind") ?? "";

        // Host-Responsiveness: jede Eingabe ausser Mausbewegung und
        // Scrollen wird dem Monitor gemeldet.
        if (kind != "mouse.move" && kind != "mouse.wheel")
        {
            _responsiveness?.RecordInput();
        }

        try
        {
            switch (kind)
            {
                case "mouse.move":
                    // Movement always sends Left and a zero delta; only the coordinates vary.
                    client.SendMouseEvent(SyriVanMessageType.MouseMove, GetInt(@params, "x") ?? 0, GetInt(@params, "y") ?? 0, MouseButton.Left, 0);
                    break;
                case "mouse.down":
                    client.SendMouseEvent(SyriVanMessageType.MouseDown, GetInt(@params, "x") ?? 0, GetInt(@params, "y") ?? 0, ParseButton(GetString(@params, "button")), 0);
                    break;
                case "mouse.up":
                    client.SendMouseEvent(SyriVanMessageType.MouseUp, GetInt(@params, "x") ?? 0, GetInt(@params, "y") ?? 0, ParseButton(GetString(@params, "button")), 0);
                    break;
                case "mouse.doubleclick":
                    {
                        var x = GetInt(@params, "x") ?? 0;
                        var y = GetInt(@params, "y") ?? 0;
                        var doubleButton = ParseButton(GetString(@params, "button"));
                        // When the host advertises the double-press capability, one double-click
                        // message is sent. Otherwise a single down/up pair is sent at the same
                        // point.
                        if (client.ServerCaps.HasFlag(ServerCapabilities.MouseDoublePress))
                        {
                            client.SendMouseDoubleClick(x, y, doubleButton);
                        }
                        else
                        {
                            client.SendMouseEvent(SyriVanMessageType.MouseDown, x, y, doubleButton, 0);
                            client.SendMouseEvent(SyriVanMessageType.MouseUp, x, y, doubleButton, 0);
                        }
                        break;
                    }
                case "mouse.wheel":
                    // The wheel delta goes in the last argument, while the button is fixed to
                    // Left.
                    client.SendMouseEvent(SyriVanMessageType.MouseWheel, GetInt(@params, "x") ?? 0, GetInt(@params, "y") ?? 0, MouseButton.Left, GetInt(@params, "delta") ?? 0);
                    break;
                case "key.down":
                    // key is a numeric code, and missing modifier flags count as not pressed.
                    client.SendKeyboardEvent(
                        SyriVanMessageType.KeyDown,
                        GetInt(@params, "key") ?? 0,
                        GetBool(@params, "shift"),
                        GetBool(@params, "ctrl"),
                        GetBool(@params, "alt"));
                    break;
                case "key.up":
                    client.SendKeyboardEvent(
                        SyriVanMessageType.KeyUp,
                        GetInt(@params, "key") ?? 0,
                        GetBool(@params, "shift"),
                        GetBool(@params, "ctrl"),
                        GetBool(@params, "alt"));
                    break;
                default:
                    return Task.FromResult(Fail($"Unbekannter input-Typ '{kind}'."));
            }
            return Task.FromResult(Ok());
        }
        catch (Exception ex)
        {
            // Send failures and GetInt32 exceptions from non-integer numbers return ok=false with
            // the exception message instead of propagating.
            return Task.FromResult(Fail(ex.Message));
        }
    }

    /// <summary>
    /// The match is case-sensitive, so 'Right', a missing value or any unknown name all map to
    /// Left.
    /// </summary>
    private static MouseButton ParseButton(string? s) => s switch
    {
        "right" => MouseButton.Right,
        "middle" => MouseButton.Middle,
        _ => MouseButton.Left,
    };

    private static JsonElement Ok() => JsonSerializer.SerializeToElement(new { ok = true });
    private static JsonElement Fail(string message) => JsonSerializer.SerializeToElement(new { ok = false, message });

    private static string? GetString(JsonElement? p, string name)
    {
        // Returns null for a missing field or any non-string value.
        if (p is { } v && v.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String)
        {
            return prop.GetString();
        }
        return null;
    }

    private static int? GetInt(JsonElement? p, string name)
    {
        if (p is { } v && v.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.Number)
        {
            return prop.GetInt32();
        }
        return null;
    }

    private static bool GetBool(JsonElement? p, string name)
    {
        if (p is { } v && v.TryGetProperty(name, out var prop))
        {
            // Only a JSON true counts; the string "true" or the number 1 gives false.
            return prop.ValueKind == JsonValueKind.True;
        }
        return false;
    }
}
