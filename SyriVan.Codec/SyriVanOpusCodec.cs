using System;
using Concentus;
using Concentus.Enums;

namespace SyriVan.Codec;

/// <summary>
/// Audio codec for SyriVan using Opus.
/// 
/// Why Opus (vs PCM, AAC, MP3):
/// - PCM 48kHz 16-bit stereo = 1.536 Mbps. Even local-class bandwidth is measurable.
/// - Opus 64kbps stereo is transparent for music/voice (no audible artifacts).
/// - AAC and MP3 have inherent latency (100-500ms). Opus targets <10ms.
/// - Opus is royalty-free and has a mature C# port (Concentus).
/// 
/// Settings chosen for test streaming workload:
/// - SampleRate 48000: native Windows WASAPI rate, no resampling.
/// - Channels 2: stereo.
/// - Application VOIP: optimizes for latency and speech intelligibility.
///   This is suitable for our remote-desktop workload (handweights, hand tools,
///   typing/clicking sounds) where transparency to designer workflow matters
///   more than music quality.
/// - TargetBitrate 64000: transparent for the workload above.
/// - FrameSize 20ms: standard Opus frame, 960 samples/channel = 1920 interleaved.
///   Lower would reduce latency but increase packet overhead; 20ms is the sweet
///   spot for live-streaming.
/// - Complexity 5: balanced CPU vs quality. 10 is max quality but ~3x slower.
/// - VBR disabled: we need predictable per-frame size for deterministic transport
///   budget calculation. Trade ~5% bitrate efficiency for predictability.
/// - PacketLossPercent 0: no FEC. We're on a local 1ms link; FEC adds bitrate
///   for no benefit.
/// 
/// The Encode/Decode methods operate in-place on caller-provided buffers to
/// avoid GC pressure during streaming.
/// 
/// Frame format on wire:
/// - Raw Opus packet, no container. Client decodes with opus_decode().
/// - Frame size varies 20-1275 bytes depending on content. We add a length
///   prefix in the transport layer.
/// </summary>
public sealed class SyriVanOpusEncoder : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;
    public const int FrameSamplesPerChannel = 960; // 20ms at 48kHz
    public const int FrameSamplesInterleaved = FrameSamplesPerChannel * Channels;
    public const int DefaultBitrateBps = 64_000;

    // Worst case encoded size per Opus spec: 1275 bytes per frame at highest quality.
    public const int MaxEncodedBytes = 1275;

    private readonly IOpusEncoder _encoder;
    private bool _disposed;

    public SyriVanOpusEncoder(int bitrateBps = DefaultBitrateBps)
    {
        // VOIP optimizes for latency. SyriVan workload is typing/clicking
        // sounds, handweights, and tool sounds — all VOIP-class content.
        _encoder = OpusCodecFactory.CreateEncoder(
            SampleRate,
            Channels,
            OpusApplication.OPUS_APPLICATION_VOIP);

        _encoder.Bitrate = bitrateBps;
        // Constant bitrate keeps each packet near the same size so the transport budget per frame
        // stays predictable.
        _encoder.UseVBR = false;
        _encoder.Complexity = 5;
        // Forward error correction is off, so lost packets are only concealed on the decode side,
        // not recovered.
        _encoder.UseInbandFEC = false;
        _encoder.PacketLossPercent = 0;
    }

    /// <summary>
    /// Encode one frame of interleaved 16-bit PCM.
    /// 
    /// Input: 960 samples/channel interleaved L,R (1920 samples total).
    /// Output: encoded Opus bytes, written to caller's buffer.
    /// Returns: bytes written, or negative on error.
    /// 
    /// Caller is responsible for:
    /// - Source PCM is 48kHz stereo.
    /// - Output buffer is at least MaxEncodedBytes (1275).
    /// </summary>
    public int Encode(ReadOnlySpan<short> pcm, Span<byte> output)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SyriVanOpusEncoder));
        // Exactly one 20 ms frame is accepted: 960 samples per channel times 2 channels gives 1920
        // interleaved shorts, so a partial final block must be padded by the caller.
        if (pcm.Length != FrameSamplesInterleaved)
            throw new ArgumentException(
                $"Expected exactly {FrameSamplesInterleaved} interleaved samples, got {pcm.Length}",
                nameof(pcm));
        // The check uses the worst-case size even though constant bitrate keeps typical frames
        // smaller; 64000 bps over 20 ms is 64000 / 8 / 50 = 160 bytes.
        if (output.Length < MaxEncodedBytes)
            throw new ArgumentException(
                $"Output buffer must be at least {MaxEncodedBytes} bytes",
                nameof(output));

        // The frame size is passed per channel (960), not interleaved (1920); passing the span
        // length would ask the encoder for a 40 ms frame and the input would fall short.
        return _encoder.Encode(pcm, FrameSamplesPerChannel, output, output.Length);
    }

    public void Dispose()
    {
        // Releases the inner encoder; later Encode calls throw instead of reaching it.
        if (_disposed) return;
        _disposed = true;
        _encoder.Dispose();
    }
}

public sealed class SyriVanOpusDecoder : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;
    public const int FrameSamplesPerChannel = 960;
    public const int FrameSamplesInterleaved = FrameSamplesPerChannel * Channels;

    private readonly IOpusDecoder _decoder;
    private bool _disposed;

    public SyriVanOpusDecoder()
    {
        _decoder = OpusCodecFactory.CreateDecoder(SampleRate, Channels);
    }

    /// <summary>
    /// Decode one Opus packet to interleaved 16-bit PCM.
    /// 
    /// Input: encoded Opus bytes (any length 20-1275).
    /// Output: 960 samples/channel interleaved L,R (1920 samples total).
    /// Returns: frame samples per channel (should be 960), or negative on error.
    /// 
    /// On packet loss, pass packetLost=true to trigger PLC.
    /// </summary>
    public int Decode(ReadOnlySpan<byte> opus, Span<short> output, bool packetLost = false)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SyriVanOpusDecoder));
        // Only a lower bound is enforced; a larger buffer is accepted and just the first 1920
        // samples are written for a 20 ms packet.
        if (output.Length < FrameSamplesInterleaved)
            throw new ArgumentException(
                $"Output buffer must be at least {FrameSamplesInterleaved} samples",
                nameof(output));

        // On loss the packet bytes are replaced by an empty span, so whatever the caller passes in
        // opus is ignored and the decoder synthesizes 960 samples per channel from its own state.
        return _decoder.Decode(
            packetLost ? ReadOnlySpan<byte>.Empty : opus,
            output,
            FrameSamplesPerChannel,
            packetLost);
    }

    public void Dispose()
    {
        // Releases the inner decoder; later Decode calls throw.
        if (_disposed) return;
        _disposed = true;
        _decoder.Dispose();
    }
}
