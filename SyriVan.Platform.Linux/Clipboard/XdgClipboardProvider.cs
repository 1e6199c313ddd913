using System.Diagnostics;
using System.Text;
using SyriVan.Core.Abstractions;

namespace SyriVan.Platform.Linux.Clipboard;

/// <summary>
/// Linux clipboard via subprocess-backed CLI tools.
/// wl-clipboard for Wayland-sessions (wl-copy/wl-paste), xclip for X11.
/// The user must have the binary installed — runtime-check at construction.
/// </summary>
public sealed class XdgClipboardProvider : IClipboardProvider
{
    public event Action<string>? OnLog;

    private readonly Backend _backend;

    public XdgClipboardProvider()
    {
        _backend = DetectBackend(out var reason);
        // Subscribers cannot attach before the constructor finishes, so this message never reaches
        // any handler.
        OnLog?.Invoke($"[clipboard] Linux backend = {_backend} ({reason})");
    }

    /// <summary>
    /// Detect which clipboard tool is available. Wayland-session with
    /// wl-clipboard takes precedence; otherwise fall back to X11 via xclip.
    /// </summary>
    private Backend DetectBackend(out string reason)
    {
        var waylandDisplay = Environment.GetEnvironmentVariable("WAYLAND_DISPLAY");
        var x11Display = Environment.GetEnvironmentVariable("DISPLAY");

        // Wayland is checked first, so a session that sets both WAYLAND_DISPLAY and DISPLAY uses
        // wl-clipboard when wl-paste is found.
        if (!string.IsNullOrEmpty(waylandDisplay) && IsCommandAvailable("wl-paste"))
        {
            reason = "WAYLAND_DISPLAY set + wl-paste available";
            return Backend.Wayland;
        }
        if (!string.IsNullOrEmpty(x11Display) && IsCommandAvailable("xclip"))
        {
            reason = "DISPLAY set + xclip available";
            return Backend.X11;
        }
        // With Backend.None, Read returns null and Write returns false without spawning anything.
        reason = "no clipboard backend (neither wl-clipboard nor xclip installed)";
        return Backend.None;
    }

    private static bool IsCommandAvailable(string cmd)
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/which", cmd)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            if (p is null) return false;
            // If the wait times out, reading ExitCode on a running process throws; the catch below
            // turns that into false.
            p.WaitForExit(2000);
            return p.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    public string? Read()
    {
        if (_backend == Backend.None) return null;
        try
        {
            var (tool, args) = _backend switch
            {
                Backend.Wayland => ("wl-paste", new[] { "--type", "text/plain", "--no-newline" }),
                Backend.X11 => ("xclip", new[] { "-selection", "clipboard", "-o" }),
                _ => (string.Empty, Array.Empty<string>()),
            };
            var psi = new ProcessStartInfo(tool)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);

            using var p = Process.Start(psi);
            if (p is null) return null;
            // Stdout is read to the end before waiting, so a large clipboard cannot fill the pipe
            // and stall the child.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(2000);
            // An empty clipboard and a failing tool both come back as null, so callers cannot tell
            // them apart.
            return p.ExitCode == 0 && !string.IsNullOrEmpty(output) ? output : null;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[clipboard] linux read failed: {ex.Message}");
            return null;
        }
    }

    public bool Write(string text)
    {
        // Empty text is still written; only null is refused.
        if (_backend == Backend.None || text is null) return false;
        try
        {
            var (tool, args) = _backend switch
            {
                Backend.Wayland => ("wl-copy", new[] { "--type", "text/plain" }),
                Backend.X11 => ("xclip", new[] { "-selection", "clipboard", "-i" }),
                _ => (string.Empty, Array.Empty<string>()),
            };
            var psi = new ProcessStartInfo(tool)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);

            using var p = Process.Start(psi);
            if (p is null) return false;

            p.StandardInput.Write(text);
            // Closing stdin signals end of input; without it the tool keeps waiting and the wait
            // below times out.
            p.StandardInput.Close();
            p.WaitForExit(2000);
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"[clipboard] linux write failed: {ex.Message}");
            return false;
        }
    }

    private enum Backend
    {
        None,
        Wayland,
        X11,
    }
}
