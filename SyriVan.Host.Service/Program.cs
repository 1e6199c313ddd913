using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace SyriVan.Host.Service;

/// <summary>
/// The host service's start: a generic host. Under the service control manager its lifetime is
/// <see cref="SessionAwareServiceLifetime"/>, which feeds session changes to the one shared
/// <see cref="SessionChangeBroker"/>; on Windows the service checks for its own updates at start and then
/// periodically. Anywhere else it runs as a console host until stopped.
/// </summary>
internal static class Program
{
    private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(6);

    public static async Task Main(string[] args)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args);
        builder.Services.AddSingleton<SessionChangeBroker>();

        if (OperatingSystem.IsWindows())
        {
            if (WindowsServiceHelpers.IsWindowsService())
            {
                builder.Services.AddWindowsService(o => o.ServiceName = "SyriVanHostService");
                // Registered after AddWindowsService so it replaces the plain service lifetime.
                builder.Services.AddSingleton<IHostLifetime, SessionAwareServiceLifetime>();
            }
            builder.Services.AddHostedService<UpdateLoop>();
        }
        else
        {
            Console.WriteLine("[service] not on Windows: running as a console host; the self-updater and " +
                              "session-change notifications are Windows-only.");
        }

        await builder.Build().RunAsync();
    }

    /// <summary>Runs <see cref="ServiceUpdater.CheckAndApplyAsync"/> at start and then every few hours.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private sealed class UpdateLoop(ILogger<UpdateLoop> logger) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var updater = new ServiceUpdater(msg => logger.LogInformation("[updater] {Message}", msg));
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    await updater.CheckAndApplyAsync(stoppingToken);
                    await Task.Delay(UpdateCheckInterval, stoppingToken);
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
        }
    }
}
