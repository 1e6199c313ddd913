/*
 * Times named code sections and keeps running statistics for each name, then turns them into text
 * reports. A caller gets a ProfileScope from Start, which holds the start timestamp. Disposing
 * that scope calls End, which folds the elapsed time into the entry stored under that name. The
 * entries live in one concurrent dictionary, and all three report methods read it while scopes on
 * other threads may still be adding to it.
 */
namespace SyriVan.Codec.Diagnostics;

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;

/// <summary>
/// Performance profiler for WSC codec operations.
/// </summary>
public class CodecProfiler
{
    /// <summary>
    /// Shared profiler for the process. The constructor is public, so other instances can exist,
    /// and each one keeps its own entries.
    /// </summary>
    private static readonly CodecProfiler _instance = new();
    private readonly ConcurrentDictionary<string, ProfileEntry> _entries = new();
    private readonly Stopwatch _globalStopwatch = Stopwatch.StartNew();
    /// <summary>
    /// Start and End each read this flag. Turning it off while a scope is open drops that
    /// measurement. A scope started while the flag was off never records, even if the flag is
    /// turned back on.
    /// </summary>
    private bool _enabled = true;

    public CodecProfiler() { }

    public static CodecProfiler Instance => _instance;

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    /// <summary>
    /// Start profiling a method.
    /// </summary>
    public ProfileScope Start(string functionName)
    {
        // A disabled scope carries no timestamp and a false flag, so its Dispose does nothing and
        // never reaches End.
        if (!_enabled) return new ProfileScope(this, functionName, 0, false);

        // These are raw Stopwatch timestamp units, counted at Stopwatch.Frequency per second, not
        // TimeSpan ticks. TicksToMs converts them.
        long startTicks = Stopwatch.GetTimestamp();
        return new ProfileScope(this, functionName, startTicks, true);
    }

    /// <summary>
    /// End profiling and record results.
    /// </summary>
    internal void End(string functionName, long startTicks)
    {
        if (!_enabled) return;

        long endTicks = Stopwatch.GetTimestamp();
        long elapsedTicks = endTicks - startTicks;

        // The first call for a name makes an entry whose total, min, max and last all equal that
        // call's time. Later calls fold their time into the existing entry.
        _entries.AddOrUpdate(functionName,
            addValueFactory: _ => new ProfileEntry
            {
                TotalTicks = elapsedTicks,
                CallCount = 1,
                MinTicks = elapsedTicks,
                MaxTicks = elapsedTicks,
                LastTicks = elapsedTicks
            },
            updateValueFactory: (_, entry) =>
            {
                // The entry is updated in place, so scopes of one name ending on several threads
                // take turns.
                lock (entry)
                {
                    entry.TotalTicks += elapsedTicks;
                    entry.CallCount++;
                    // MinTicks only shrinks after creation. Its long.MaxValue default is replaced
                    // at once by the add factory.
                    entry.MinTicks = Math.Min(entry.MinTicks, elapsedTicks);
                    entry.MaxTicks = Math.Max(entry.MaxTicks, elapsedTicks);
                    entry.LastTicks = elapsedTicks;
                }
                return entry;
            });
    }

    /// <summary>
    /// Reset all profiling data.
    /// </summary>
    public void Reset()
    {
        // A scope still open during Reset records into a fresh entry when it ends.
        _entries.Clear();
    }

    /// <summary>
    /// Get profiling report sorted by total time or by name.
    /// </summary>
    public string GetReport(bool sortByTotal = true)
    {
        if (_entries.IsEmpty)
            return "No profiling data available.";

        var sb = new StringBuilder();
        sb.AppendLine("╔════════════════════════════════════════════════════════════════════════════════════════════════════════════════════════╗");
        sb.AppendLine("║                                    WSC CODEC PERFORMANCE PROFILING REPORT                                              ║");
        sb.AppendLine("╠════════════════════════════════════════════════════════════════════════════════════════════════════════════════════════╣");
        sb.AppendLine("║ Function Name                                    │ Calls │   Total   │   Avg    │   Min    │   Max    │   Last   │  % ║");
        sb.AppendLine("╠══════════════════════════════════════════════════╪═══════╪═══════════╪══════════╪══════════╪══════════╪══════════╪════╣");

        // The default is the largest total first. The other choice sorts names by
        // ordinal-insensitive default string order.
        var sorted = sortByTotal
            ? _entries.OrderByDescending(e => e.Value.TotalTicks)
            : _entries.OrderBy(e => e.Key);

        // The sum of all per-name totals, used as the 100% base. Overlapping scopes are each
        // counted, so this can exceed the wall-clock time.
        long totalGlobalTicks = _entries.Sum(e => e.Value.TotalTicks);

        foreach (var kvp in sorted)
        {
            string name = kvp.Key;
            var entry = kvp.Value;

            double totalMs = TicksToMs(entry.TotalTicks);
            // CallCount is at least 1, because entries are created with 1. Integer division rounds
            // the average down before conversion, e.g. 10 ticks over 3 calls gives 3 ticks.
            double avgMs = TicksToMs(entry.TotalTicks / entry.CallCount);
            double minMs = TicksToMs(entry.MinTicks);
            double maxMs = TicksToMs(entry.MaxTicks);
            double lastMs = TicksToMs(entry.LastTicks);
            // Shown with no decimals, so the column may not add up to exactly 100.
            double percentage = totalGlobalTicks > 0
                ? entry.TotalTicks * 100.0 / totalGlobalTicks
                : 0;

            // Truncate long names
            string displayName = name.Length > 48 ? name.Substring(0, 45) + "..." : name;

            // Names over 48 characters are cut to 45 plus "...", which keeps the column at 48. A
            // 60-character name shows only its first 45 characters.
            sb.AppendLine($"║ {displayName,-48} │ {entry.CallCount,5} │ {totalMs,7:F2}ms │ {avgMs,6:F2}ms │ {minMs,6:F2}ms │ {maxMs,6:F2}ms │ {lastMs,6:F2}ms │ {percentage,2:F0}%║");
        }

        sb.AppendLine("╚════════════════════════════════════════════════════════════════════════════════════════════════════════════════════════╝");

        double totalProfiledMs = TicksToMs(totalGlobalTicks);
        sb.AppendLine($"Total measured time: {totalProfiledMs:F2}ms");
        sb.AppendLine($"Total function calls: {_entries.Sum(e => e.Value.CallCount):N0}");

        return sb.ToString();
    }

    /// <summary>
    /// Get a compact summary of top functions.
    /// </summary>
    public string GetSummary()
    {
        if (_entries.IsEmpty)
            return "No profiling data available.";

        var sb = new StringBuilder();

        // Top 10 slowest
        sb.AppendLine("🔍 TOP 10 SLOWEST FUNCTIONS:");
        // A one-character string padded with the same character gives a rule of 80 dashes.
        sb.AppendLine("─".PadRight(80, '─'));

        // Yields fewer than ten lines when fewer names exist.
        var topFunctions = _entries
            .OrderByDescending(e => e.Value.TotalTicks)
            .Take(10);

        long totalTicks = _entries.Sum(e => e.Value.TotalTicks);
        int rank = 1;

        foreach (var kvp in topFunctions)
        {
            double totalMs = TicksToMs(kvp.Value.TotalTicks);
            // Same rounded-down tick average as in GetReport.
            double avgMs = TicksToMs(kvp.Value.TotalTicks / kvp.Value.CallCount);
            double percentage = totalTicks > 0
                ? kvp.Value.TotalTicks * 100.0 / totalTicks
                : 0;

            sb.AppendLine($"{rank,2}. {kvp.Key,-50} {totalMs,7:F2}ms ({percentage,5:F1}%) [{kvp.Value.CallCount,4}× @ {avgMs,6:F3}ms avg]");
            rank++;
        }

        sb.AppendLine("─".PadRight(80, '─'));
        sb.AppendLine($"Total: {TicksToMs(totalTicks):F2}ms | Calls: {_entries.Sum(e => e.Value.CallCount):N0}");

        return sb.ToString();
    }

    /// <summary>
    /// Get report grouped by the name prefix before the first dot.
    /// </summary>
    public string GetHierarchicalReport()
    {
        if (_entries.IsEmpty)
            return "No profiling data available.";

        var sb = new StringBuilder();
        sb.AppendLine("📊 HIERARCHICAL PERFORMANCE BREAKDOWN:");
        sb.AppendLine("═".PadRight(80, '═'));

        // The key is the text before the first dot, so "Decoder.Read" goes under "Decoder". Names
        // with no dot go under "Other", together with any name that really starts "Other.". A name
        // that starts with a dot gets an empty key.
        var byPrefix = _entries
            .GroupBy(e => e.Key.Contains('.') ? e.Key.Substring(0, e.Key.IndexOf('.')) : "Other")
            .OrderByDescending(g => g.Sum(e => e.Value.TotalTicks));

        long totalTicks = _entries.Sum(e => e.Value.TotalTicks);

        foreach (var group in byPrefix)
        {
            long groupTicks = group.Sum(e => e.Value.TotalTicks);
            double groupMs = TicksToMs(groupTicks);
            double groupPercent = totalTicks > 0 ? groupTicks * 100.0 / totalTicks : 0;

            sb.AppendLine();
            sb.AppendLine($"▶ {group.Key}: {groupMs:F2}ms ({groupPercent:F1}%)");
            sb.AppendLine("  " + "─".PadRight(78, '─'));

            foreach (var kvp in group.OrderByDescending(e => e.Value.TotalTicks))
            {
                string displayName = kvp.Key;
                var entry = kvp.Value;

                double totalMs = TicksToMs(entry.TotalTicks);
                double avgMs = TicksToMs(entry.TotalTicks / entry.CallCount);
                // This share is taken within the group, not of the overall total.
                double percentage = groupTicks > 0
                    ? entry.TotalTicks * 100.0 / groupTicks
                    : 0;

                // Remove prefix from display name
                if (displayName.Contains('.'))
                {
                    // Drops everything up to the first dot and indents by two spaces, e.g. "A.B.C"
                    // shows as "  B.C". Dotless names in "Other" are left as they are.
                    displayName = "  " + displayName.Substring(displayName.IndexOf('.') + 1);
                }

                sb.AppendLine($"  {displayName,-50} {totalMs,7:F2}ms ({percentage,5:F1}%) [{entry.CallCount,4}× @ {avgMs,6:F3}ms]");
            }
        }

        sb.AppendLine();
        sb.AppendLine("═".PadRight(80, '═'));
        sb.AppendLine($"Total: {TicksToMs(totalTicks):F2}ms");

        return sb.ToString();
    }

    private static double TicksToMs(long ticks)
    {
        // Casting to double before multiplying keeps large tick counts from overflowing a long.
        // With a frequency of 10,000,000, 25,000 ticks gives 2.5 ms.
        return (double)ticks * 1000 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Represents a single profiling entry's cumulative statistics.
    /// </summary>
    private class ProfileEntry
    {
        /// <summary>The total accumulated execution duration in raw stopwatch ticks.</summary>
        public long TotalTicks { get; set; }
        /// <summary>The total number of times this scope was executed and measured.</summary>
        public int CallCount { get; set; }
        /// <summary>The minimum execution duration in raw stopwatch ticks.</summary>
        public long MinTicks { get; set; } = long.MaxValue;
        /// <summary>The maximum execution duration in raw stopwatch ticks.</summary>
        public long MaxTicks { get; set; }
        /// <summary>The execution duration of the most recent invocation, in raw stopwatch ticks.</summary>
        public long LastTicks { get; set; }
    }

    /// <summary>
/// Disposable performance scope. Use with using statement for automatic timing.
/// </summary>
public readonly struct ProfileScope : IDisposable
{
    /// <summary>
    /// A default ProfileScope has a null profiler and a false flag, so disposing it does nothing.
    /// </summary>
    private readonly CodecProfiler _profiler;
    private readonly string _functionName;
    private readonly long _startTicks;
    private readonly bool _enabled;

    /// <summary>
    /// Internal, so scopes outside this assembly come only from Start.
    /// </summary>
    internal ProfileScope(CodecProfiler profiler, string functionName, long startTicks, bool enabled)
    {
        _profiler = profiler;
        _functionName = functionName;
        _startTicks = startTicks;
        _enabled = enabled;
    }

    /// <summary>
    /// Records the elapsed execution duration to the profiler.
    /// </summary>
    public void Dispose()
    {
        if (_enabled)
        {
            // Each Dispose call with the flag set records one more measurement. A scope, or a copy
            // of it, that is disposed twice counts twice, with the second duration measured from
            // the same start.
            _profiler.End(_functionName, _startTicks);
        }
    }
}
}
