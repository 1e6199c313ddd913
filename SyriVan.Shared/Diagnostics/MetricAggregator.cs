/*
 * Collects per-frame measurements in memory, grouped under a key built as phase, underscore,
 * scenario, and persists them to a JSON file resolved against the current working directory. The
 * constructor loads any earlier file, and AddFrameMetric appends a frame and writes the whole
 * store after every 100 additions. GetSummary and GetAllSummaries reduce a group to averages,
 * extremes and a 95th percentile of end-to-end latency. Every public method takes the same object
 * lock, and because that lock is reentrant, methods already holding it can call SaveMetrics and
 * GetSummary directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SyriVan.Shared.Diagnostics
{
    /// <summary>
    /// Aggregiert Metriken ueber mehrere Test-Runs hinweg
    /// Speichert in JSON fuer Vergleich und Auswertung
    /// </summary>
    public class MetricAggregator
    {
        private const string METRICS_FILE = "aggregated_metrics.json";
        private AggregatedMetrics _metrics;
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Counts additions since the last automatic save; Clear and manual SaveMetrics calls leave
        /// it unchanged, so the next auto-save still comes 100 additions after the previous one.
        /// </summary>
        private int _framesSinceLastSave;
        private const int AUTO_SAVE_INTERVAL = 100; // Save every 100 frames
        private readonly object _lock = new object();

        public MetricAggregator()
        {
            // Load and save share these options, so property names written in camel case match
            // again when read back.
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };
            // Gives the field a value before LoadMetrics runs; LoadMetrics replaces it in every
            // branch.
            _metrics = new AggregatedMetrics();
            LoadMetrics();
        }

        public void LoadMetrics()
        {
            lock (_lock)
            {
                if (File.Exists(METRICS_FILE))
                {
                    try
                    {
                        string json = File.ReadAllText(METRICS_FILE);
                        // A file holding only the JSON null yields a fresh empty store instead of
                        // a null field.
                        _metrics = JsonSerializer.Deserialize<AggregatedMetrics>(json, _jsonOptions) ?? new AggregatedMetrics();
                        Console.WriteLine($"✅ Aggregierte Metriken geladen: {_metrics.FrameMetrics.Count} Kategorien");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"⚠️ Fehler beim Laden der Metriken: {ex.Message}");
                        // The unreadable file is not deleted; the empty store overwrites it at the
                        // next save.
                        _metrics = new AggregatedMetrics();
                    }
                }
                else
                {
                    _metrics = new AggregatedMetrics();
                    Console.WriteLine("📝 Neue Metriken-Datei erstellt");
                }
            }
        }

        public void SaveMetrics()
        {
            lock (_lock)
            {
                try
                {
                    string json = JsonSerializer.Serialize(_metrics, _jsonOptions);
                    // Overwrites the whole file each time, so the cost grows with the total number
                    // of stored frames. Written aside and moved over the file, so a crash mid-write
                    // never leaves it truncated.
                    File.WriteAllText(METRICS_FILE + ".tmp", json);
                    File.Move(METRICS_FILE + ".tmp", METRICS_FILE, overwrite: true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ Fehler beim Speichern der Metriken: {ex.Message}");
                }
            }
        }

        public void AddFrameMetric(string phase, string scenario, FrameMetrics metric)
        {
            lock (_lock)
            {
                // Example: phase "P1" and scenario "Idle" give the key "P1_Idle".
                string key = $"{phase}_{scenario}";

                if (!_metrics.FrameMetrics.ContainsKey(key))
                    _metrics.FrameMetrics[key] = new List<FrameMetrics>();

                _metrics.FrameMetrics[key].Add(metric);

                // Auto-save every N frames
                _framesSinceLastSave++;
                // With the interval at 100, the 100th, 200th and later additions each trigger a
                // save, so as long as each save succeeds a crash loses at most the 99 frames added
                // since then.
                if (_framesSinceLastSave >= AUTO_SAVE_INTERVAL)
                {
                    SaveMetrics();
                    _framesSinceLastSave = 0;
                }
            }
        }

        public MetricSummary GetSummary(string phase, string scenario)
        {
            lock (_lock)
            {
                string key = $"{phase}_{scenario}";

                // An unknown key and an empty list both give a summary with Count 0 and every
                // figure 0, which ToString prints as having no data.
                if (!_metrics.FrameMetrics.TryGetValue(key, out var frameMetrics) || frameMetrics.Count == 0)
                {
                    return new MetricSummary { Phase = phase, Scenario = scenario };
                }

                // Percentile receives its own list of latencies and sorts that copy, so the stored
                // frame order is left intact.
                return new MetricSummary
                {
                    Phase = phase,
                    Scenario = scenario,
                    Count = frameMetrics.Count,
                    AvgE2ELatencyMs = frameMetrics.Average(f => f.E2ELatencyMs),
                    MinE2ELatencyMs = frameMetrics.Min(f => f.E2ELatencyMs),
                    MaxE2ELatencyMs = frameMetrics.Max(f => f.E2ELatencyMs),
                    P95E2ELatencyMs = Percentile(frameMetrics.Select(f => f.E2ELatencyMs).ToList(), 0.95),
                    AvgChangedTilesPercent = frameMetrics.Average(f => f.ChangedTilesPercent),
                    AvgHostEncodeMs = frameMetrics.Average(f => f.HostEncodeMs),
                    AvgClientDecodeMs = frameMetrics.Average(f => f.ClientDecodeMs),
                    AvgClientRenderMs = frameMetrics.Average(f => f.ClientRenderMs),
                    AvgNetworkThroughputMbps = frameMetrics.Average(f => f.NetworkThroughputMbps),
                    AvgCacheHitRatePercent = frameMetrics.Average(f => f.CacheHitRatePercent)
                };
            }
        }

        public Dictionary<string, MetricSummary> GetAllSummaries()
        {
            lock (_lock)
            {
                var summaries = new Dictionary<string, MetricSummary>();

                foreach (var key in _metrics.FrameMetrics.Keys)
                {
                    // Splits at the first underscore only. For phase "Phase1_Baseline" and
                    // scenario "Idle", the key "Phase1_Baseline_Idle" splits into "Phase1" and
                    // "Baseline_Idle". Joining them rebuilds the same key, so the lookup still
                    // succeeds, but the summary reports those split parts as Phase and Scenario.
                    var parts = key.Split('_', 2);
                    // Keys without any underscore can only come from a loaded file, and they are
                    // left out of the result.
                    if (parts.Length == 2)
                    {
                        summaries[key] = GetSummary(parts[0], parts[1]);
                    }
                }

                return summaries;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _metrics = new AggregatedMetrics();
                // The emptied store is written at once, so the earlier file content is gone even
                // if the process stops right after.
                SaveMetrics();
                Console.WriteLine("🔄 Alle Metriken gelöscht");
            }
        }

        public void Clear(string phase, string scenario)
        {
            lock (_lock)
            {
                string key = $"{phase}_{scenario}";
                // Remove on an absent key does nothing, yet the file is still rewritten.
                _metrics.FrameMetrics.Remove(key);
                SaveMetrics();
                Console.WriteLine($"🔄 Metriken für {key} gelöscht");
            }
        }

        public int GetFrameCount(string phase, string scenario)
        {
            lock (_lock)
            {
                string key = $"{phase}_{scenario}";
                return _metrics.FrameMetrics.TryGetValue(key, out var metrics) ? metrics.Count : 0;
            }
        }

        /// <summary>
        /// Nearest-rank lookup without interpolation: the index is the count times the fraction,
        /// truncated and capped at the last position. With 20 values and 0.95 the index is 19, the
        /// largest value; with 100 values it is 95, the 96th smallest.
        /// </summary>
        private static double Percentile(List<double> values, double percentile)
        {
            if (values.Count == 0) return 0;

            var sorted = values.OrderBy(x => x).ToList();
            int index = (int)(sorted.Count * percentile);
            return sorted[Math.Min(index, sorted.Count - 1)];
        }
    }

    public class AggregatedMetrics
    {
        public Dictionary<string, List<FrameMetrics>> FrameMetrics { get; set; } = new();
    }

    public class FrameMetrics
    {
        public double E2ELatencyMs { get; set; }
        public double ChangedTilesPercent { get; set; }
        public double HostEncodeMs { get; set; }
        public double ClientDecodeMs { get; set; }
        public double ClientRenderMs { get; set; }
        public double NetworkThroughputMbps { get; set; }
        public double CacheHitRatePercent { get; set; }
        public int FrameNumber { get; set; }
        /// <summary>
        /// Defaults to the creation time in UTC; when loading, the stored value overwrites it.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Zusammenfassung der Metriken für eine Phase/Szenario
    /// </summary>
    public class MetricSummary
    {
        public string Phase { get; set; } = "";
        public string Scenario { get; set; } = "";
        public int Count { get; set; }

        // E2E Latenz
        public double AvgE2ELatencyMs { get; set; }
        public double MinE2ELatencyMs { get; set; }
        public double MaxE2ELatencyMs { get; set; }
        public double P95E2ELatencyMs { get; set; }

        // Changed Tiles
        public double AvgChangedTilesPercent { get; set; }

        // Encoding/Decoding
        public double AvgHostEncodeMs { get; set; }
        public double AvgClientDecodeMs { get; set; }
        public double AvgClientRenderMs { get; set; }

        // Network
        public double AvgNetworkThroughputMbps { get; set; }
        public double AvgCacheHitRatePercent { get; set; }

        /// <summary>
        /// Formatiert die Zusammenfassung als Text
        /// </summary>
        public override string ToString()
        {
            // A zero count prints only the no-data text and hides the zero figures.
            if (Count == 0)
                return $"{Phase}/{Scenario}: Keine Daten";

            // Min and max latency are computed in the summary but are not part of this text; all
            // figures use one decimal place.
            return $"{Phase}/{Scenario}: " +
                   $"E2E={AvgE2ELatencyMs:F1}ms (P95={P95E2ELatencyMs:F1}ms), " +
                   $"Changed={AvgChangedTilesPercent:F1}%, " +
                   $"Encode={AvgHostEncodeMs:F1}ms, " +
                   $"Decode={AvgClientDecodeMs:F1}ms, " +
                   $"Render={AvgClientRenderMs:F1}ms, " +
                   $"Throughput={AvgNetworkThroughputMbps:F1}Mbps, " +
                   $"CacheHit={AvgCacheHitRatePercent:F1}% " +
                   $"(n={Count})";
        }
    }
}
