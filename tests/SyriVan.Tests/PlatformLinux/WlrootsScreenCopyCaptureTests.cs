using System.Runtime.Versioning;
using SyriVan.Platform.Linux.Capture;

namespace SyriVan.Tests.PlatformLinux;

/// <summary>
/// The wlroots capturer over two scripts on PATH in place of the compositor's tools: wlr-randr lists a 64×64
/// output at its preferred mode, wf-recorder writes one random frame and exits.
/// </summary>
[SupportedOSPlatform("linux")]
public class WlrootsScreenCopyCaptureTests
{
    [Fact]
    public void PreferredCurrentModeIsFoundAndAnEndedRecorderStartsAgain()
    {
        var bin = Directory.CreateTempSubdirectory("syrivan-wlr-").FullName;
        Script(bin, "wlr-randr", "echo 'HEADLESS-1 \"Headless\"'; echo '  Modes:'; echo '    64x64 px, 60.000000 Hz (preferred, current)'");
        Script(bin, "wf-recorder", "[ \"$1\" = --version ] && exit 0; head -c 16384 /dev/urandom");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            using var capture = new WlrootsScreenCopyCapture();
            Assert.True(capture.Initialize());
            Assert.Single(capture.CaptureFrame(64, true, 5000));
            // The recorder has ended after its frame; a capture once its end is seen starts it again.
            var again = Enumerable.Range(0, 3).Select(_ => capture.CaptureFrame(64, true, 2000)).FirstOrDefault(t => t.Count > 0);
            Assert.NotNull(again);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    private static void Script(string dir, string name, string body)
    {
        var file = Path.Combine(dir, name);
        File.WriteAllText(file, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}
