using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SyriVan.Core.Abstractions;
using SyriVan.Platform.Linux.Capture;

namespace SyriVan.Platform.Linux.Audio;

/// <summary>
/// Linux desktop-audio capture via the <c>parec</c> CLI tool, recording the
/// monitor of the default sink (what the speakers play) from PulseAudio or
/// PipeWire's pulse server.
///
/// parec writes raw s16le, 48 kHz stereo to stdout; the reader thread cuts it
/// into 20 ms frames of 960 samples per channel, the one size the Opus encoder
/// accepts.
///
/// Runtime dependency: parec and pactl (pulseaudio-utils) and a reachable
/// server. If either is missing, Initialize() returns false with a log entry.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class PulseAudioCaptureSource : IAudioCaptureSource
{
    private readonly object _lock = new();
    private bool _initialized;
    private bool _disposed;

    /// <summary>parec subprocess handle while started. Owns stdout pipe.</summary>
    private Process? _parec;
    private Thread? _readerThread;

    public int SampleRate => 48000;
    public int Channels => 2;
    public int FrameSize => 960;

    public event Action<string>? OnLog;
    public event Action<ReadOnlyMemory<short>>? OnPcmFrame;

    public bool Initialize()
    {
        lock (_lock)
        {
            if (_initialized) return true;
            if (!WlrootsScreenCopyCapture.ProbeBinary("parec"))
            {
                OnLog?.Invoke("parec not in PATH — install via package manager (pulseaudio-utils)");
                return false;
            }
            // pactl info connects to the server the same way parec will and fails fast without one.
            if (!WlrootsScreenCopyCapture.ProbeBinary("pactl", "info"))
            {
                OnLog?.Invoke("no PulseAudio server reachable (pactl info failed)");
                return false;
            }
            _initialized = true;
            OnLog?.Invoke($"PulseAudioCaptureSource init ok ({SampleRate} Hz, {Channels} ch, {FrameSize} samples/frame)");
            return true;
        }
    }

    public void Start()
    {
        lock (_lock)
        {
            if (!_initialized || _disposed || _parec is not null) return;
            try
            {
                var psi = new ProcessStartInfo("parec")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (var a in new[] { "--raw", "--format=s16le", $"--rate={SampleRate}", $"--channels={Channels}",
                             "--device=@DEFAULT_MONITOR@", "--latency-msec=20" })
                    psi.ArgumentList.Add(a);

                var parec = Process.Start(psi);
                if (parec is null)
                {
                    OnLog?.Invoke("parec failed to start (Process.Start returned null)");
                    return;
                }
                _parec = parec;

                // Drain stderr in the background so the subprocess doesn't
                // block on a full pipe buffer.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var stderr = await parec.StandardError.ReadToEndAsync();
                        if (!string.IsNullOrWhiteSpace(stderr))
                            OnLog?.Invoke($"parec stderr: {stderr.Trim()}");
                    }
                    catch { }
                });

                _readerThread = new Thread(() => ReadLoop(parec))
                {
                    IsBackground = true,
                    Name = "SyriVan-PulseAudio-Reader",
                };
                _readerThread.Start();
                OnLog?.Invoke("parec started");
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"Start failed: {ex.Message}");
            }
        }
    }

    private void ReadLoop(Process parec)
    {
        var stdout = parec.StandardOutput.BaseStream;
        try
        {
            while (true)
            {
                // Each frame gets its own array, since a subscriber may keep it. s16le is the
                // in-memory layout of short on little-endian hosts (x64, Arm64).
                var pcm = new short[FrameSize * Channels];
                stdout.ReadExactly(MemoryMarshal.AsBytes(pcm.AsSpan()));
                OnPcmFrame?.Invoke(pcm);
            }
        }
        catch (EndOfStreamException)
        {
            // Stop kills parec, which ends here too; only an end nobody asked for is logged.
            if (ReferenceEquals(parec, _parec)) OnLog?.Invoke("parec stdout EOF — capture ended");
        }
        catch (Exception ex)
        {
            OnLog?.Invoke($"reader loop ex: {ex.Message}");
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            var parec = _parec;
            if (parec is null) return;
            _parec = null;
            try
            {
                // Killed before joining, so the blocking stdout read gets EOF and the
                // reader thread can exit.
                if (!parec.HasExited) parec.Kill(entireProcessTree: true);
            }
            catch { }
            try { _readerThread?.Join(500); } catch { }
            _readerThread = null;
            parec.Dispose();
        }
    }

    public void Dispose()
    {
        lock (_lock) _disposed = true;
        Stop();
    }
}
