/*
 * Defines the supervision seams: a launcher turns a launch spec into a process handle that can be
 * awaited, killed and disposed, and a session supervisor exposes its state, events, start, stop
 * and restart.
 */
namespace SyriVan.HostSupervision;

public interface IAgentLauncher
{
    IAgentProcess Launch(AgentLaunchSpec spec);
}

public interface IAgentProcess : IDisposable
{
    int Id { get; }
    Task<int> WaitForExitAsync(CancellationToken ct);
    void Kill();
}

public interface ISessionSupervisor : IAsyncDisposable
{
    SupervisorState State { get; }
    event EventHandler<SupervisorEventArgs>? Event;

    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
    void RestartCurrentAgent();
}
