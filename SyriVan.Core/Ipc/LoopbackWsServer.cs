/*
 * Serves JSON-RPC 2.0 over a WebSocket on a loopback port. Start picks a free port, starts an
 * HttpListener, launches the accept loop and publishes the URL and a secret token through
 * EndpointFile. Each HTTP request must target /rpc/v1 as a WebSocket upgrade carrying the matching
 * token query value. Each accepted socket reads messages in turn and dispatches each one
 * concurrently to a registered handler. Replies and Notify broadcasts go through a per-connection
 * semaphore, so only one send runs at a time on a socket. Stop cancels the loops, stops the
 * listener and deletes the endpoint file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SyriVan.Core.Ipc
{
    public sealed class LoopbackWsServer : IDisposable
    {
        private readonly DaemonRole _role;
        private readonly string _token;
        private readonly HttpListener _listener;
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Lookups are ordinal, so method names are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, RpcHandler> _handlers = new(StringComparer.Ordinal);
        /// <summary>
        /// _sockets and _sendLocks share connection ids. Both entries are added when a socket is
        /// accepted and removed when its read loop ends.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, WebSocket> _sockets = new();
        private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _sendLocks = new();
        private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
        /// <summary>
        /// This stays 0 until Start, so Url shows port 0 before then.
        /// </summary>
        private int _port;

        public event Action<string>? OnLog;

        public int Port => _port;
        public string Url => $"ws://127.0.0.1:{_port}/rpc/v1";

        /// <summary>
        /// With no token given, a random 64-character hex token is generated.
        /// </summary>
        public LoopbackWsServer(DaemonRole role, string? token = null)
        {
            _role = role;
            _token = token ?? GenerateToken();
            _listener = new HttpListener();

            // Built-in handlers.
            Register("ping", (_, _) => Task.FromResult(JsonSerializer.SerializeToElement(new
            {
                pong = true,
                ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            })));
            // Uptime is measured from construction, not from Start.
            Register("getStatus", (_, _) => Task.FromResult(JsonSerializer.SerializeToElement(new
            {
                role = _role.ToString(),
                pid = Environment.ProcessId,
                protocolVersion = "1",
                uptimeSeconds = (DateTimeOffset.UtcNow - _startedAt).TotalSeconds,
            })));
        }

        /// <summary>
        /// A later registration under the same name replaces the earlier handler, including "ping"
        /// and "getStatus".
        /// </summary>
        public void Register(string method, RpcHandler handler) => _handlers[method] = handler;

        /// <summary>Start listening on a free loopback port and write the discovery file.</summary>
        public EndpointDescriptor Start()
        {
            _port = PickFreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            _listener.Start();
            _cts = new CancellationTokenSource();
            // The accept loop is not awaited. It ends when the token is cancelled or the listener
            // throws on Stop or Close.
            _ = AcceptLoopAsync(_cts.Token);

            var descriptor = new EndpointDescriptor(_role, Url, _token, Environment.ProcessId, "1");
            EndpointFile.Write(descriptor);
            Log($"IPC server listening on {Url}, endpoint file written.");
            return descriptor;
        }

        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }
            try { _listener.Stop(); } catch { }
            // The endpoint file is deleted even if cancelling or stopping threw.
            EndpointFile.Delete(_role);
            Log("IPC server stopped.");
        }

        public void Dispose()
        {
            Stop();
            _listener.Close();
            _cts?.Dispose();
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext httpCtx;
                try
                {
                    httpCtx = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }

                // Each request is handled without awaiting it, so one long-lived WebSocket does
                // not block later connections.
                _ = HandleHttpAsync(httpCtx, ct);
            }
        }

        private async Task HandleHttpAsync(HttpListenerContext httpCtx, CancellationToken ct)
        {
            try
            {
                if (!httpCtx.Request.IsWebSocketRequest || httpCtx.Request.Url?.AbsolutePath != "/rpc/v1")
                {
                    httpCtx.Response.StatusCode = 404;
                    httpCtx.Response.Close();
                    return;
                }

                // A missing token reads as null and fails the ordinal comparison, giving 401.
                var token = httpCtx.Request.QueryString["token"];
                if (!string.Equals(token, _token, StringComparison.Ordinal))
                {
                    var remote = httpCtx.Request.RemoteEndPoint?.ToString() ?? "unknown";
                    httpCtx.Response.StatusCode = 401;
                    httpCtx.Response.Close();
                    Log($"Rejected unauthorized IPC connection from {remote}.");
                    return;
                }

                var wsContext = await httpCtx.AcceptWebSocketAsync(subProtocol: null).ConfigureAwait(false);
                await HandleWebSocketAsync(wsContext.WebSocket, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"IPC connection error: {ex.Message}");
            }
        }

        private async Task HandleWebSocketAsync(WebSocket ws, CancellationToken ct)
        {
            var connId = Guid.NewGuid();
            _sockets[connId] = ws;
            _sendLocks[connId] = new SemaphoreSlim(1, 1);
            // This 16 KiB buffer is reused for every read on this connection. Longer messages are
            // assembled in ReceiveTextAsync.
            var buffer = new byte[16 * 1024];
            try
            {
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    var msg = await ReceiveTextAsync(ws, buffer, ct).ConfigureAwait(false);
                    if (msg is null) break;

                    // Requests are not awaited, so replies can go out in a different order than
                    // the requests came in. Clients match them by id.
                    _ = HandleRequestAsync(connId, ws, msg, ct);
                }
            }
            finally
            {
                // Removal comes before closing, so a Notify that starts afterwards no longer
                // targets this socket, and a pending reply finds no semaphore and is dropped.
                _sockets.TryRemove(connId, out _);
                if (_sendLocks.TryRemove(connId, out var sem)) sem.Dispose();
                try
                {
                    // A client's close frame leaves the socket in CloseReceived; it is answered too.
                    if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                }
                catch { }
                ws.Dispose();
            }
        }

        private async Task HandleRequestAsync(Guid connId, WebSocket ws, string msg, CancellationToken ct)
        {
            try
            {
                var responseJson = await DispatchAsync(msg, ct).ConfigureAwait(false);
                if (responseJson is null) return; // notification, no response
                await SendSerializedAsync(connId, ws, Encoding.UTF8.GetBytes(responseJson), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Log($"request handling failed: {ex.Message}");
            }
        }

        /// <summary>
        /// If the connection has already been removed, the bytes are silently discarded.
        /// </summary>
        private async Task SendSerializedAsync(Guid connId, WebSocket ws, byte[] bytes, CancellationToken ct)
        {
            // Serialize concurrent sends per connection — required because Send and Notify can overlap.
            var sem = _sendLocks.TryGetValue(connId, out var s) ? s : null;
            if (sem is null) return;
            await sem.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The state is checked after the lock is taken, because the socket may have closed
                // while this send was waiting.
                if (ws.State != WebSocketState.Open) return;
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
            }
            finally
            {
                try { sem.Release(); } catch { }
            }
        }

        /// <summary>
        /// The notification is serialized once and the same bytes go to every open socket. It has
        /// no id, following the JSON-RPC notification form. Sends are not awaited, so Notify
        /// returns before delivery.
        /// </summary>
        public void Notify(string method, object? @params = null)
        {
            if (_sockets.IsEmpty) return;
            var notification = JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                method,
                @params,
            });
            var bytes = Encoding.UTF8.GetBytes(notification);
            foreach (var (connId, ws) in _sockets)
            {
                if (ws.State == WebSocketState.Open)
                    _ = SendSerializedAsync(connId, ws, bytes, CancellationToken.None);
            }
        }

        /// <summary>
        /// Reads frames until EndOfMessage. For example a 40 KiB message takes at least three reads
        /// of up to 16 KiB. A Close frame returns null, which ends the connection loop. Frames of
        /// any other type are decoded as UTF-8 text.
        /// </summary>
        private async Task<string?> ReceiveTextAsync(WebSocket ws, byte[] buffer, CancellationToken ct)
        {
            using var ms = new MemoryStream();
            WebSocketReceiveResult res;
            do
            {
                res = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (res.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, res.Count);
            } while (!res.EndOfMessage);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Errors are answered with an error response even when the request had no id. A parse
        /// failure always gets a null id. Null comes back only when a handler succeeds for a
        /// request without an id.
        /// </summary>
        private async Task<string?> DispatchAsync(string raw, CancellationToken ct)
        {
            JsonRpcRequest? req;
            try
            {
                req = JsonSerializer.Deserialize<JsonRpcRequest>(raw);
            }
            catch
            {
                return JsonSerializer.Serialize(JsonRpcResponse.Fail(null, JsonRpcErrorCodes.ParseError, "invalid JSON"));
            }
            if (req is null || string.IsNullOrEmpty(req.Method))
                return JsonSerializer.Serialize(JsonRpcResponse.Fail(req?.Id, JsonRpcErrorCodes.InvalidRequest, "missing method"));

            Log($"rpc {req.Method} id={req.Id?.ToString() ?? "(notif)"}");

            if (!_handlers.TryGetValue(req.Method, out var handler))
                return JsonSerializer.Serialize(JsonRpcResponse.Fail(req.Id, JsonRpcErrorCodes.MethodNotFound, $"unknown method '{req.Method}'"));

            try
            {
                var result = await handler(req.Params, ct).ConfigureAwait(false);
                if (req.Id is null) return null; // notification, no response
                return JsonSerializer.Serialize(JsonRpcResponse.Ok(req.Id, result));
            }
            catch (Exception ex)
            {
                Log($"Handler '{req.Method}' threw: {ex.Message}");
                return JsonSerializer.Serialize(JsonRpcResponse.Fail(req.Id, JsonRpcErrorCodes.InternalError, ex.Message));
            }
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a free loopback port. The listener is stopped right
        /// away so HttpListener can bind that port.
        /// </summary>
        private static int PickFreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// 32 random bytes give a 64-character uppercase hex string.
        /// </summary>
        private static string GenerateToken()
        {
            Span<byte> bytes = stackalloc byte[32];
            RandomNumberGenerator.Fill(bytes);
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Messages are dropped when no OnLog subscriber is attached.
        /// </summary>
        private void Log(string msg) => OnLog?.Invoke(msg);
    }
}
