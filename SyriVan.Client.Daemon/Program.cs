using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SyriVan.Client.Services;
using SyriVan.Core.Abstractions;
using SyriVan.Core.Auth;
using SyriVan.Core.Configuration;
using SyriVan.Core.Hardware;
using SyriVan.Core.Ipc;
using SyriVan.Core.Services;
using SyriVan.Platform.Linux.Clipboard;
using SyriVan.Shared.Services;
using SyriVan.Shared.Telemetry;

namespace SyriVan.Client.Daemon;

/// <summary>
/// Client daemon start: joins the API client and every RPC handler to the loopback server, writes
/// the endpoint file (<see cref="EndpointFile.PathFor"/> of <see cref="DaemonRole.Client"/>) and
/// runs until SIGINT or SIGTERM. The backend and relay come from SYRIVAN_API_BASE_URL and
/// SYRIVAN_SIGNALING_URL (<see cref="BackendConfig"/>).
/// </summary>
public static class Program
{
    public static async Task Main()
    {
        ITokenStore store = OperatingSystem.IsWindows() ? new DpapiTokenStore() : new NullTokenStore();
        var persistence = new TokenPersistence(store);
        var fingerprint = new CachedHardwareFingerprint(new HardwareFingerprintService(), persistence);
        var api = new SyriVanApiClient(BackendConfig.ApiBaseUrl, fingerprint.GetMachineFingerprint());
        ConnectionTelemetryReporter.Instance = new ConnectionTelemetryReporter(BackendConfig.ApiBaseUrl);

        using var server = new LoopbackWsServer(DaemonRole.Client);
        server.OnLog += msg => Console.WriteLine($"[ipc] {msg}");
        // Handlers are registered before Start: the server's handler table takes no writes
        // while requests run.
        var auth = new AuthRpc(api, persistence);
        auth.Register(server);
        auth.TryRestoreToken();
        using var monitor = new HostResponsivenessMonitor(server);
        using var sessions = new SessionRpc(server, api, () => auth.AuthToken ?? string.Empty,
            fingerprint.GetMachineFingerprint, ConnectionTelemetryReporter.CurrentPlatform());
        sessions.SetResponsivenessMonitor(monitor);
        sessions.Register();
        new InputRpc(server, sessions.GetClient, monitor).Register();
        new UnattendedClientRpc(server, api, persistence, () => sessions.ActiveClient, () => auth.LastKnownEmail).Register();
        new HostsRpc(api).Register(server);
        new FeedbackRpc(api).Register(server);
        new MessagesRpc(api).Register(server);
        using var network = new NetworkRpc(server, () => auth.AuthToken);
        network.Register();
        new FrameStreamRpc(server).Register();

        // Clipboard sync per session, joined to each new LiteNet client of that session; only
        // where a display gives a clipboard to sync.
        var clipboards = new ConcurrentDictionary<string, ClipboardSyncService>();
        if (OperatingSystem.IsLinux() && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            sessions.ClientReady += (sessionId, client) =>
            {
                var sync = new ClipboardSyncService(new XdgClipboardProvider(), client.SendClipboardEvent,
                    msg => Console.WriteLine($"[session:{sessionId}] {msg}"));
                client.OnClipboardEvent += sync.HandleRemoteEvent;
                if (clipboards.TryRemove(sessionId, out var old)) old.Dispose();
                clipboards[sessionId] = sync;
                sync.Start();
            };
        }

        var endpoint = server.Start();
        Console.WriteLine($"[daemon] client daemon on {endpoint.Url}, endpoint file {EndpointFile.PathFor(DaemonRole.Client)}, backend {BackendConfig.ApiBaseUrl}");

        var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<PosixSignalContext> onSignal = ctx =>
        {
            ctx.Cancel = true;
            stop.TrySetResult();
        };
        using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
        using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
        {
            await stop.Task;
        }
        Console.WriteLine("[daemon] stopping");
        foreach (var sync in clipboards.Values) sync.Dispose();
    }
}
