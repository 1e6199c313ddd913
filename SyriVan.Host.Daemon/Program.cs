using System.Runtime.InteropServices;
using SyriVan.Core.Auth;
using SyriVan.Core.Configuration;
using SyriVan.Core.Crypto;
using SyriVan.Core.Hardware;
using SyriVan.Core.Ipc;
using SyriVan.Core.Session;
using SyriVan.Host.AgentTransport;
using SyriVan.Host.Service;
using SyriVan.HostSupervision;
using SyriVan.Shared.Network;
using SyriVan.Shared.Services;
using SyriVan.Shared.Telemetry;

namespace SyriVan.Host.Daemon;

/// <summary>
/// Start of the host daemon. <c>--machine-enrol</c> runs the installer's enrol command and exits with
/// its code. Otherwise the run mode decides:
///   Portable (default): the loopback RPC, <see cref="LiteNetHost"/> on UDP 9050 (or
///     SYRIVAN_HOST_PORT) streaming through <see cref="CoreHost"/>, and, with a stored sign-in, a relay
///     session whose id and PIN are printed for the user to hand to the viewer.
///   Agent (<c>--syrivan-mode agent --syrivan-nonce N</c>): the same streaming over the service's
///     control link, until the link ends.
/// Runs until SIGINT/SIGTERM.
/// </summary>
internal static class Program
{
    private const string PortEnvVar = "SYRIVAN_HOST_PORT";
    /// <summary>The client daemon keeps the user's sign-in under this scope; the host reads it.</summary>
    private const string AuthScope = "auth";

    public static async Task<int> Main(string[] args)
    {
        if (args.Contains(MachineEnrolMain.FlagArg, StringComparer.OrdinalIgnoreCase))
        {
            await MachineEnrolMain.RunAsync(args);
            return Environment.ExitCode;
        }

        using var stop = new CancellationTokenSource();
        void OnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            stop.Cancel();
        }
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

        return HostRunModeDetector.Detect(args) == HostRunMode.Agent
            ? await RunAgentAsync(args, stop.Token)
            : await RunPortableAsync(stop.Token);
    }

    private static async Task<int> RunPortableAsync(CancellationToken stop)
    {
        var persistence = new TokenPersistence(PlatformFactories.ResolveTokenStore());
        var authToken = persistence.Load(AuthScope);
        var fingerprint = new CachedHardwareFingerprint(PlatformFactories.ResolveFingerprint(), persistence);
        var api = new SyriVanApiClient(BackendConfig.ApiBaseUrl, fingerprint.GetMachineFingerprint());
        if (!string.IsNullOrEmpty(authToken)) api.SetAuthToken(authToken);
        ConnectionTelemetryReporter.Instance = new ConnectionTelemetryReporter(BackendConfig.ApiBaseUrl);

        var capture = PlatformFactories.ResolveCapture();
        var monitors = PlatformFactories.ResolveMonitorEnumerator();
        var clipboard = PlatformFactories.ResolveClipboard();
        var injector = PlatformFactories.ResolveInjector();
        var audio = PlatformFactories.ResolveAudioSource();

        // Every handler is registered before Start: the server's table is not safe to change later.
        using var server = new LoopbackWsServer(DaemonRole.Host);
        server.OnLog += Log;
        LiteNetHost? host = null;
        using var audioRpc = audio is null ? null : new AudioRpc(server, () => host, audio);
        audioRpc?.Register();
        using var inputRpc = injector is null ? null : new InputDispatchRpc(server, () => host, injector, Log);
        inputRpc?.Register();
        if (monitors != null) new MonitorRpc(server, monitors).Register();
        using var networkRpc = new NetworkRpc(server, () => persistence.Load(AuthScope) ?? string.Empty);
        networkRpc.Register();
        new MessagesRpc(api).Register(server);
        server.Start();

        using var net = new LiteNetHost();
        net.OnLog += Log;
        var port = int.TryParse(Environment.GetEnvironmentVariable(PortEnvVar), out var p) ? p : SyriVanProtocol.DEFAULT_HOST_PORT;
        if (!await net.StartAsync(port))
        {
            Log($"[host] could not listen on UDP {port}");
            return 1;
        }
        host = net;
        audioRpc?.BindToHost(net);
        inputRpc?.BindToHost();
        using var core = new CoreHost(net, capture, clipboard, injector, Log);

        var deviceTokens = PlatformFactories.ResolveDeviceTokenStore();
        using var signer = deviceTokens is null ? null : new SoftwareEcdsaHeartbeatSigner(persistence);
        using var heartbeat = deviceTokens is null ? null : new SyriVan.Core.Unattended.UnattendedHeartbeatService(
            server, api, deviceTokens, () => ($@"{Environment.UserDomainName}\{Environment.UserName}", Environment.UserName), signer!, Log);
        heartbeat?.Start();

        // Answers the viewers' unattended attest requests: consent box, then the user-scope attestor's key; a
        // "pair completed" delivery stores the device token the heartbeat and --machine-enrol read. Windows only.
        var attestor = PlatformFactories.ResolveAttestor(onMachineWideUnderSystem: false);
        if (OperatingSystem.IsWindows() && attestor != null && deviceTokens != null)
        {
            new ServiceUnattendedAttest(attestor, fingerprint, deviceTokens, Log,
                onTokenStored: () => heartbeat?.TriggerImmediateBeat(),
                publishPending: pending => Log(pending is null
                    ? "[unattended-attest] consent dialog closed"
                    : $"[unattended-attest] consent pending: req#{pending.RequestId} by {pending.Requester} ({pending.DeviceName}) until {pending.ExpiresAtUtc:O}"))
            {
                HeartbeatSigner = signer
            }.BindToHost(net);
        }

        using var relay = string.IsNullOrEmpty(authToken) ? null : new RelaySession(api, net, port, authToken, Log);
        try
        {
            if (relay is null)
            {
                Console.WriteLine($"No sign-in stored: direct connections only, on UDP {port}. Sign in with the client app for a session id and PIN.");
            }
            else
            {
                var started = await relay.StartAsync(null, stop);
                Console.WriteLine(started.Success
                    ? $"Session ID: {started.SessionId}  PIN: {started.Pin}"
                    : $"Relay session failed ({started.Error}): direct connections only, on UDP {port}.");
            }
            await Task.Delay(Timeout.Infinite, stop);
        }
        catch (OperationCanceledException) { }
        Log("[host] stopping");
        return 0;
    }

    private static async Task<int> RunAgentAsync(string[] args, CancellationToken stop)
    {
        var nonce = HostRunModeDetector.ArgValue(args, HostRunModeDetector.NonceArg)
                    ?? Environment.GetEnvironmentVariable(HostRunModeDetector.NonceEnvVar);
        if (string.IsNullOrEmpty(nonce))
        {
            Log($"[agent] {HostRunModeDetector.NonceArg} is missing");
            return 2;
        }

        var capture = PlatformFactories.ResolveCapture();
        ChannelHostTransport? transport = null;
        CoreHost? core = null;
        // The channel carries no input and no clipboard: the service's side owns those.
        var result = await AgentControlLink.RunAsync(nonce, Environment.ProcessId, ct: stop, onConnected: channel =>
        {
            transport = new ChannelHostTransport(channel, stop);
            core = new CoreHost(transport, capture, null, null, Log);
        });
        core?.Dispose();
        if (transport != null) await transport.DisposeAsync();
        Log($"[agent] link ended: {result.Outcome} {result.Detail}");
        return result.IsHealthyExit ? 0 : 1;
    }

    private static void Log(string message) => Console.WriteLine(message);
}
