using System.IO;
namespace SyriVan.HostSupervision;

/// <summary>
/// Где искать исполняемый файл демона-агента.
/// </summary>
public static class AgentExePaths
{
    // Имя исполняемого файла агента на Windows.
    public const string WindowsAgentExe = "SyriVan.Host.Daemon.exe";

    /// <summary>
    /// Кандидаты в порядке приоритета: (1) явный <c>overridePath</c>,
    /// (2) <c>exeName</c> в базовом каталоге сервиса.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string? serviceBaseDir, string? overridePath, string exeName)
    {
        // The override always comes first; blank inputs add nothing, so the list may be empty.
        var list = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(overridePath)) list.Add(overridePath);
        if (!string.IsNullOrWhiteSpace(serviceBaseDir) && !string.IsNullOrWhiteSpace(exeName))
            list.Add(Path.Combine(serviceBaseDir, exeName));

        return list;
    }
}
