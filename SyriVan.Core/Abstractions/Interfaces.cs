using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SyriVan.Shared.Models;
using SyriVan.Shared.Protocol;

namespace SyriVan.Core.Abstractions;

public interface IScreenCapture : System.IDisposable
{
    int ScreenWidth { get; }
    int ScreenHeight { get; }

    event System.Action<string>? OnLog;

    /// <summary>
    /// Returns false when setup fails. The default index 0 selects the first monitor.
    /// </summary>
    bool Initialize(int monitorIndex = 0);

    /// <summary>
    /// Keys are tile coordinates. Both the returned map and each tile's bytes may be null.
    /// </summary>
    Dictionary<(int x, int y), byte[]?>? TryExtractTilesForRetransmit(
        IEnumerable<(int x, int y)> tiles);
}

public interface IClipboardProvider
{
    event System.Action<string>? OnLog;
    string? Read();
    bool Write(string text);
}

public interface IHardwareFingerprint
{
    string GetMachineFingerprint();
    string GetMachineName();
    string GetOsDescription();
}

public interface IMonitorEnumerator
{
    List<MonitorInfo> GetMonitors();
}

public interface IThemeProvider
{
    AppTheme CurrentTheme { get; }
    event System.Action<AppTheme>? ThemeChanged;
}

public interface IAutoStart
{
    bool IsEnabled();
    void Enable();
    void Disable();
}

public interface IAudioCaptureSource : System.IDisposable
{
    int SampleRate { get; }
    int Channels { get; }
    int FrameSize { get; }
    event System.Action<string>? OnLog;
    /// <summary>
    /// Frames carry 16-bit PCM samples whose layout follows SampleRate, Channels and FrameSize.
    /// </summary>
    event System.Action<System.ReadOnlyMemory<short>>? OnPcmFrame;
    bool Initialize();
    void Start();
    void Stop();
}

/// <summary>本机存储的设备令牌 CRUD。</summary>
public interface IDeviceTokenStore
{
    void SaveDeviceToken(string deviceTokenKey, string deviceToken);
    string? LoadDeviceToken(string deviceTokenKey);
    void DeleteDeviceToken(string deviceTokenKey);
}

public interface IHeartbeatSigner
{
    bool HasKey { get; }
    string? PublicKeyPem { get; }
    byte[] Sign(byte[] payload);
}

public interface ITokenStore
{
    /// <summary>
    /// TokenPersistence passes the same scope to Protect and Unprotect, so data is read back under
    /// the scope it was saved with.
    /// </summary>
    byte[] Protect(byte[] plaintext, string scope);
    byte[] Unprotect(byte[] ciphertext, string scope);
}

/// <summary>
/// 无人值守解锁的硬件证明入口。
/// </summary>
public interface IUnattendedAttestor
{
    Task<AttestResult> AttestAsync(string reasonForUser, CancellationToken ct = default);
}

/// <summary>
/// A screen source that hands out the tiles changed since its last call, as BGRX bytes (4 per pixel, rows of
/// the tile's own width; edge tiles are clipped to the screen).
/// </summary>
public interface ITileFrameSource : System.IDisposable
{
    int ScreenWidth { get; }
    int ScreenHeight { get; }

    event System.Action<string>? OnLog;

    bool Initialize(int monitorIndex = 0);

    /// <summary>
    /// Keys are tile column and row. forceFullFrame returns every tile.
    /// </summary>
    Dictionary<(int col, int row), byte[]> CaptureFrame(int tileSide, bool forceFullFrame, int timeoutMs);

    IReadOnlyList<MonitorDescriptor> EnumerateMonitors();

    bool SwitchMonitor(int monitorIndex);
}

/// <summary>
/// Injects remote input into the local session.
/// </summary>
public interface IInputInjector
{
    event System.Action<string>? OnLog;
    void InjectMouseEvent(MouseEventMessage message);
    void InjectKeyboardEvent(KeyboardEventMessage message);
    /// <summary>Releases every key and button this injector still holds down.</summary>
    void ReleaseAll();
}
