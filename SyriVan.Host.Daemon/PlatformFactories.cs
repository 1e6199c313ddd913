using SyriVan.Client.Services;
using SyriVan.Core.Abstractions;
using SyriVan.Core.Auth;
using SyriVan.Platform.Linux.Audio;
using SyriVan.Platform.Linux.Capture;
using SyriVan.Platform.Linux.Clipboard;
using SyriVan.Platform.Linux.Input;
using SyriVan.Platform.Windows.Attestation;
using SyriVan.Platform.Windows.Storage;

namespace SyriVan.Host.Daemon;

/// <summary>
/// Picks this OS's implementation of each platform part; null where the OS has none in this build.
/// Linux: X11 capture (wlroots in a Wayland-only session), XRandR/Xinerama monitors, xclip clipboard,
/// XTest input, PulseAudio capture. Windows: DPAPI device-token store, TPM attestor.
/// </summary>
internal static class PlatformFactories
{
    /// <summary>The store protecting the user's sign-in, the same one the client daemon uses.</summary>
    public static ITokenStore ResolveTokenStore() =>
        OperatingSystem.IsWindows() ? new DpapiTokenStore() : new NullTokenStore();

    public static IDeviceTokenStore? ResolveDeviceTokenStore() =>
        OperatingSystem.IsWindows() ? new DpapiDeviceTokenStore() : null;

    public static IUnattendedAttestor? ResolveAttestor(bool onMachineWideUnderSystem) =>
        OperatingSystem.IsWindows() ? new WindowsTpmAttestor(machineWide: onMachineWideUnderSystem) : null;

    /// <summary>WMI identifiers where Windows has them; the network adapters' address on every OS.</summary>
    public static IHardwareFingerprint ResolveFingerprint() => new HardwareFingerprintService();

    public static ITileFrameSource? ResolveCapture()
    {
        if (!OperatingSystem.IsLinux()) return null;
        var waylandOnly = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
                          && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
        return waylandOnly ? new WlrootsScreenCopyCapture() : new X11ShmCapture();
    }

    public static IMonitorEnumerator? ResolveMonitorEnumerator() =>
        OperatingSystem.IsLinux() ? new X11MonitorEnumerator() : null;

    public static IClipboardProvider? ResolveClipboard() =>
        OperatingSystem.IsLinux() ? new XdgClipboardProvider() : null;

    public static IInputInjector? ResolveInjector() =>
        OperatingSystem.IsLinux() ? new X11InputInjector() : null;

    public static IAudioCaptureSource? ResolveAudioSource() =>
        OperatingSystem.IsLinux() ? new PulseAudioCaptureSource() : null;
}
