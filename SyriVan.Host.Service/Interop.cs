using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SyriVan.Host.Service;

/// <summary>
/// Win32 calls of the service side. Only the consent box <see cref="ServiceUnattendedAttest"/> needs is here.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Interop
{
    private const uint NoConsoleSession = 0xFFFFFFFFu;
    private const int MB_YESNO = 0x00000004;
    private const int MB_ICONQUESTION = 0x00000020;
    private const int MB_SETFOREGROUND = 0x00010000;
    private const int MB_TOPMOST = 0x00040000;
    private const int IDYES = 6;
    private const int IDNO = 7;
    private const int IDTIMEOUT = 32000;

    /// <summary>
    /// Shows a Yes/No box in the active console session and waits for the answer or the timeout.
    /// </summary>
    public static ConsentResult AskConsentOnActiveSession(string title, string message, uint timeoutSeconds)
    {
        var session = WTSGetActiveConsoleSessionId();
        if (session == NoConsoleSession) return ConsentResult.NoSession;

        // The lengths are in bytes.
        if (!WTSSendMessage(IntPtr.Zero, session, title, title.Length * 2, message, message.Length * 2,
                MB_YESNO | MB_ICONQUESTION | MB_SETFOREGROUND | MB_TOPMOST, (int)timeoutSeconds, out var response, true))
            return ConsentResult.Failed;

        return response switch
        {
            IDYES => ConsentResult.Yes,
            IDNO => ConsentResult.No,
            IDTIMEOUT => ConsentResult.TimedOut,
            _ => ConsentResult.Failed,
        };
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSSendMessage(IntPtr hServer, uint sessionId, string pTitle, int titleLength,
        string pMessage, int messageLength, int style, int timeout, out int pResponse, bool bWait);
}
