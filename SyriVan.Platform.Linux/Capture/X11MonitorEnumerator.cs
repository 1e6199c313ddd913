/*
 * Lists the monitors of an X11 display. It opens the default display and, when Xinerama is
 * inactive or its library cannot be loaded, reports the default screen as a single primary
 * monitor. Otherwise it walks the Xlib-allocated array of Xinerama screen records, turns each
 * non-empty record into a MonitorInfo, frees the array and closes the display. If libX11 is
 * missing or no display can be opened, the list is empty.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SyriVan.Core.Abstractions;
using SyriVan.Shared.Models;

namespace SyriVan.Platform.Linux.Capture;

/// <summary>
/// Multi-monitor on X11 via Xinerama.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class X11MonitorEnumerator : IMonitorEnumerator
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXinerama = "libXinerama.so.1";

    [DllImport(LibX11)] private static extern nint XOpenDisplay(nint displayName);
    [DllImport(LibX11)] private static extern int XCloseDisplay(nint display);
    [DllImport(LibX11)] private static extern int XFree(nint data);
    [DllImport(LibX11)] private static extern int XDefaultScreen(nint display);
    [DllImport(LibX11)] private static extern int XDisplayWidth(nint display, int screen);
    [DllImport(LibX11)] private static extern int XDisplayHeight(nint display, int screen);

    [DllImport(LibXinerama)] private static extern int XineramaIsActive(nint display);
    /// <summary>
    /// The returned array is allocated by Xlib and must be released with XFree.
    /// </summary>
    [DllImport(LibXinerama)] private static extern nint XineramaQueryScreens(nint display, out int number);

    [StructLayout(LayoutKind.Sequential)]
    private struct XineramaScreenInfo
    {
        public int ScreenNumber;
        /// <summary>
        /// These fields are C shorts, so the layout must match XineramaScreenInfo exactly for the
        /// stride below.
        /// </summary>
        public short XOrg;
        public short YOrg;
        public short Width;
        public short Height;
    }

    public List<MonitorInfo> GetMonitors()
    {
        var result = new List<MonitorInfo>();
        nint display = nint.Zero;
        try
        {
            // Passing zero makes Xlib choose the display from the DISPLAY environment variable.
            display = XOpenDisplay(nint.Zero);
        }
        catch (DllNotFoundException)
        {
            return result;
        }
        // A zero handle means no server was reached, so there is no connection to close and the
        // empty list is returned.
        if (display == nint.Zero) return result;
        try
        {
            int active;
            // If the Xinerama library is missing, the code falls back to the single-screen path
            // instead of failing.
            try { active = XineramaIsActive(display); }
            catch (DllNotFoundException) { active = 0; }
            // Without Xinerama the default screen is the one monitor.
            if (active == 0)
            {
                int screen = XDefaultScreen(display);
                result.Add(new MonitorInfo
                {
                    DeviceName = "Screen 1",
                    Width = XDisplayWidth(display, screen),
                    Height = XDisplayHeight(display, screen),
                    IsPrimary = true,
                });
                return result;
            }

            int n;
            var ptr = XineramaQueryScreens(display, out n);
            // When Xinerama is active but reports no screens, the result stays empty rather than
            // falling back to the default screen.
            if (ptr == nint.Zero || n <= 0) return result;
            try
            {
                // An int plus four shorts gives a 12-byte record, so for example entry 2 is read
                // at ptr + 24.
                int size = Marshal.SizeOf<XineramaScreenInfo>();
                for (int i = 0; i < n; i++)
                {
                    var info = Marshal.PtrToStructure<XineramaScreenInfo>(nint.Add(ptr, i * size));
                    // Zero-size entries are skipped, so Index keeps the Xinerama position and the
                    // list may have gaps.
                    if (info.Width <= 0 || info.Height <= 0) continue;
                    // A monitor counts as primary only when its origin is 0,0, so mirrored outputs
                    // can yield several primaries and an offset layout none.
                    result.Add(new MonitorInfo
                    {
                        Index = i,
                        DeviceName = $"Screen {i + 1}",
                        Width = info.Width,
                        Height = info.Height,
                        X = info.XOrg,
                        Y = info.YOrg,
                        IsPrimary = info.XOrg == 0 && info.YOrg == 0,
                    });
                }
            }
            finally { XFree(ptr); }
        }
        finally { XCloseDisplay(display); }
        return result;
    }
}
