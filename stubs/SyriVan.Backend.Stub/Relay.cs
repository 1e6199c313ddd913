// Stands in for the product's backend API and signaling relay, which are not in the repository.
// The relay: JSON text frames {Type, SessionId, Payload} as SignalingClient sends them. A peer
// authenticates with a session JWT (or a user token, which registers and joins nothing), the host
// registers its session id + PIN, the client joins with the same, candidates are passed to the
// other peer, PunchReady sends both peers PunchNow with the other's endpoints, and a peer that
// leaves ends the session for the other.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SyriVan.Shared.Protocol;
using SyriVan.Shared.Signaling;

namespace SyriVan.Backend.Stub;

public sealed class Relay(StubState state)
{
    private sealed class Peer(WebSocket ws)
    {
        public readonly WebSocket Ws = ws;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public SessionClaims? Claims;
        public Room? Room;
        public CandidateInfo[] Candidates = [];
    }

    private sealed class Room(string sessionId, string pin, Peer host)
    {
        public readonly string SessionId = sessionId, Pin = pin;
        public readonly Peer Host = host;
        public Peer? Client;
    }

    private readonly Dictionary<string, Room> _rooms = new();

    public async Task HandleAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var peer = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
        var clean = false;
        var buffer = new byte[64 * 1024];
        try
        {
            while (peer.Ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await peer.Ws.ReceiveAsync(buffer, ctx.RequestAborted);
                    ms.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    clean = true;
                    await peer.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                Message? msg;
                try { msg = JsonSerializer.Deserialize<Message>(ms.ToArray()); }
                catch (JsonException) { continue; }
                if (msg is not null) await HandleMessageAsync(peer, msg);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        await LeaveAsync(peer, clean);
    }

    private async Task HandleMessageAsync(Peer peer, Message msg)
    {
        switch (msg.Type)
        {
            case MessageType.Authenticate:
                var token = Read<AuthenticateMessage>(msg)?.Token ?? "";
                peer.Claims = SessionJwt.Validate(state.JwtKey, token);
                bool ok;
                lock (state.Gate) ok = peer.Claims is not null || state.UserOf(token) is not null;
                await SendAsync(peer, ok ? MessageType.AuthenticationSuccess : MessageType.AuthenticationFailed,
                    null, ok ? null : new SessionResponseMessage { Error = "invalid or expired token" });
                break;
            case MessageType.RegisterSession:
                var reg = Read<RegisterSessionMessage>(msg);
                if (reg is null || peer.Claims is not { Role: "host" } hc || hc.Sid != reg.SessionId || hc.Pin != reg.Pin)
                {
                    await ErrorAsync(peer, "token does not grant this session");
                    break;
                }
                lock (_rooms) _rooms[reg.SessionId] = peer.Room = new Room(reg.SessionId, reg.Pin, peer);
                await SendAsync(peer, MessageType.SessionRegistered, reg.SessionId, null);
                break;
            case MessageType.JoinSession:
                var join = Read<JoinSessionMessage>(msg);
                Room? room = null;
                lock (_rooms)
                {
                    if (join is not null && peer.Claims is { Role: "client" } cc && cc.Sid == join.SessionId && cc.Pin == join.Pin
                        && _rooms.TryGetValue(join.SessionId, out room) && room.Pin == join.Pin)
                    {
                        room.Client = peer;
                        peer.Room = room;
                    }
                    else room = null;
                }
                if (room is null)
                {
                    await ErrorAsync(peer, "unknown session or wrong PIN");
                    break;
                }
                await SendAsync(peer, MessageType.SessionJoined, room.SessionId, null);
                await SendAsync(room.Host, MessageType.PeerReady, room.SessionId, null);
                break;
            case MessageType.IceCandidate:
                peer.Candidates = Read<CandidatesPayload>(msg)?.Candidates ?? [];
                if (Other(peer) is { } other)
                    await SendAsync(other, MessageType.IceCandidate, peer.Room!.SessionId, new CandidatesPayload { Candidates = peer.Candidates });
                break;
            case MessageType.PunchReady:
                if (Other(peer) is not { } mate)
                {
                    await ErrorAsync(peer, "no peer in this session");
                    break;
                }
                await SendAsync(peer, MessageType.PunchNow, peer.Room!.SessionId, new PunchNowMessage { Endpoints = Endpoints(mate) });
                await SendAsync(mate, MessageType.PunchNow, peer.Room.SessionId, new PunchNowMessage { Endpoints = Endpoints(peer) });
                break;
            case MessageType.Ping:
                // A host is online while its relay connection lives.
                if (peer.Claims is { Role: "host" } pc)
                    lock (state.Gate) foreach (var h in state.Hosts.Where(h => h.SessionId == pc.Sid)) h.LastSeen = DateTimeOffset.UtcNow;
                await SendAsync(peer, MessageType.Pong, null, null);
                break;
        }
    }

    /// <summary>The other peer tells this one's end apart: Success = it closed the socket itself.</summary>
    private async Task LeaveAsync(Peer peer, bool clean)
    {
        Peer? other;
        lock (_rooms)
        {
            other = Other(peer);
            if (peer.Room is { } room)
            {
                if (room.Host == peer && _rooms.GetValueOrDefault(room.SessionId) == room) _rooms.Remove(room.SessionId);
                if (room.Client == peer) room.Client = null;
            }
        }
        if (other is not null)
            await SendAsync(other, MessageType.SessionEnd, peer.Room!.SessionId, new SessionResponseMessage { Success = clean });
    }

    private Peer? Other(Peer peer)
    {
        lock (_rooms) return peer.Room is not { } r ? null : r.Host == peer ? r.Client : r.Host;
    }

    private static string[] Endpoints(Peer p) => p.Candidates
        .Select(c => IPAddress.TryParse(c.Address, out var ip) ? new IPEndPoint(ip, c.Port).ToString() : $"{c.Address}:{c.Port}")
        .ToArray();

    private static T? Read<T>(Message msg) where T : class
    {
        try { return string.IsNullOrEmpty(msg.Payload) ? null : JsonSerializer.Deserialize<T>(msg.Payload); }
        catch (JsonException) { return null; }
    }

    private static Task ErrorAsync(Peer peer, string error) =>
        SendAsync(peer, MessageType.SessionError, peer.Room?.SessionId, new SessionResponseMessage { Error = error });

    private static async Task SendAsync(Peer peer, MessageType type, string? sessionId, object? payload)
    {
        var msg = new Message { Type = type, SessionId = sessionId, Payload = payload is null ? null : JsonSerializer.Serialize(payload) };
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(msg));
        await peer.SendLock.WaitAsync();
        try { await peer.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        finally { peer.SendLock.Release(); }
    }
}
