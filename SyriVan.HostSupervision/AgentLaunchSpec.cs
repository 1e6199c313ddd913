/*
 * Describes an agent process to start: its required executable path, its arguments, and an
 * optional working directory and environment.
 */
namespace SyriVan.HostSupervision;

public sealed class AgentLaunchSpec
{
    public required string ExecutablePath { get; init; }
    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();
    public string? WorkingDirectory { get; init; }
    public IReadOnlyDictionary<string, string>? Environment { get; init; }
}
