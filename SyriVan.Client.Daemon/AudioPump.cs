/*
 * Decodes one session's incoming Opus frames into 16-bit PCM and forwards each one as a base64
 * "audio.frame" notification over the loopback server. When sequence numbers jump, up to five
 * concealment frames are made first for the missing numbers. Every packet is decoded even while
 * output is disabled; only emission stops. One PCM buffer is reused for every decode, so each
 * frame is copied out before the next decode overwrites it. Counters for received, dropped and
 * concealed frames are read through GetStats.
 */
using System.Text.Json.Nodes;
using SyriVan.Codec;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Messages;

namespace SyriVan.Client.Daemon;

public sealed class AudioPump : IDisposable
{
    private readonly SyriVanOpusDecoder _decoder = new();
    private readonly LoopbackWsServer _server;
    private readonly string _sessionId;

    private bool _enabled = true;
    private int _lastSequence;
    private long _framesReceived;
    private long _framesDropped;
    private long _framesPlc;
    private bool _disposed;

    /// <summary>
    /// Sized for one interleaved frame and shared by both decode paths in OnFrame.
    /// </summary>
    private readonly short[] _pcmBuffer = new short[SyriVanOpusDecoder.FrameSamplesInterleaved];

    public AudioPump(LoopbackWsServer server, string sessionId)
    {
        _server = server;
        _sessionId = sessionId;
    }

    public void SetEnabled(bool enabled)
    {
        _enabled = enabled;
        _server.Notify("audio.localState", new { sessionId = _sessionId, enabled });
    }

    public bool IsEnabled => _enabled;

    public void OnFrame(AudioFrameMessage frame)
    {
        if (_disposed) return;

        // PLC bei Sequenzlücke (max 5 Frames)
        var gap = frame.SequenceNumber - _lastSequence - 1;
        // The check on _lastSequence skips gap handling for the first frame, while the field is
        // still 0. Example: last 10, new 13 gives gap 2, so frames 11 and 12 are concealed. A gap
        // of 8 conceals only 11 to 15.
        if (gap > 0 && _lastSequence > 0)
        {
            var missing = Math.Min(gap, 5);
            for (var i = 0; i < missing; i++)
            {
                try
                {
                    // An empty payload with packetLost set asks the decoder to synthesize a frame for the
                    // missing packet.
                    _decoder.Decode(ReadOnlySpan<byte>.Empty, _pcmBuffer, packetLost: true);
                    Interlocked.Increment(ref _framesPlc);
                    EmitFrame(_pcmBuffer, frame.SampleRate, frame.Channels, frame.SamplesPerChannel,
                        _lastSequence + 1 + i,
                        frame.CaptureTimestampTicks, plc: true);
                }
                catch
                {
                    // PLC-Fehler ignorieren
                }
            }
            // The dropped counter takes the whole gap, including numbers beyond the five concealed
            // ones.
            Interlocked.Add(ref _framesDropped, gap);
        }
        // Set before decoding, so a frame whose decode fails still counts as seen and is not
        // concealed later.
        _lastSequence = frame.SequenceNumber;

        try
        {
            _decoder.Decode(frame.OpusPayload, _pcmBuffer, packetLost: false);
        }
        catch (Exception ex)
        {
            _server.Notify("audio.error", new
            {
                sessionId = _sessionId,
                kind = "decode",
                detail = ex.Message,
            });
            return;
        }

        Interlocked.Increment(ref _framesReceived);
        EmitFrame(_pcmBuffer, frame.SampleRate, frame.Channels, frame.SamplesPerChannel,
            frame.SequenceNumber, frame.CaptureTimestampTicks, plc: false);
    }

    private void EmitFrame(short[] pcm, int sampleRate, byte channels, ushort samplesPerChannel,
        int sequenceNumber, long captureTimestampTicks, bool plc)
    {
        // The enabled check sits here rather than in OnFrame, so the decoder still sees every
        // packet while output is off.
        if (!_enabled) return;
        // Two bytes per 16-bit sample; only the frame's samples are sent, not what an earlier,
        // longer frame left in the rest of the buffer.
        var bytes = new byte[Math.Min(pcm.Length, samplesPerChannel * channels) * 2];
        Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);

        _server.Notify("audio.frame", new
        {
            sessionId = _sessionId,
            sequenceNumber,
            captureTimestampTicks,
            sampleRate,
            channels,
            samplesPerChannel,
            base64 = Convert.ToBase64String(bytes),
            plc,
        });
    }

    public object GetStats() => new
    {
        framesReceived = Interlocked.Read(ref _framesReceived),
        framesDropped = Interlocked.Read(ref _framesDropped),
        framesPlc = Interlocked.Read(ref _framesPlc),
        enabled = _enabled,
    };

    /// <summary>
    /// Once disposed, OnFrame returns at once and never touches the released decoder.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _decoder.Dispose();
    }
}
