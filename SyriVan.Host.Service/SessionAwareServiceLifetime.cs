/*
 * Extends the Windows service lifetime so that session changes reported by the Service Control
 * Manager reach a SessionChangeBroker. The constructor opts the service in to session
 * notifications. Each notification's reason is translated into a SessionChangeKind, its session id
 * is converted to uint, and the broker is raised before the base lifetime handles the event.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using SyriVan.HostSupervision;

namespace SyriVan.Host.Service;

/// <summary>Windows SCM session-change callbacks arrive in a runtime hook, not through BackgroundService.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SessionAwareServiceLifetime : WindowsServiceLifetime
{
    /// <summary>
    /// Injected shared broker that receives every session change this lifetime sees.
    /// </summary>
    private readonly SessionChangeBroker _broker;

    public SessionAwareServiceLifetime(
        Microsoft.Extensions.Hosting.IHostEnvironment environment,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime applicationLifetime,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        Microsoft.Extensions.Options.IOptions<Microsoft.Extensions.Hosting.HostOptions> optionsAccessor,
        Microsoft.Extensions.Options.IOptions<Microsoft.Extensions.Hosting.WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor,
        SessionChangeBroker broker)
        : base(
            environment,
            applicationLifetime,
            loggerFactory,
            optionsAccessor,
            windowsServiceOptionsAccessor)
    {
        _broker = broker;
        // Without this flag the SCM does not deliver session-change notifications, so
        // OnSessionChange would never run; it must be set before the service starts.
        CanHandleSessionChangeEvent = true;
    }

    protected override void OnSessionChange(System.ServiceProcess.SessionChangeDescription changeDescription)
    {
        // The unchecked cast reinterprets the int's bits rather than throwing, so -1 would become
        // 4294967295.
        _broker.Raise(Map(changeDescription.Reason), unchecked((uint)changeDescription.SessionId));
        base.OnSessionChange(changeDescription);
    }

    private static SessionChangeKind Map(System.ServiceProcess.SessionChangeReason reason)
    {
        // Any reason not listed here, such as SessionRemoteControl, becomes Other, so an unmapped
        // reason never throws.
        return reason switch
        {
            System.ServiceProcess.SessionChangeReason.ConsoleConnect => SessionChangeKind.ConsoleConnect,
            System.ServiceProcess.SessionChangeReason.ConsoleDisconnect => SessionChangeKind.ConsoleDisconnect,
            System.ServiceProcess.SessionChangeReason.RemoteConnect => SessionChangeKind.RemoteConnect,
            System.ServiceProcess.SessionChangeReason.RemoteDisconnect => SessionChangeKind.RemoteDisconnect,
            System.ServiceProcess.SessionChangeReason.SessionLogon => SessionChangeKind.SessionLogon,
            System.ServiceProcess.SessionChangeReason.SessionLogoff => SessionChangeKind.SessionLogoff,
            System.ServiceProcess.SessionChangeReason.SessionLock => SessionChangeKind.SessionLock,
            System.ServiceProcess.SessionChangeReason.SessionUnlock => SessionChangeKind.SessionUnlock,
            _ => SessionChangeKind.Other
        };
    }
}
