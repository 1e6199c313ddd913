using System;
using System.Threading.Tasks;
using SyriVan.Core.Auth;
using SyriVan.Core.Configuration;
using SyriVan.HostSupervision;
using SyriVan.Shared.Services;

namespace SyriVan.Host.Daemon;

/// <summary>
/// `--machine-enrol` — run by the elevated installer. Enrols this host's
/// Service-Mode identity (device token bound to the machine fingerprint)
/// so the SERVICE can host a connection with NO user logged on.
///
/// It borrows the attended device token persisted by the user-mode host
/// (environment variable first, then the device token store), presents it to
/// the back end and calls <c>/unattended/enrol-by-device</c> to pair+enrol in
/// one step. The resulting device token is saved to the machine-scope store.
///
/// Exit codes: 0 success, 1 enrol failed, 2 not paired yet, 3 no attestor,
/// 4 no hardware-fingerprint provider.
/// </summary>
internal static class MachineEnrolMain
{
    public const string FlagArg = "--machine-enrol";

    public static async Task RunAsync(string[] args)
    {
        Console.WriteLine("[machine-enrol] starting machine-bound enrol for Service-Mode...");

        // 1. Borrow the attended token.
        var userToken = Environment.GetEnvironmentVariable("SYRIVAN_USER_DEVICE_TOKEN");
        // The environment variable takes priority over the stored token; an empty value counts as
        // unset.
        if (string.IsNullOrEmpty(userToken))
            userToken = PlatformFactories.ResolveDeviceTokenStore()?.LoadDeviceToken("unattended-device-token");
        if (string.IsNullOrEmpty(userToken))
        {
            Console.WriteLine("[machine-enrol] host is not unattended-paired yet — pair it (attended) in the app first.");
            // Exit code 2 tells the installer the host needs attended pairing first, distinct from
            // an enrol failure.
            Environment.ExitCode = 2;
            return;
        }

        // 2. Machine-wide attestor + HW fingerprint.
        var machineAttestor = PlatformFactories.ResolveAttestor(
            onMachineWideUnderSystem: true);
        if (machineAttestor == null)
        {
            Console.WriteLine("[machine-enrol] no attestor available on this platform.");
            Environment.ExitCode = 3;
            return;
        }

        var fingerprint = PlatformFactories.ResolveFingerprint();
        if (fingerprint == null)
        {
            Console.WriteLine("[machine-enrol] no hardware-fingerprint provider on this platform.");
            Environment.ExitCode = 4;
            return;
        }

        // 3. Machine-scope store.
        var api = new SyriVanApiClient(BackendConfig.ApiBaseUrl, fingerprint.GetMachineFingerprint());
        api.SetAuthToken(userToken);

        var store = MachineDeviceTokenStore.Create(out var sealer);
        // Logs which sealer the store picked so the protection in use shows in installer output.
        Console.WriteLine($"[machine-enrol] machine token store sealer: {sealer}");

        // 4. The flow.
        var deviceName = HostRunModeDetector.ArgValue(args, "--device-name")
                         ?? Environment.MachineName;
        var result = await MachineEnrolment.EnrolAsync(
            api, machineAttestor, fingerprint, store,
            deviceTokenKey: "unattended-device-token",
            deviceName: deviceName);

        if (result.Success)
        {
            Console.WriteLine($"[machine-enrol] SUCCESS — {result.Message}");
            Console.WriteLine("[machine-enrol] The service will register the relay + heartbeat on its next start.");
            // Set explicitly so a success never inherits an earlier nonzero code.
            Environment.ExitCode = 0;
        }
        else
        {
            Console.WriteLine($"[machine-enrol] FAILED [{result.Reason}] — {result.Message}");
            Environment.ExitCode = 1;
        }
    }
}
