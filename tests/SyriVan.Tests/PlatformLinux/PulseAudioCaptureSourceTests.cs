using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SyriVan.Platform.Linux.Audio;

namespace SyriVan.Tests.PlatformLinux;

/// <summary>Needs a PulseAudio server whose default sink is a null sink (.ci/run starts one).</summary>
[SupportedOSPlatform("linux")]
public class PulseAudioCaptureSourceTests
{
    [Fact]
    public void DeliversOpusSizedFramesCarryingWhatTheSinkPlays_AgainAfterARestart()
    {
        // One capture source is started, stopped and started again, so both the first start and
        // the restart must deliver frames.
        using var source = new PulseAudioCaptureSource();
        Assert.True(source.Initialize(), $"parec or a server missing (PULSE_SERVER='{Environment.GetEnvironmentVariable("PULSE_SERVER")}')");
        var frames = new BlockingCollection<short[]>();
        // Each frame is copied into its own array before it is queued for the test thread.
        source.OnPcmFrame += pcm => frames.Add(pcm.ToArray());
        source.Start();
        var tone = PlayTone();
        try
        {
            double loudest = 0;
            // Stops at the first frame loud enough to be the tone, or fails once no frame arrives
            // within 5 s.
            while (loudest < 4000 && frames.TryTake(out var f, 5000))
            {
                // 960 samples per channel at 48 kHz is 20 ms, and two interleaved channels make
                // 1920 values.
                Assert.Equal(960 * 2, f.Length);
                loudest = Math.Max(loudest, Math.Sqrt(f.Average(s => (double)s * s)));
            }
            // A 1 kHz sine of amplitude 8000 has an RMS of 5657.
            Assert.True(loudest >= 4000, $"loudest frame RMS {loudest:F0}");
        }
        finally { tone.Kill(); }

        source.Stop();
        // Drains frames queued before Stop, so the next frame can only come from the restarted
        // capture.
        while (frames.TryTake(out _)) { }
        source.Start();
        Assert.True(frames.TryTake(out var again, 5000));
        Assert.Equal(960 * 2, again.Length);
    }

    /// <summary>Plays 3 s of a 1 kHz stereo sine into the default sink through pacat.</summary>
    static Process PlayTone()
    {
        var pcm = new short[48000 * 3 * 2];
        // 48000 × 3 × 2 values make 3 s of stereo. i / 2 gives both channels of one frame the same
        // sample.
        for (int i = 0; i < pcm.Length; i++) pcm[i] = (short)(8000 * Math.Sin(2 * Math.PI * 1000 * (i / 2) / 48000.0));
        var pacat = Process.Start(new ProcessStartInfo("pacat", "--raw --format=s16le --rate=48000 --channels=2")
        {
            RedirectStandardInput = true,
        })!;
        // Writes on another task so the test can Kill pacat as soon as it has heard enough.
        _ = Task.Run(() =>
        {
            try
            {
                pacat.StandardInput.BaseStream.Write(MemoryMarshal.AsBytes(pcm.AsSpan()));
                pacat.StandardInput.Close();
            }
            catch (IOException) { /* killed when the test has heard enough */ }
        });
        return pacat;
    }
}
