using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using SyriVan.Core.Ipc;

namespace SyriVan.Tests.Daemons.Harness;

/// <summary>
/// A JSON-RPC caller on a daemon's loopback WebSocket, as a UI is: sends requests and keeps every
/// notification pushed to it since it connected.
/// </summary>
public sealed class RpcCaller : IAsyncDisposable
{
    /// <summary>
    /// Bounds each call's reply and each WaitForAsync as a whole, not per round.
    /// </summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly List<(string Method, JsonElement Params)> _notifications = new();
    /// <summary>
    /// Replaced on every notification. A waiter takes the current one under the same lock as its
    /// scan, so a notification that lands between the scan and the wait still completes the task it
    /// holds.
    /// </summary>
    private TaskCompletionSource _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task _receiveLoop = Task.CompletedTask;
    private int _nextId;

    public static async Task<RpcCaller> ConnectAsync(EndpointDescriptor endpoint)
    {
        var caller = new RpcCaller();
        await caller._ws.ConnectAsync(new Uri($"{endpoint.Url}?token={endpoint.Token}"), CancellationToken.None);
        caller._receiveLoop = caller.ReceiveLoopAsync();
        return caller;
    }

    /// <summary>The call's result; a JSON-RPC error throws <see cref="InvalidOperationException"/>.</summary>
    public async Task<JsonElement> CallAsync(string method, object? @params = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Registered before the send, so a reply that comes back at once finds its entry.
        var reply = _pending[id] = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { jsonrpc = "2.0", id, method, @params });
        // ClientWebSocket allows only one send at a time, so concurrent calls queue here.
        await _sendLock.WaitAsync();
        try { await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { _sendLock.Release(); }
        return await reply.Task.WaitAsync(Wait);
    }

    /// <summary>How many notifications arrived so far; pass it as <c>since</c> to wait only for later ones.</summary>
    public int Received { get { lock (_notifications) return _notifications.Count; } }

    /// <summary>How many notifications of <paramref name="method"/> arrived after the first <paramref name="since"/>.</summary>
    public int Count(string method, int since)
    {
        lock (_notifications) return _notifications.Skip(since).Count(n => n.Method == method);
    }

    /// <summary>
    /// The first <paramref name="count"/> notifications of <paramref name="method"/> that match,
    /// among those after the first <paramref name="since"/>, waiting for them.
    /// </summary>
    public async Task<List<JsonElement>> WaitForAsync(string method, Func<JsonElement, bool>? match = null, int count = 1, int since = 0)
    {
        var deadline = DateTime.UtcNow + Wait;
        while (true)
        {
            Task arrived;
            lock (_notifications)
            {
                var found = _notifications.Skip(since).Where(n => n.Method == method && (match is null || match(n.Params)))
                    .Select(n => n.Params).Take(count).ToList();
                if (found.Count == count) return found;
                // Taken inside the lock together with the scan; any later notification completes
                // this very task.
                arrived = _arrived.Task;
            }
            var left = deadline - DateTime.UtcNow;
            // The deadline is fixed before the loop, so a stream of unrelated notifications cannot
            // stretch the wait past Wait.
            if (left <= TimeSpan.Zero || await Task.WhenAny(arrived, Task.Delay(left)) != arrived)
                throw new TimeoutException($"fewer than {count} '{method}' notification(s) within {Wait.TotalSeconds} s");
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                // One message can span several frames; they are joined until EndOfMessage.
                using var message = new MemoryStream();
                WebSocketReceiveResult res;
                do
                {
                    res = await _ws.ReceiveAsync(buffer, CancellationToken.None);
                    // A Close frame ends the loop; the finally block still fails the calls left
                    // pending.
                    if (res.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, res.Count);
                } while (!res.EndOfMessage);
                // Clone makes the element independent of the parsed document.
                Dispatch(JsonDocument.Parse(message.ToArray()).RootElement.Clone());
            }
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
        finally
        {
            // Calls still waiting fail now rather than running into their 15 s timeout.
            foreach (var reply in _pending.Values) reply.TrySetException(new WebSocketException("connection closed"));
        }
    }

    private void Dispatch(JsonElement msg)
    {
        // A numeric id that matches a pending call is a reply. Anything else is handled as a
        // notification if it has a method.
        if (msg.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && _pending.TryRemove(idEl.GetInt32(), out var reply))
        {
            if (msg.TryGetProperty("error", out var error))
                reply.TrySetException(new InvalidOperationException(error.GetRawText()));
            else
                reply.TrySetResult(msg.GetProperty("result"));
            return;
        }
        // A reply whose call is no longer pending has no method and is dropped here.
        if (!msg.TryGetProperty("method", out var method)) return;
        TaskCompletionSource arrived;
        lock (_notifications)
        {
            // Missing params are stored as a default JsonElement, so a match function must cope
            // with that.
            _notifications.Add((method.GetString()!, msg.TryGetProperty("params", out var p) ? p : default));
            arrived = _arrived;
            _arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // Completed outside the lock; continuations run asynchronously, so no waiter runs inside
        // the receive loop.
        arrived.TrySetResult();
    }

    public async ValueTask DisposeAsync()
    {
        // The close handshake is bounded to 2 s, and any failure is ignored because the socket is
        // disposed next anyway.
        try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2)); }
        catch { }
        _ws.Dispose();
        // Disposing the socket ends the receive loop, and awaiting it guarantees pending calls
        // have been failed before this returns.
        await _receiveLoop;
    }
}
