namespace SyriVan.HostSupervision;

/// <summary>
/// Решает режим хоста на рантайме: сначала аргумент командной строки, затем
/// переменная окружения; иначе неинтерактивный процесс на Windows считается
/// сервисом (Service), всё прочее — Portable.
/// </summary>
public static class HostRunModeDetector
{
    public const string ModeEnvVar = "SYRIVAN_HOST_MODE";

    /// <summary>Аргумент командной строки, задающий режим хоста.</summary>
    public const string ModeArg = "--syrivan-mode";

    /// <summary>Аргумент командной строки с per-launch nonce.</summary>
    public const string NonceArg = "--syrivan-nonce";

    public const string NonceEnvVar = "SYRIVAN_AGENT_NONCE";

    /// <summary>
    /// Argument beats environment; values that are unparsable or blank fall through to the next
    /// source.
    /// </summary>
    public static HostRunMode Detect(string[]? args = null)
    {
        string? fromArg = ArgValue(args, ModeArg);
        if (!string.IsNullOrWhiteSpace(fromArg)
            && Enum.TryParse(fromArg, ignoreCase: true, out HostRunMode argMode))
        {
            return argMode;
        }

        string? fromEnv = Environment.GetEnvironmentVariable(ModeEnvVar);
        if (!string.IsNullOrWhiteSpace(fromEnv)
            && Enum.TryParse(fromEnv, ignoreCase: true, out HostRunMode envMode))
        {
            return envMode;
        }

        // Без явного режима: неинтерактивный процесс на Windows — сервис.
        return OperatingSystem.IsWindows() && !Environment.UserInteractive
            ? HostRunMode.Service
            : HostRunMode.Portable;
    }

    public static string? ArgValue(string[]? args, string flag)
    {
        if (args is null) return null;
        // Stops one short of the end because a flag in last position has no value after it.
        for (int i = 0; i < args.Length - 1; i++)
        {
            // Flag matching is case-insensitive; the first occurrence wins.
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }

        return null;
    }
}
