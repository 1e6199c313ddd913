using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SyriVan.Core.Ipc;
using SyriVan.Tests.Daemons.Harness;

namespace SyriVan.Tests.Core;

/// <summary>The loopback JSON-RPC server as a daemon runs it, found through its endpoint file as a UI finds it.</summary>
public class LoopbackWsServerTests
{
    [Fact]
    public async Task ClientFindsServerByEndpointFileAndGetsAnswersAndNotifications()
    {
        using var server = new LoopbackWsServer(DaemonRole.Host);
        server.Start();
        var path = EndpointFile.PathFor(DaemonRole.Host);
        // The file is read with the daemon's own JSON options, the way a UI reads it.
        var endpoint = JsonSerializer.Deserialize<EndpointDescriptor>(File.ReadAllText(path), DaemonProcess.EndpointJson)!;
        // The file carries the connection token, so only the owner may read or write it. Unix
        // modes are not checked on Windows.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));

        await using (var rpc = await RpcCaller.ConnectAsync(endpoint))
        {
            Assert.True((await rpc.CallAsync("ping")).GetProperty("pong").GetBoolean());
            var status = await rpc.CallAsync("getStatus");
            Assert.Equal("Host", status.GetProperty("role").GetString());
            Assert.Equal(Environment.ProcessId, status.GetProperty("pid").GetInt32());

            server.Notify("host.changed", new { n = 7 });
            Assert.Equal(7, (await rpc.WaitForAsync("host.changed"))[0].GetProperty("n").GetInt32());
        }

        server.Stop();
        // Stop removes the endpoint file, so no client later finds a server that is gone.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task WrongTokenUnknownMethodBadJsonAndThrowingHandlerGetTheirErrors()
    {
        using var server = new LoopbackWsServer(DaemonRole.Host);
        server.Register("boom", (_, _) => throw new InvalidOperationException("disk on fire"));
        var endpoint = server.Start();

        using var intruder = new ClientWebSocket();
        // Without CollectHttpResponseDetails, HttpStatusCode is not filled in after the failed
        // upgrade.
        intruder.Options.CollectHttpResponseDetails = true;
        // A wrong token is refused at the HTTP upgrade with 401, so no WebSocket is opened.
        await Assert.ThrowsAsync<WebSocketException>(() => intruder.ConnectAsync(new Uri(endpoint.Url + "?token=wrong"), default));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, intruder.HttpStatusCode);

        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"{endpoint.Url}?token={endpoint.Token}"), default);
        async Task<JsonElement> ErrorOf(string request)
        {
            await ws.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, default);
            var buffer = new byte[4096];
            // A single receive of up to 4096 bytes is taken as the whole reply. The wait is
            // bounded, so a missing reply fails instead of hanging.
            var res = await ws.ReceiveAsync(buffer, default).WaitAsync(RpcCaller.Wait);
            return JsonDocument.Parse(buffer.AsMemory(0, res.Count)).RootElement.GetProperty("error").Clone();
        }

        Assert.Equal(JsonRpcErrorCodes.MethodNotFound, (await ErrorOf("""{"jsonrpc":"2.0","id":1,"method":"nope"}""")).GetProperty("code").GetInt32());
        // Text that is not JSON at all still gets an error reply on the same socket.
        Assert.Equal(JsonRpcErrorCodes.ParseError, (await ErrorOf("{not json")).GetProperty("code").GetInt32());
        var thrown = await ErrorOf("""{"jsonrpc":"2.0","id":2,"method":"boom"}""");
        Assert.Equal(JsonRpcErrorCodes.InternalError, thrown.GetProperty("code").GetInt32());
        // The handler's exception message reaches the client unchanged.
        Assert.Equal("disk on fire", thrown.GetProperty("message").GetString());
    }
}
