using System.Net.Http.Json;
using System.Runtime.InteropServices;

namespace SyriVan.Shared.Telemetry;

/// <summary>
/// Reports how each connection attempt ended (path, NAT type, time to connect, or the failure's cause) to the
/// backend. A program sets <see cref="Instance"/> at start; while it is null nothing is reported. Reports
/// never throw: a lost report must not disturb the connection it describes.
/// </summary>
public sealed class ConnectionTelemetryReporter
{
    public static ConnectionTelemetryReporter? Instance { get; set; }

    private readonly HttpClient _http;

    public ConnectionTelemetryReporter(string apiBaseUrl)
    {
        // The trailing slash is forced so the relative path in PostAsync is added to the base path
        // instead of replacing its last segment: a base ending in /svc gives
        // /svc/api/v1/telemetry/connection. The 10 s timeout caps how long a report can stay
        // pending.
        _http = new HttpClient { BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Any other platform reports the free-form OS description rather than a fixed name.
    /// </summary>
    public static string CurrentPlatform() =>
        OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsMacOS() ? "macos"
        : OperatingSystem.IsLinux() ? "linux"
        : RuntimeInformation.OSDescription;

    public Task ReportSuccessAsync(
        string localRole,
        string? sessionId,
        string? natType,
        int timeToConnectMs,
        string? publicIp,
        int? publicPort,
        string? stunServer,
        int stunServersTried,
        string platform,
        string? hostVersion)
        => PostAsync(new Dictionary<string, object?>
        {
            ["local_role"] = localRole,
            ["outcome"] = "SUCCESS",
            ["session_id"] = sessionId,
            ["nat_type"] = natType,
            ["time_to_connect_ms"] = timeToConnectMs,
            ["public_ip"] = publicIp,
            ["public_port"] = publicPort,
            ["stun_server"] = stunServer,
            ["stun_servers_tried"] = stunServersTried,
            ["platform"] = platform,
            ["app_version"] = hostVersion,
        });

    /// <summary>
    /// A failure carries an outcome string chosen by the caller and sends no public port or STUN
    /// server.
    /// </summary>
    public Task ReportFailureAsync(
        string localRole,
        string outcome,
        string? sessionId,
        string? natType,
        int timeToConnectMs,
        string? publicIp,
        string? failureDetail,
        string platform,
        string? hostVersion,
        int stunServersTried)
        => PostAsync(new Dictionary<string, object?>
        {
            ["local_role"] = localRole,
            ["outcome"] = outcome,
            ["session_id"] = sessionId,
            ["nat_type"] = natType,
            ["time_to_connect_ms"] = timeToConnectMs,
            ["public_ip"] = publicIp,
            ["failure_detail"] = failureDetail,
            ["stun_servers_tried"] = stunServersTried,
            ["platform"] = platform,
            ["app_version"] = hostVersion,
        });

    private async Task PostAsync(Dictionary<string, object?> report)
    {
        try
        {
            // The response status is never checked, and a timeout or network error is swallowed
            // below, so callers never see a failed report.
            using var response = await _http.PostAsJsonAsync("api/v1/telemetry/connection", report).ConfigureAwait(false);
        }
        catch
        {
            // Telemetry is best-effort.
        }
    }
}
