using System.Diagnostics;
using System.Text;
using SyriVan.HostSupervision;

namespace SyriVan.Host.Service;

/// <summary>
/// Launches the Agent into the active console session (WTS), so an unlocked host shows the
/// consent UI on the real (Default) desktop. When the session is at the logon/secure page the
/// Agent runs there on the <c>winsta0\Winlogon</c> desktop as SYSTEM, so consent is answered at
/// the logon screen.
/// CreateProcessAsUser needs SeAssignPrimaryTokenPrivilege/
/// SeIncreaseQuotaPrivilege (the service is LocalSystem) and a SYSTEM token for that desktop.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WtsSessionAgentLauncher : IAgentLauncher
{
    private static readonly char[] QuoteTriggers = { ' ', '\t', '"' };

    private readonly Func<bool> _isLocked;
    private readonly Action<string>? _log;
    // When true the Agent always runs with the SYSTEM token.
    private readonly bool _persistentSystem;

    public WtsSessionAgentLauncher(Func<bool> isLocked, Action<string>? log = null,
        bool persistentSystem = false)
    {
        _isLocked = isLocked;
        _log = log;
        _persistentSystem = persistentSystem;
    }

    public IAgentProcess Launch(AgentLaunchSpec spec)
    {
        var session = Interop.ActiveConsoleSession();
        // uint.MaxValue is treated as no console session.
        if (session == uint.MaxValue)
        {
            throw new InvalidOperationException("No active console session to spawn the agent into.");
        }

        // The session policy picks the desktop from whether a user is signed in and
        // whether the session is locked.
        var hasUser = Interop.HasInteractiveUser(session);
        var locked = _isLocked();
        AgentDesktop desktop = SessionPolicy.DesktopFor(hasUser, locked);
        bool onWinlogon = desktop == AgentDesktop.SecureWinlogon;
        // A persistent launcher always uses the SYSTEM token; otherwise only the
        // Winlogon desktop does.
        bool systemToken = _persistentSystem || onWinlogon;

        var desktopName = onWinlogon ? "winsta0\\Winlogon" : "winsta0\\default";
        var tokenName = systemToken ? "SYSTEM" : "user";
        _log?.Invoke($"agent spawn: session={session} hasUser={hasUser} locked={locked} " +
                     $"persistent={_persistentSystem} -> {desktopName} ({tokenName})");

        int pid;
        try
        {
            pid = Interop.SpawnInSession(
                session,
                BuildCommandLine(spec),
                spec.WorkingDirectory ?? Path.GetDirectoryName(spec.ExecutablePath),
                systemToken,
                onWinlogon);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"agent spawn FAILED on {desktopName} ({tokenName}): {ex.Message}");
            // A bare throw keeps the original stack after logging.
            throw;
        }

        _log?.Invoke($"agent spawned pid={pid} on {desktopName} ({tokenName}).");
        // GetProcessById throws if the Agent has already exited by this point.
        var proc = Process.GetProcessById(pid);
        return new WtsProcessHandle(proc);
    }

    /// <summary>
    /// argv[0] is the executable (space-aware). An argument that is empty or holds a space,
    /// tab or quote is quoted, so an empty string stays an empty argument.
    /// </summary>
    private static string BuildCommandLine(AgentLaunchSpec spec)
    {
        var sb = new StringBuilder();
        // The executable path is wrapped in quotes without escaping.
        sb.Append('"').Append(spec.ExecutablePath).Append('"');
        foreach (var arg in spec.Arguments)
        {
            sb.Append(' ');
            // Only empty arguments and those with a space, tab or quote are quoted; a plain
            // backslash needs no quoting outside quotes.
            if (arg.Length == 0 || arg.IndexOfAny(QuoteTriggers) >= 0) { AppendQuoted(sb, arg); }
            else { sb.Append(arg); }
        }
        return sb.ToString();
    }

    private static void AppendQuoted(StringBuilder sb, string arg)
    {
        sb.Append('"');
        var backslashes = 0;
        foreach (var c in arg)
        {
            // Backslashes are counted rather than copied, because how many are written depends on
            // what follows them.
            if (c == '\\') { backslashes++; continue; }
            // A run of backslashes before a quote is doubled and one more escapes the quote, so
            // `a\"b` becomes `a\\\"b` and parses back to `a\"b`.
            if (c == '"') { sb.Append('\\', backslashes * 2 + 1); }
            else { sb.Append('\\', backslashes); }
            backslashes = 0;
            sb.Append(c);
        }
        // Trailing backslashes are doubled so they do not escape the closing quote: `C:\dir\`
        // becomes `"C:\dir\\"`.
        sb.Append('\\', backslashes * 2).Append('"');
    }

    private sealed class WtsProcessHandle(Process proc) : IAgentProcess
    {
        public int Id
        {
            // Id returns -1 instead of throwing once the process can no longer be queried.
            get { try { return proc.Id; } catch { return -1; } }
        }

        public async Task<int> WaitForExitAsync(CancellationToken ct)
        {
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            // ExitCode is only valid after the wait completes; cancellation throws before reaching
            // it.
            return proc.ExitCode;
        }

        public void Kill()
        {
            try { proc.Kill(entireProcessTree: false); } catch { /* best-effort */ }
            // The tree-wide kill runs only if the first kill did not end the process.
            try { if (!proc.HasExited) { proc.Kill(entireProcessTree: true); } } catch { }
        }

        public void Dispose() => proc.Dispose();
    }
}
