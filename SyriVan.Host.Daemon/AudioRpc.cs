/*
 * Captures PCM audio, encodes it to Opus and sends each frame to the connected LiteNet peer, while
 * exposing status and mute control as RPC methods on the loopback WebSocket server. Capture starts
 * when a peer connects, or when audio is re-enabled with a peer present, and stops on disconnect
 * or mute. The first successful start initializes the capture source and creates the encoder.
 * Start and stop transitions are serialized under the lock, while frame callbacks check only the
 * volatile running flag and the encoder field. A one-second timer pushes frame and byte counters
 * as notifications while capture runs.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyriVan.Core.Abstractions;
using SyriVan.Core.Ipc;
using SyriVan.Codec;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Network;

namespace SyriVan.Host.Daemon;

/// <summary>
/// Audio RPC + push wiring. The capture source (IAudioCaptureSource) emits
/// PCM frames. AudioRpc encodes each frame to Opus and pushes audio frames
/// to the connected peer.
///
/// Lifecycle is gated on connection: capture only runs while a peer is
/// connected; when the peer disconnects capture stops. Cuts cost when idle.
/// </summary>
public sealed class AudioRpc : IDisposable
{
    private readonly LoopbackWsServer _server;
    private readonly Func<LiteNetHost?> _getHost;
    private readonly IAudioCaptureSource _capture;

    /// <summary>
    /// Stays null until the capture source first initializes successfully, and OnPcmFrame drops
    /// frames while it is null.
    /// </summary>
    private SyriVanOpusEncoder? _encoder;
    /// <summary>
    /// Set only after Initialize succeeds, so a failed Initialize is retried on the next
    /// StartIfPeer.
    /// </summary>
    private bool _initialized;
    private readonly object _lock = new();
    /// <summary>
    /// Scratch output reused for every frame; each frame's bytes are copied out before the message
    /// is built.
    /// </summary>
    private readonly byte[] _encodeBuffer = new byte[SyriVanOpusEncoder.MaxEncodedBytes];
    private volatile bool _running;
    /// <summary>
    /// Defaults to true, so the first peer connect starts capture without any audio.setEnabled
    /// call.
    /// </summary>
    private volatile bool _enabled = true;
    /// <summary>
    /// Interlocked.Increment returns the new value, so the first frame carries sequence number 1.
    /// </summary>
    private int _sequence;
    private long _framesEmitted;
    private long _bytesSent;
    private System.Threading.Timer? _statsTimer;
    private LiteNetHost? _boundHost;
    private Action? _onClientConnected;

    public AudioRpc(LoopbackWsServer server, Func<LiteNetHost?> getHost, IAudioCaptureSource capture)
    {
        _server = server;
        _getHost = getHost;
        _capture = capture;

        // Frames are delivered from here on but are ignored until _running is set.
        _capture.OnLog += msg => Console.WriteLine($"[audio-capture] {msg}");
        _capture.OnPcmFrame += OnPcmFrame;
    }

    public void Register()
    {
        // Counters are read with Interlocked.Read so the 64-bit values are not torn.
        _server.Register("audio.status", (_, _) =>
        {
            return Task.FromResult(JsonSerializer.SerializeToElement(new
            {
                running = _running,
                enabled = _enabled,
                sampleRate = _capture.SampleRate,
                channels = _capture.Channels,
                framesEmitted = Interlocked.Read(ref _framesEmitted),
                bytesSent = Interlocked.Read(ref _bytesSent),
            }));
        });

        // audio.setEnabled({ enabled: bool }): flip mute state. When disabled
        // we stop capture.
        _server.Register("audio.setEnabled", (p, _) =>
        {
            // Any missing, non-object or non-boolean input enables audio, e.g. {"enabled":"no"} or
            // no params yields enabled = true.
            bool want = true;
            if (p is { } e
                && e.ValueKind == JsonValueKind.Object
                && e.TryGetProperty("enabled", out var v)
                && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False))
            {
                want = v.GetBoolean();
            }
            _enabled = want;
            if (want) StartIfPeer();
            else StopRunning();
            return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = true, enabled = want }));
        });
    }

    /// <summary>Called after the LiteNetHost is constructed.</summary>
    public void BindToHost(LiteNetHost host)
    {
        _boundHost = host;
        // The delegate is kept in a field so Dispose can remove the same instance. StartIfPeer
        // runs on the thread pool so capture initialization does not block the connect event.
        host.OnClientConnected += _onClientConnected = () => _ = Task.Run(StartIfPeer);
        host.OnClientDisconnected += StopRunning;
    }

    private void StartIfPeer()
    {
        if (!_enabled) return;
        // Only start when a peer is actually connected.
        var host = _getHost();
        if (host is null || !host.IsClientConnected) return;

        lock (_lock)
        {
            if (!_initialized)
            {
                // Initialize runs inside the lock so concurrent starts cannot initialize the
                // source twice.
                if (!_capture.Initialize())
                {
                    // Source unavailable. Keep the RPC running but never emit
                    // frames rather than failing the daemon.
                    Console.WriteLine("[audio] capture source Initialize() returned false — audio disabled");
                    _server.Notify("audio.error", new { stage = "init", message = "capture source unavailable" });
                    return;
                }
                // 64 kbps Opus.
                _encoder = new SyriVanOpusEncoder(bitrateBps: 64000);
                _initialized = true;
            }

            // A repeated connect or enable while capture is already running does nothing more.
            if (_running) return;
            _running = true;
            _capture.Start();
            // Created once and kept across stop and start; EmitStats stays silent while stopped.
            if (_statsTimer == null)
                _statsTimer = new System.Threading.Timer(EmitStats, null,
                    TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        Console.WriteLine("[audio] started — emitting Opus frames on AUDIO_CHANNEL");
        _server.Notify("audio.started", new
        {
            sampleRate = _capture.SampleRate,
            channels = _capture.Channels,
            frameSize = _capture.FrameSize,
        });
    }

    private void StopRunning()
    {
        bool was;
        lock (_lock)
        {
            was = _running;
            if (!_running) return;
            _running = false;
            // Stop exceptions are swallowed, and _running is already false by then.
            try { _capture.Stop(); } catch { /* ignore */ }
        }
        if (was)
        {
            Console.WriteLine("[audio] stopped");
            _server.Notify("audio.stopped", new { });
        }
    }

    private DateTime _lastEncodeErrorLog = DateTime.MinValue;

    private void OnPcmFrame(ReadOnlyMemory<short> pcm)
    {
        // Frames can still arrive after stop or disconnect, so every gate is checked again per
        // frame.
        if (!_running) return;
        var enc = _encoder;
        if (enc is null) return;
        var host = _getHost();
        if (host is null || !host.IsClientConnected) return;

        int written;
        try
        {
            written = enc.Encode(pcm.Span, _encodeBuffer);
        }
        catch (Exception ex)
        {
            // Log at most once per second so we're not flooded.
            var now = DateTime.UtcNow;
            if ((now - _lastEncodeErrorLog).TotalSeconds >= 1)
            {
                _lastEncodeErrorLog = now;
                Console.WriteLine($"[audio] encode failed: {ex.Message}");
            }
            return;
        }

        // A zero or negative length means there is nothing to send.
        if (written <= 0) return;

        // Build a payload of exact size (encoder output is variable-length).
        var payload = new byte[written];
        // The copy is needed because _encodeBuffer is overwritten by the next frame.
        Buffer.BlockCopy(_encodeBuffer, 0, payload, 0, written);

        var msg = new AudioFrameMessage
        {
            SequenceNumber = Interlocked.Increment(ref _sequence),
            CaptureTimestampTicks = DateTime.UtcNow.Ticks,
            SampleRate = _capture.SampleRate,
            Channels = (byte)_capture.Channels,
            SamplesPerChannel = (ushort)_capture.FrameSize,
            OpusPayload = payload,
        };

        // A frame whose send fails has still consumed a sequence number, so if 5 fails the next
        // sent frame is 6. Counters advance only on success.
        if (host.SendAudioFrame(msg))
        {
            Interlocked.Increment(ref _framesEmitted);
            Interlocked.Add(ref _bytesSent, written);
        }
    }

    private void EmitStats(object? _)
    {
        if (!_running) return;
        _server.Notify("audio.stats", new
        {
            framesEmitted = Interlocked.Read(ref _framesEmitted),
            bytesSent = Interlocked.Read(ref _bytesSent),
        });
    }

    public void Dispose()
    {
        // The timer is disposed first so no stats are pushed during teardown, then handlers are
        // removed before capture stops and the source and encoder are disposed.
        try { _statsTimer?.Dispose(); } catch { /* ignore */ }
        _statsTimer = null;
        // Detached so a later connect cannot restart the disposed capture source.
        if (_boundHost != null)
        {
            _boundHost.OnClientConnected -= _onClientConnected;
            _boundHost.OnClientDisconnected -= StopRunning;
            _boundHost = null;
        }
        StopRunning();
        try { _capture.Dispose(); } catch { /* ignore */ }
        try { _encoder?.Dispose(); } catch { /* ignore */ }
    }
}
