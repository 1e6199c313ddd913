/*
 * Keeps a record of testing progress (phase, sprint, scenario statuses, baseline figures, crash
 * count and total time) in a JSON file in the current working directory, so that it survives a
 * process crash. The constructor loads the file, and every mutating method except
 * IncrementTestingTime writes it back at once. A timer also saves every ten seconds. All access
 * goes through one reentrant object lock, which lets the mutators call SaveState while holding it.
 * GetState hands out a deep copy instead of the live object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace SyriVan.Shared.Diagnostics
{
    /// <summary>
    /// Verwaltet Testing-State über Crashes hinweg
    /// Speichert in JSON, lädt bei Start
    /// </summary>
    public class TestingStateManager
    {
        private const string STATE_FILE = "testing_state.json";
        private TestingState _state;
        /// <summary>
        /// Fires first ten seconds after construction and then every ten seconds until Dispose;
        /// each tick rewrites the file even when nothing changed.
        /// </summary>
        private Timer? _autoSaveTimer;
        private readonly JsonSerializerOptions _jsonOptions;
        /// <summary>
        /// Timer callbacks run on thread-pool threads, so this lock also orders them against the
        /// public methods.
        /// </summary>
        private readonly object _lock = new object();

        public TestingStateManager()
        {
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            };
            _state = new TestingState();
            LoadState();

            // Auto-save every 10s
            _autoSaveTimer = new Timer(_ => SaveState(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        public void LoadState()
        {
            lock (_lock)
            {
                if (File.Exists(STATE_FILE))
                {
                    try
                    {
                        string json = File.ReadAllText(STATE_FILE);
                        // A file holding only the JSON null yields the default state.
                        _state = JsonSerializer.Deserialize<TestingState>(json, _jsonOptions) ?? new TestingState();
                        Console.WriteLine($"✅ Testing-State geladen: {_state.CurrentPhase}, " +
                                        $"Scenario: {_state.CurrentScenario}, " +
                                        $"Crashes: {_state.CrashCount}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"⚠️ Fehler beim Laden des Testing-State: {ex.Message}");
                        // The unreadable file is not deleted; the next save overwrites it, at the
                        // latest at the next timer tick.
                        _state = new TestingState();
                    }
                }
                else
                {
                    _state = new TestingState();
                    Console.WriteLine("📝 Neuer Testing-State erstellt");
                }
            }
        }

        public void SaveState()
        {
            lock (_lock)
            {
                try
                {
                    // Every save stamps the time, timer ticks included, so LastCheckpoint shows
                    // when the file was last written rather than when anything changed.
                    _state.LastCheckpoint = DateTime.UtcNow;
                    string json = JsonSerializer.Serialize(_state, _jsonOptions);
                    // Written aside and moved over the file, so a crash mid-write never leaves it truncated.
                    File.WriteAllText(STATE_FILE + ".tmp", json);
                    File.Move(STATE_FILE + ".tmp", STATE_FILE, overwrite: true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"⚠️ Fehler beim Speichern des Testing-State: {ex.Message}");
                }
            }
        }

        public void RecordCrash(string reason)
        {
            lock (_lock)
            {
                // The count accumulates across restarts because it is loaded from the file; only
                // Reset or a missing or unreadable file returns it to 0.
                _state.CrashCount++;
                _state.LastCrashReason = reason;
                _state.LastCrashTime = DateTime.UtcNow;
                SaveState();
                Console.WriteLine($"💥 Crash aufgezeichnet: {reason} (Gesamt: {_state.CrashCount})");
            }
        }

        public void UpdateProgress(string scenario, string status)
        {
            lock (_lock)
            {
                // A new status for a scenario already present replaces the earlier one, and that
                // scenario also becomes the current one.
                _state.ScenarioProgress[scenario] = status;
                _state.CurrentScenario = scenario;
                SaveState();
            }
        }

        public void UpdatePhase(string phase, int sprint)
        {
            lock (_lock)
            {
                _state.CurrentPhase = phase;
                _state.CurrentSprint = sprint;
                SaveState();
            }
        }

        public void RecordBaselineMetric(string scenario, BaselineMetrics metrics)
        {
            lock (_lock)
            {
                _state.BaselineMetrics[scenario] = metrics;
                SaveState();
            }
        }

        public void IncrementTestingTime(int seconds)
        {
            lock (_lock)
            {
                // Not saved here; the sum reaches disk with the next timer tick or other save, so
                // a crash can lose up to ten seconds of increments.
                _state.TotalTestingTimeSeconds += seconds;
            }
        }

        /// <summary>
        /// The round trip through JSON with the same options gives the caller an independent
        /// object, so changes to it never reach the stored state.
        /// </summary>
        public TestingState GetState()
        {
            lock (_lock)
            {
                // Deep copy für Thread-Safety
                return JsonSerializer.Deserialize<TestingState>(JsonSerializer.Serialize(_state, _jsonOptions), _jsonOptions) ?? new TestingState();
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _state = new TestingState();
                SaveState();
                Console.WriteLine("🔄 Testing-State zurückgesetzt");
            }
        }

        public void Dispose()
        {
            _autoSaveTimer?.Dispose();
            // This final save, made after the timer is disposed, writes the state reached at
            // shutdown.
            SaveState();
        }
    }

    public class TestingState
    {
        /// <summary>
        /// These defaults apply to a fresh state and to any property missing from a loaded file.
        /// </summary>
        public string CurrentPhase { get; set; } = "Phase1_Baseline";
        public string CurrentScenario { get; set; } = "Scenario1_Idle";
        public Dictionary<string, string> ScenarioProgress { get; set; } = new();
        public Dictionary<string, BaselineMetrics> BaselineMetrics { get; set; } = new();
        public DateTime LastCheckpoint { get; set; } = DateTime.UtcNow;
        public int CurrentSprint { get; set; }
        public int TotalTestingTimeSeconds { get; set; }
        public int CrashCount { get; set; }
        /// <summary>
        /// Null until the first crash; with WhenWritingNull it is left out of the file while null.
        /// </summary>
        public DateTime? LastCrashTime { get; set; }
        public string LastCrashReason { get; set; } = "";
    }

    public class BaselineMetrics
    {
        public double E2ELatencyMs { get; set; }
        public double ChangedTilesPercent { get; set; }
        public double HostEncodeMs { get; set; }
        public double ClientDecodeMs { get; set; }
        public double ClientRenderMs { get; set; }
        public double NetworkThroughputMbps { get; set; }
        public double CacheHitRatePercent { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public int SampleCount { get; set; }

        public override string ToString()
        {
            // Figures use one decimal place, and Timestamp is not printed.
            return $"E2E={E2ELatencyMs:F1}ms, Changed={ChangedTilesPercent:F1}%, " +
                   $"Encode={HostEncodeMs:F1}ms, Decode={ClientDecodeMs:F1}ms, " +
                   $"Render={ClientRenderMs:F1}ms, Throughput={NetworkThroughputMbps:F1}Mbps, " +
                   $"CacheHit={CacheHitRatePercent:F1}% (n={SampleCount})";
        }
    }
}
