using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace SyriVan.Shared.Diagnostics
{
    /// <summary>
    /// Zentrales Write-Serializing Diag-Log fuer alle Prozesse.
    /// Zero-Overhead fuer Production: Append() ist no-op wenn Logger
    /// nicht aktiv ist.
    ///
    /// Aktivierung:
    ///   SYRIVAN_DIAG_LOG=c:\temp\host_diag.log   (oder c:\temp\client_diag.log)
    /// Bei Aktivierung: alle Aufrufe landen in der ConcurrentQueue, ein
    /// Drain-Background-Thread schreibt sie appendend in die Datei.
    /// Process-weit ein einziger Singleton-State, ueber DiagLog.Append()
    /// fuer alle erreichbar.
    /// </summary>
    public static class DiagLog
    {
        // Singleton-State (process-weit, nicht instance-gebunden)
        // Max 10,000 Eintraege in der Queue — bei Ueberschreitung gehen Eintraege verloren
        // Dies verhindert Out-of-Memory bei extremen Logaufkommen
        private const int MAX_QUEUE_SIZE = 10000;
        
        /// <summary>
        /// Entries are queued lock-free by callers and written to disk only by the drain thread, so
        /// Append never blocks on file I/O.
        /// </summary>
        private static readonly ConcurrentQueue<string> _queue = new();
        private static readonly ManualResetEventSlim _signal = new(false);
        private static Thread? _drainThread;
        private static string? _logFilePath;
        private static volatile bool _enabled;
        private static volatile bool _stopRequested;
        private static int _droppedCount; // Zaehler fuer verworfene Eintraege

        /// <summary>
        /// Runs once per process on first use of DiagLog; if the variable is unset or empty,
        /// logging stays off and no thread is started.
        /// </summary>
        static DiagLog()
        {
            // ENV-Konvention:
            //   SYRIVAN_DIAG_LOG=1 (oder true)          -> default c:\Temp\host_diag.log
            //   SYRIVAN_DIAG_LOG=<explicit-filepath>    -> nimm den explizit gesetzten Pfad
            try
            {
                var envVal = Environment.GetEnvironmentVariable("SYRIVAN_DIAG_LOG");
                if (string.IsNullOrEmpty(envVal)) return;
                if (envVal == "1" || envVal.Equals("true", StringComparison.OrdinalIgnoreCase))
                    _logFilePath = @"c:\Temp\host_diag.log";
                else
                    _logFilePath = envVal;

                var dir = Path.GetDirectoryName(_logFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Enabled is set before the drain thread starts so entries appended right away are
                // kept; if a later step throws, the catch turns it off again.
                _enabled = true;

                _drainThread = new Thread(DrainLoop)
                {
                    Name = "SyriVan-DiagLog-Drain",
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal
                };
                _drainThread.Start();

                // Without this hook the background thread would be killed at exit and queued lines
                // would be lost.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
            }
            catch (Exception ex)
            {
                _enabled = false;
                try
                {
                    Console.Error.WriteLine($"[DIAG-LOG] Init failed for path '{_logFilePath}': {ex.Message}. Diagnostic logging disabled.");
                }
                catch { } // Even console might be unavailable in headless mode
            }
        }

        public static bool IsEnabled => _enabled;

        /// <summary>
        /// Append a line. No-op wenn Logging nicht aktiv ist. Lock-frei,
        /// ConcurrentQueue + ManualResetEventSlim. Timestamp wird der
        /// Zeile vorangestellt (HH:mm:ss.fff).
        /// </summary>
        public static void Append(string line)
        {
            // The count check and the enqueue are not atomic, so under contention the queue can
            // briefly exceed MAX_QUEUE_SIZE by a few entries.
            if (!_enabled) return;
            // Backpressure: Bei voller Queue Eintrag verwerfen statt OOM
            if (_queue.Count >= MAX_QUEUE_SIZE)
            {
                Interlocked.Increment(ref _droppedCount);
                return;
            }
            _queue.Enqueue($"[{DateTime.Now:HH:mm:ss.fff}] {line}");
            _signal.Set();
        }

        private static void DrainLoop()
        {
            while (!_stopRequested)
            {
                // The one-second timeout means lines are flushed even if a Set is missed between
                // Wait and Reset.
                _signal.Wait(TimeSpan.FromSeconds(1));
                // Resetting after the wait and before the flush means a Set that arrives during
                // the flush starts another round.
                _signal.Reset();
                try { FlushPending(); } catch { /* ignore — best-effort */ }
            }
            // Final flush nach Stop-Signal
            try { FlushPending(); } catch { }
        }

        private static void FlushPending()
        {
            if (_queue.IsEmpty || _logFilePath is null) return;
            // The file is reopened for each batch and shared for reading, so the log can be tailed
            // while the process runs.
            using var fs = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096);
            using var sw = new StreamWriter(fs);
            while (_queue.TryDequeue(out var line))
                sw.WriteLine(line);
            // Log dropped entries count if any
            var dropped = Interlocked.Exchange(ref _droppedCount, 0);
            if (dropped > 0)
                sw.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [DIAG-LOG] WARNING: Dropped {dropped} log entries (queue full)");
        }

        private static void Shutdown()
        {
            _stopRequested = true;
            _signal.Set();
            // Waits at most two seconds for the final flush so process exit is never held up
            // longer.
            _drainThread?.Join(2000);
        }
    }
}
