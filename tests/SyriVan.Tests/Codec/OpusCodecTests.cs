using SyriVan.Codec;

namespace SyriVan.Tests.Codec;

public class OpusCodecTests
{
    [Fact]
    public void StereoSineFrameDecodesTo960SamplesWithTheTonesEnergy()
    {
        using var encoder = new SyriVanOpusEncoder();
        using var decoder = new SyriVanOpusDecoder();
        var pcm = new short[SyriVanOpusEncoder.FrameSamplesInterleaved];
        var packet = new byte[SyriVanOpusEncoder.MaxEncodedBytes];
        var decoded = new short[SyriVanOpusDecoder.FrameSamplesInterleaved];
        static double Rms(short[] s) => Math.Sqrt(s.Average(v => (double)v * v));

        // Three frames of one continuous 440 Hz tone, so the codec's look-ahead has filled by the last.
        for (var frame = 0; frame < 3; frame++)
        {
            for (var n = 0; n < 960; n++)
            {
                // The phase runs on across frames (frame * 960 + n), so the tone has no jump at
                // frame edges. An amplitude of 10000 stays well inside the short range.
                var v = (short)(10000 * Math.Sin(2 * Math.PI * 440 * (frame * 960 + n) / 48000.0));
                // Both channels get the same sample, interleaved as left then right.
                pcm[2 * n] = pcm[2 * n + 1] = v;
            }
            var written = encoder.Encode(pcm, packet);
            Assert.InRange(written, 1, SyriVanOpusEncoder.MaxEncodedBytes);
            Assert.Equal(960, decoder.Decode(packet.AsSpan(0, written), decoded));
        }

        // Only the last frame is compared, once the look-ahead has filled. The 0.7 to 1.3 band
        // allows for lossy coding while still catching silence or clipping.
        Assert.InRange(Rms(decoded) / Rms(pcm), 0.7, 1.3);
    }
}
