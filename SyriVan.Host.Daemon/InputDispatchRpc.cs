using System;
using System.Text.Json;
using System.Threading.Tasks;
using SyriVan.Core.Abstractions;
using SyriVan.Core.Ipc;
using SyriVan.Host.AgentTransport;
using SyriVan.Shared.Network;
using SyriVan.Shared.Protocol;

namespace SyriVan.Host.Daemon;

/// <summary>
/// Daemon-side input dispatch bridge. Subscribes to the mouse / keyboard / peer-count
/// events of the current LiteNetHost, injects each received input event through the
/// platform <see cref="IInputInjector"/> and reports it to loopback RPC clients as an
/// "input.received" notification.
///
/// Subscription model:
///   - BindToHost() binds to whatever LiteNetHost the supplied func returns (a func so
///     the caller can defer binding); Register() binds once and exposes "input.bind".
///   - When the peer count drops to zero all held input is released.
///   - Detaches OnMouseEvent / OnKeyboardEventEx / OnPeerCountChanged on dispose. Subscribers from other code
///     paths are unaffected.
///
/// Wire-up (after the host is assigned):
///   var inputRpc = new InputDispatchRpc(server, () => host, injector, log: Log);
///   inputRpc.Register();
/// </summary>
public sealed class InputDispatchRpc : IDisposable
{
    private readonly LoopbackWsServer _server;
    private readonly Func<LiteNetHost?> _getHost;
    private readonly Action<string>? _log;
    private readonly IInputInjector _injector;
    private LiteNetHost? _wired;

    public InputDispatchRpc(LoopbackWsServer server, Func<LiteNetHost?> getHost, IInputInjector injector, Action<string>? log = null)
    {
        _server = server;
        _getHost = getHost;
        _log = log;
        _injector = injector;
        // The injector outlives no subscription here: this handler is never detached, so log lines
        // keep flowing to _log for the injector's lifetime.
        _injector.OnLog += s => _log?.Invoke(s);
    }

    public void Register()
    {
        _server.Register("input.bind", (_, _) =>
        {
            BindToHost();
            // ok is false when the getter still returns null; callers can retry input.bind later.
            return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = _wired != null }));
        });

        // Local input triage: simulate one input event (mouse wheel / key / move / …)
        // into THIS machine's own input injector. Params:
        //   kind:  mouse.move | mouse.down | mouse.up | mouse.doubleclick | mouse.wheel |
        //          key.down | key.up            (MouseEventType + KeyboardEventType vocabulary)
        //   x,y:  normalised 0-1 mouse position (mouse.* kinds)
        //   button: left | right | middle      (mouse.* kinds)
        //   delta: wheel delta (±120 notch, ±240 etc.)
        //   key:  Win32 virtual-key code (key.* kinds)
        // Always goes through the IInputInjector — never the SyriVan peer path — so
        // it tests SendInput entirely in isolation from the connection/relay stack.
        _server.Register("input.testInject", (p, _) =>
        {
            try
            {
                TestInject(p);
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = true }));
            }
            catch (Exception ex)
            {
                // Failures, including an unknown kind or a wrongly typed param, come back as
                // ok=false with the message rather than faulting the RPC.
                return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = false, error = ex.Message }));
            }
        });

        // Binding here as well means input works without any client ever calling input.bind.
        BindToHost();
    }

    private void TestInject(System.Text.Json.JsonElement? @params)
    {
        // Missing params fall back: x and y to 0.5 (screen centre in normalised units), key and
        // delta to 0, button to left.
        var kind = @params?.TryGetProperty("kind", out var k) == true ? k.GetString() : null;
        double x = @params?.TryGetProperty("x", out var xv) == true ? xv.GetDouble() : 0.5;
        double y = @params?.TryGetProperty("y", out var yv) == true ? yv.GetDouble() : 0.5;
        int key  = @params?.TryGetProperty("key", out var kv) == true ? kv.GetInt32() : 0;
        int delta = @params?.TryGetProperty("delta", out var dv) == true ? dv.GetInt32() : 0;
        var button = @params?.TryGetProperty("button", out var bv) == true ? bv.GetString() : null;
        // Any button string other than right or middle, including null, maps to Left.
        var injectorButton = button switch
        {
            "right" => SyriVan.Shared.Protocol.MouseButton.Right,
            "middle" => SyriVan.Shared.Protocol.MouseButton.Middle,
            _ => SyriVan.Shared.Protocol.MouseButton.Left,
        };

        switch (kind)
        {
            case "mouse.move":
                _injector.InjectMouseEvent(new MouseEventMessage { EventType = MouseEventType.MouseMove, X = x, Y = y, Button = SyriVan.Shared.Protocol.MouseButton.None, Delta = 0 });
                break;
            case "mouse.down":
                _injector.InjectMouseEvent(new MouseEventMessage {
                    EventType = injectorButton switch { SyriVan.Shared.Protocol.MouseButton.Right => MouseEventType.RightDown, SyriVan.Shared.Protocol.MouseButton.Middle => MouseEventType.MiddleDown, _ => MouseEventType.LeftDown },
                    X = x, Y = y, Button = injectorButton, Delta = 0 });
                break;
            case "mouse.up":
                _injector.InjectMouseEvent(new MouseEventMessage {
                    EventType = injectorButton switch { SyriVan.Shared.Protocol.MouseButton.Right => MouseEventType.RightUp, SyriVan.Shared.Protocol.MouseButton.Middle => MouseEventType.MiddleUp, _ => MouseEventType.LeftUp },
                    X = x, Y = y, Button = injectorButton, Delta = 0 });
                break;
            case "mouse.doubleclick":
                _injector.InjectMouseEvent(new MouseEventMessage { EventType = MouseEventType.DoubleClick, X = x, Y = y, Button = injectorButton, Delta = 0 });
                break;
            case "mouse.wheel":
                // A zero or missing delta becomes one upward notch of 120; pass a negative delta
                // to scroll down.
                _injector.InjectMouseEvent(new MouseEventMessage { EventType = MouseEventType.MouseWheel, X = x, Y = y, Button = SyriVan.Shared.Protocol.MouseButton.None, Delta = delta == 0 ? 120 : delta });
                break;
            case "key.down":
                _injector.InjectKeyboardEvent(new KeyboardEventMessage { EventType = KeyboardEventType.KeyDown, Key = key });
                break;
            case "key.up":
                _injector.InjectKeyboardEvent(new KeyboardEventMessage { EventType = KeyboardEventType.KeyUp, Key = key });
                break;
            default:
                // A null kind also lands here, so a call with no params throws.
                throw new ArgumentException($"unknown kind '{kind}'");
        }
    }

    /// <summary>
    /// Bind to whatever LiteNetHost instance is currently current. Safe to call
    /// multiple times — rebinding is a no-op if the host has not changed, and
    /// detaches from any previous host.
    /// </summary>
    public void BindToHost()
    {
        var host = _getHost();
        // Null means no host yet; the same instance means already subscribed, and re-adding would
        // double every handler.
        if (host == null || host == _wired) return;

        // Detach from the previous host first so events from a replaced host stop injecting input.
        if (_wired != null)
        {
            _wired.OnMouseEvent       -= HandleMouse;
            _wired.OnKeyboardEventEx  -= HandleKeyboard;
            _wired.OnPeerCountChanged -= HandlePeerCount;
        }

        host.OnMouseEvent       += HandleMouse;
        host.OnKeyboardEventEx  += HandleKeyboard;
        host.OnPeerCountChanged += HandlePeerCount;

        // Set only after subscribing, so input.bind reports ok only once handlers are attached.
        _wired = host;
        _log?.Invoke("[input] bound to LiteNetHost.");
    }

    private void HandlePeerCount(int count)
    {
        // At zero viewers, keys or buttons left held down by a departed viewer would otherwise
        // stay pressed locally.
        if (count <= 0)
        {
            // Runs on the host's event thread, so a failure is logged rather than allowed to
            // escape into the host.
            try { _injector.ReleaseAll(); }
            catch (Exception ex) { _log?.Invoke($"[input] ReleaseAll on peer-leave failed: {ex.Message}"); }
        }
    }

    private void HandleMouse(SyriVanMessageType kind, int x, int y, SyriVan.Shared.Network.MouseButton wireButton, int delta)
    {
        var ev = InputMapper.ToMouseEvent(kind, x, y, wireButton, delta);
        // Mapper returns null for kinds it cannot translate; those are neither injected nor
        // reported.
        if (ev == null) return;

        _injector.InjectMouseEvent(ev);

        // Notification goes out only after injection, so an injector exception suppresses the
        // report.
        _server.Notify("input.received", new
        {
            kind     = MouseKindString(kind),
            x,
            y,
            button   = MouseButtonString(wireButton),
            delta,
        });
    }

    private void HandleKeyboard(SyriVanMessageType kind, int keyCode, bool shift, bool ctrl, bool alt)
    {
        _injector.InjectKeyboardEvent(InputMapper.ToKeyboardEvent(kind, keyCode));
        _server.Notify("input.received", new
        {
            kind = kind == SyriVanMessageType.KeyUp ? "key.up" : "key.down",
            keyCode,
            shift, ctrl, alt,
        });
    }

    private static string MouseKindString(SyriVanMessageType kind) => kind switch
    {
        SyriVanMessageType.MouseMove => "mouse.move",
        SyriVanMessageType.MouseDown => "mouse.down",
        SyriVanMessageType.MouseUp   => "mouse.up",
        SyriVanMessageType.MouseWheel => "mouse.wheel",
        _ => kind.ToString()
    };

    private static string MouseButtonString(SyriVan.Shared.Network.MouseButton b) => b switch
    {
        SyriVan.Shared.Network.MouseButton.Right  => "right",
        SyriVan.Shared.Network.MouseButton.Middle => "middle",
        _ => "left"
    };

    public void Dispose()
    {
        if (_wired != null)
        {
            _wired.OnMouseEvent      -= HandleMouse;
            _wired.OnKeyboardEventEx -= HandleKeyboard;
            _wired.OnPeerCountChanged -= HandlePeerCount;
            _wired = null;
        }
    }
}
