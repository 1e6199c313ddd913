/*
 * Keeps one WebSocket connection to a signaling relay, authenticates it with a JWT, and turns
 * relay messages into events for session setup and candidate exchange. ConnectAsync opens the
 * socket, starts a background receive loop, sends the Authenticate message and then starts a
 * periodic ping. Replies arrive later through the receive loop, which puts text frames back
 * together and hands each message to DispatchMessage, which raises the public events. Every
 * outgoing message, pings included, goes through SendAsync, which allows one send at a time.
 * TryCloseAsync tears down the timer, loop and socket, and the _closing flag it sets tells the
 * receive loop that its exit was expected.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SyriVan.Shared.Protocol;
namespace SyriVan.Shared.Signaling;
public sealed class SignalingClient : IDisposable
{
    public event Action<string>?                 OnLog;
    public event Action<string>?                 OnError;
    public event Action<CandidateInfo[]>? OnPeerCandidates;
    public event Action?                         OnPeerReady;
    public event Action<string, bool>? OnSessionEnded;
    public event Action<string[]>? OnPunchNow;
    /// <summary>
    /// Set to true when the relay confirms SessionRegistered or SessionJoined. It is cleared by
    /// TryCloseAsync and when the receive loop ends without a requested close.
    /// </summary>
    public bool IsRegistered { get; private set; }
    /// <summary>
    /// Returning true only means the socket opened and the Authenticate message was sent. Whether
    /// authentication succeeded is reported later by the receive loop, as a log line on success or
    /// through OnError on failure.
    /// </summary>
    public async Task<bool> ConnectAsync(
        string relayUrl,
        string jwtToken,
        CancellationToken ct = default)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SignalingClient));
        try
        {
            // A reconnect first closes and releases the previous socket, receive loop and token.
            await TryCloseAsync();
            // TryCloseAsync leaves _closing set to true, so it must be cleared here. Otherwise a
            // later unexpected drop of this new socket would not be reported as a lost connection.
            _closing     = false;
            _ws          = new ClientWebSocket();
            await _ws.ConnectAsync(new Uri(relayUrl), ct);
            OnLog?.Invoke($"Signaling: WS open to {relayUrl}");
            _receiveCts  = new CancellationTokenSource();
            // The loop starts before Authenticate is sent, so the relay's reply is read as soon as
            // it arrives.
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token));
            var auth = new Message
            {
                Type    = MessageType.Authenticate,
                Payload = JsonSerializer.Serialize(new AuthenticateMessage { Token = jwtToken })
            };
            await SendAsync(auth, ct);
            StartPingLoop();
            return true;
        }
        catch (Exception ex)
        {
            OnError?.Invoke($"Signaling connect failed: {ex.Message}");
            // TryCloseAsync sets _closing before it cancels the loop, so a failed connect raises a
            // single OnError and not a second "connection lost" error.
            await TryCloseAsync();
            return false;
        }
    }
    /// <summary>
    /// The session id goes both in the envelope and in the serialized payload. RegisterHostAsync
    /// and JoinClientAsync differ only in message type and payload class.
    /// </summary>
    public Task RegisterHostAsync(string sessionId, string pin, CancellationToken ct = default)
    {
        var msg = new Message
        {
            Type      = MessageType.RegisterSession,
            SessionId = sessionId,
            Payload   = JsonSerializer.Serialize(new RegisterSessionMessage { SessionId = sessionId, Pin = pin })
        };
        return SendAsync(msg, ct);
    }
    public Task JoinClientAsync(string sessionId, string pin, CancellationToken ct = default)
    {
        var msg = new Message
        {
            Type      = MessageType.JoinSession,
            SessionId = sessionId,
            Payload   = JsonSerializer.Serialize(new JoinSessionMessage { SessionId = sessionId, Pin = pin })
        };
        return SendAsync(msg, ct);
    }
    public Task SendCandidatesAsync(
        IReadOnlyList<CandidateInfo> candidates,
        CancellationToken ct = default)
    {
        // An empty list sends nothing at all, not an empty candidates message.
        if (candidates.Count == 0) return Task.CompletedTask;
        var payload = new CandidatesPayload { Candidates = new CandidateInfo[candidates.Count] };
        for (int i = 0; i < candidates.Count; i++) payload.Candidates[i] = candidates[i];
        var msg = new Message
        {
            Type    = MessageType.IceCandidate,
            Payload = JsonSerializer.Serialize(payload)
        };
        return SendAsync(msg, ct);
    }
    public Task SendPunchReadyAsync(string sessionId, CancellationToken ct = default)
    {
        var msg = new Message
        {
            Type      = MessageType.PunchReady,
            SessionId = sessionId,
            Payload   = JsonSerializer.Serialize(new PunchReadyMessage { SessionId = sessionId })
        };
        return SendAsync(msg, ct);
    }
    /// <summary>
    /// This throws InvalidOperationException when the socket is missing or not Open, so callers
    /// must connect first. ClientWebSocket supports only one send at a time, so the semaphore
    /// serializes sends from callers and from the ping timer.
    /// </summary>
    private async Task SendAsync(Message msg, CancellationToken ct)
    {
        if (_ws is not { State: WebSocketState.Open })
            throw new InvalidOperationException("Signaling WS not open");
        var json = JsonSerializer.Serialize(msg);
        var bytes = Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync(ct);
        try
        {
            await _ws.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                endOfMessage: true,
                cancellationToken: ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // One 64 KB buffer is reused for every receive. A text message that does not fit in one
        // receive comes back with EndOfMessage false and is gathered in the MemoryStream below.
        var buffer = new byte[64 * 1024];
        try
        {
            while (_ws is { State: WebSocketState.Open } && !ct.IsCancellationRequested)
            {
                WebSocketReceiveResult result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    OnLog?.Invoke($"Signaling: WS closed by peer ({result.CloseStatus}: {result.CloseStatusDescription})");
                    return;
                }
                // Binary frames are dropped without a log line.
                if (result.MessageType != WebSocketMessageType.Text) continue;
                string chunk;
                if (result.EndOfMessage)
                {
                    chunk = Encoding.UTF8.GetString(buffer, 0, result.Count);
                }
                else
                {
                    // The stream starts at twice the first chunk's size. GetBuffer returns the
                    // underlying array without a copy, so the read below is bounded by ms.Length
                    // and not by the array length.
                    using var ms = new MemoryStream(result.Count * 2);
                    ms.Write(buffer, 0, result.Count);
                    while (!result.EndOfMessage && _ws.State == WebSocketState.Open)
                    {
                        result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        if (result.MessageType != WebSocketMessageType.Text) break;
                        ms.Write(buffer, 0, result.Count);
                    }
                    chunk = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                }
                DispatchMessage(chunk);
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
        catch (WebSocketException wex)
        {
            OnLog?.Invoke($"Signaling WS error: {wex.WebSocketErrorCode} / {wex.Message}");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"Signaling receive loop crashed: {ex.Message}");
        }
        finally
        {
            OnLog?.Invoke("Signaling: receive loop exit");
            // An exit caused by TryCloseAsync or by cancellation is expected and stays silent. Any
            // other exit, such as a peer Close frame or a socket error, clears IsRegistered and
            // raises OnError so the owner can reconnect.
            if (!_closing && !ct.IsCancellationRequested)
            {
                IsRegistered = false;
                OnError?.Invoke("Signaling: relay connection lost (receive loop ended)");
            }
        }
    }
    private void DispatchMessage(string jsonText)
    {
        Message? msg;
        // Malformed JSON is reported and skipped, so the loop keeps running. A literal null
        // deserializes to null and is dropped quietly.
        try { msg = JsonSerializer.Deserialize<Message>(jsonText); }
        catch (JsonException jex)
        {
            OnError?.Invoke($"Signaling: malformed JSON from relay: {jex.Message}");
            return;
        }
        if (msg is null) return;
        switch (msg.Type)
        {
            case MessageType.AuthenticationSuccess:
                OnLog?.Invoke("Signaling: authenticated");
                break;
            case MessageType.AuthenticationFailed:
                OnError?.Invoke($"Signaling: authentication failed ({ExtractErrorText(msg.Payload)})");
                break;
            case MessageType.SessionRegistered:
                IsRegistered = true;
                OnLog?.Invoke($"Signaling: session {msg.SessionId} registered (host)");
                break;
            case MessageType.SessionJoined:
                // The join confirmation also means the host is present, so OnPeerReady fires here.
                // The host side waits for a separate PeerReady message instead.
                IsRegistered = true;
                OnLog?.Invoke($"Signaling: session {msg.SessionId} joined (client) → peer ready");
                OnPeerReady?.Invoke();
                break;
            case MessageType.PeerReady:
                OnPeerReady?.Invoke();
                break;
            case MessageType.IceCandidate:
                HandleCandidatesPayload(msg.Payload!);
                break;
            case MessageType.PunchNow:
                HandlePunchNowPayload(msg.Payload!);
                break;
            case MessageType.SessionError:
                OnError?.Invoke($"Signaling: session error ({ExtractErrorText(msg.Payload)})");
                break;
            case MessageType.SessionEnd:
                // A SessionEnd counts as deliberate only when its payload parses with Success
                // true. An empty payload, one that does not parse, or Success false all give
                // false.
                bool deliberate = false;
                try
                {
                    if (!string.IsNullOrWhiteSpace(msg.Payload))
                    {
                        var end = JsonSerializer.Deserialize<SessionResponseMessage>(msg.Payload!);
                        if (end is not null) deliberate = end.Success;
                    }
                }
                catch { deliberate = false; }
                OnLog?.Invoke($"Signaling: session {msg.SessionId} ended by relay (deliberate={deliberate})");
                OnSessionEnded?.Invoke(msg.SessionId!, deliberate);
                break;
            case MessageType.Pong:
                break;
            default:
                OnLog?.Invoke($"Signaling: ignoring message type {msg.Type}");
                break;
        }
    }
    private void HandleCandidatesPayload(string rawPayload)
    {
        if (string.IsNullOrWhiteSpace(rawPayload)) return;
        try
        {
            var payload = JsonSerializer.Deserialize<CandidatesPayload>(rawPayload);
            // A missing or empty candidates array raises no event.
            if (payload?.Candidates is { Length: > 0 } candidates)
            {
                OnLog?.Invoke($"Signaling: received {candidates.Length} peer candidate(s)");
                OnPeerCandidates?.Invoke(candidates);
            }
        }
        catch (JsonException jex)
        {
            OnError?.Invoke($"Signaling: malformed IceCandidate payload: {jex.Message}");
        }
    }
    private void HandlePunchNowPayload(string rawPayload)
    {
        // Unlike candidates, an empty PunchNow still raises OnPunchNow with an empty array, so the
        // listener is always told to start punching.
        if (string.IsNullOrWhiteSpace(rawPayload))
        {
            OnLog?.Invoke("Signaling: PunchNow with empty payload");
            OnPunchNow?.Invoke(Array.Empty<string>());
            return;
        }
        try
        {
            var payload = JsonSerializer.Deserialize<PunchNowMessage>(rawPayload);
            var endpoints = payload?.Endpoints ?? Array.Empty<string>();
            OnLog?.Invoke($"Signaling: PunchNow with {endpoints.Length} peer endpoint(s)");
            OnPunchNow?.Invoke(endpoints);
        }
        catch (JsonException jex)
        {
            OnError?.Invoke($"Signaling: malformed PunchNow payload: {jex.Message}");
        }
    }
    /// <summary>
    /// For example, a payload of {"error":"bad pin"} returns "bad pin". A payload that is not JSON,
    /// has no "error" property, or whose "error" is not a string is returned as is, because
    /// GetString throws in that last case and the catch falls through.
    /// </summary>
    private static string ExtractErrorText(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return "(no details)";
        try
        {
            using var doc = JsonDocument.Parse(payload!);
            if (doc.RootElement.TryGetProperty("error", out var errProp))
                return errProp.GetString() ?? payload!;
        }
        catch { }
        return payload!;
    }
    public async Task DisconnectAsync()
    {
        await TryCloseAsync();
    }
    private void StartPingLoop()
    {
        _pingTimer?.Dispose();
        // The callback first fires one PingInterval (60 s) after start and then every interval
        // after that. A failed ping is swallowed because the receive loop already detects a dead
        // socket.
        _pingTimer = new Timer(async _ =>
        {
            try
            {
                if (_ws is not { State: WebSocketState.Open }) return;
                var ping = new Message { Type = MessageType.Ping };
                await SendAsync(ping, CancellationToken.None).ConfigureAwait(false);
            }
            catch { /* relay will close WS if it really went away */ }
        }, null, PingInterval, PingInterval);
    }
    /// <summary>
    /// The steps run in order: mark closing, stop pings, cancel the receive token, try a normal
    /// close with a 2 s limit, dispose the socket, wait for the loop to finish, then dispose its
    /// token source. When nothing is open, the call only resets the flags and fields.
    /// </summary>
    private async Task TryCloseAsync()
    {
        _closing = true;
        _pingTimer?.Dispose();
        _pingTimer = null;
        _receiveCts?.Cancel();
        if (_ws is not null)
        {
            try
            {
                if (_ws.State == WebSocketState.Open)
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "client disconnect", cts.Token);
                }
            }
            catch { }
            _ws.Dispose();
            _ws = null;
        }
        if (_receiveLoop is not null)
        {
            try { await _receiveLoop.ConfigureAwait(false); } catch { }
            _receiveLoop = null;
        }
        _receiveCts?.Dispose();
        _receiveCts = null;
        IsRegistered = false;
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        TryCloseAsync();
        _sendLock.Dispose();
    }
    private ClientWebSocket? _ws;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveLoop;
    /// <summary>
    /// Volatile because it is written on the caller's thread and read in the receive loop's finally
    /// block on another thread.
    /// </summary>
    private volatile bool _closing;
    private volatile bool _disposed;
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(60);
    private Timer? _pingTimer;
}
