/*
 * Declares the supervisor's lifecycle states, the event kinds it raises with their payload, and
 * the kinds of session change it tells apart.
 */
namespace SyriVan.HostSupervision;

public enum SupervisorState
{
    Idle,
    Starting,
    Running,
    Restarting,
    Stopping,
    Stopped
}

public enum SupervisorEventKind
{
    AgentLaunched,
    AgentExited,
    RestartScheduled,
    HealthyUptimeReached,
    Stopped
}

/// <summary>
/// Only Kind is required; the nullable values stay null when not set, and Attempt defaults to zero.
/// </summary>
public sealed class SupervisorEventArgs : EventArgs
{
    public required SupervisorEventKind Kind { get; init; }
    public int? AgentProcessId { get; init; }
    public int? ExitCode { get; init; }
    public int Attempt { get; init; }
    public TimeSpan? RestartDelay { get; init; }
    public string? Message { get; init; }
}

public enum SessionChangeKind
{
    ConsoleConnect,
    ConsoleDisconnect,
    RemoteConnect,
    RemoteDisconnect,
    SessionLogon,
    SessionLogoff,
    SessionLock,
    SessionUnlock,
    Other
}
