/*
 * Times named operations with one Stopwatch per name and keeps the most recent durations per name
 * in a bounded list, from which GetStats derives average, extremes, percentiles and standard
 * deviation. Start and Stop must be paired by name. Measure wraps that pair around a delegate, and
 * RecordValue adds values measured elsewhere into the same lists. A single ReaderWriterLockSlim
 * guards both dictionaries: writers change timers or samples, while readers only compute
 * statistics and may run side by side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SyriVan.Shared.Diagnostics
{
    /// <summary>
    /// Misst Laufzeit-Metriken für Architektur-Tests
    /// Thread-safe und minimal-invasiv
    /// </summary>
    public class PerformanceMonitor
    {
        private readonly Dictionary<string, Stopwatch> _activeTimers = new();
        private readonly Dictionary<string, List<double>> _metrics = new();
        private readonly System.Threading.ReaderWriterLockSlim _lock = new(System.Threading.LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Upper bound on stored samples per name. A value of 0 leaves every list empty after each
        /// add, and a negative value makes the first list creation throw.
        /// </summary>
        private readonly int _maxSamplesPerMetric;

        public PerformanceMonitor(int maxSamplesPerMetric = 1000)
        {
            _maxSamplesPerMetric = maxSamplesPerMetric;
        }

        /// <summary>
        /// Startet eine Zeitmessung für eine Metrik
        /// </summary>
        public void Start(string metric)
        {
            _lock.EnterWriteLock();
            try
            {
                if (!_activeTimers.ContainsKey(metric))
                    _activeTimers[metric] = new Stopwatch();

                // Restart zeroes the stopwatch, so calling Start twice for one name discards the
                // first interval; overlapping timings of the same name share and reset one
                // stopwatch.
                _activeTimers[metric].Restart();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Stoppt eine Zeitmessung und gibt die Dauer zurück
        /// </summary>
        public double Stop(string metric)
        {
            _lock.EnterWriteLock();
            try
            {
                // Stop for a name that was never started returns 0 and records nothing.
                if (!_activeTimers.TryGetValue(metric, out var timer))
                    return 0;

                timer.Stop();
                double elapsed = timer.Elapsed.TotalMilliseconds;

                // Capacity is reserved up front, so the list does not grow while it fills to its
                // bound.
                if (!_metrics.ContainsKey(metric))
                    _metrics[metric] = new List<double>(_maxSamplesPerMetric);

                var values = _metrics[metric];
                // Each call adds one value, so removing one when the count passes the bound holds
                // the list at the bound: with a bound of 1000, the 1001st sample evicts the
                // oldest.
                values.Add(elapsed);

                // Ring-Buffer: Älteste Werte entfernen
                if (values.Count > _maxSamplesPerMetric)
                    values.RemoveAt(0);

                return elapsed;
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Misst die Dauer einer Aktion
        /// </summary>
        public double Measure(string metric, Action action)
        {
            Start(metric);
            try
            {
                action();
                return Stop(metric);
            }
            catch
            {
                // The failed run's duration is still recorded before the exception is rethrown
                // unchanged.
                Stop(metric);
                throw;
            }
        }

        /// <summary>
        /// Registriert einen Messwert direkt (ohne Stopwatch)
        /// Nützlich für externe Messungen wie Client-Render-Zeit
        /// </summary>
        public void RecordValue(string metric, double value)
        {
            _lock.EnterWriteLock();
            try
            {
                if (!_metrics.ContainsKey(metric))
                    _metrics[metric] = new List<double>(_maxSamplesPerMetric);

                var values = _metrics[metric];
                values.Add(value);

                if (values.Count > _maxSamplesPerMetric)
                    values.RemoveAt(0);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Misst die Dauer einer Funktion mit Rückgabe
        /// </summary>
        public T Measure<T>(string metric, Func<T> func)
        {
            Start(metric);
            try
            {
                return func();
            }
            finally
            {
                // Stop runs in finally, so both a returned value and an exception record the
                // elapsed time, as the Action overload does.
                Stop(metric);
            }
        }

        /// <summary>
        /// Gibt Statistiken für eine Metrik zurück
        /// </summary>
        public PerformanceStats GetStats(string metric)
        {
            _lock.EnterReadLock();
            try
            {
                if (!_metrics.TryGetValue(metric, out var values) || values.Count == 0)
                    return new PerformanceStats { MetricName = metric };

                // Percentiles need a sorted copy; average, min, max and deviation read the
                // unsorted list.
                var sorted = values.OrderBy(x => x).ToList();
                return new PerformanceStats
                {
                    MetricName = metric,
                    Count = values.Count,
                    Average = values.Average(),
                    Min = values.Min(),
                    Max = values.Max(),
                    P50 = Percentile(sorted, 0.50),
                    P95 = Percentile(sorted, 0.95),
                    P99 = Percentile(sorted, 0.99),
                    StdDev = CalculateStdDev(values)
                };
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Gibt alle gesammelten Statistiken zurück
        /// </summary>
        public Dictionary<string, PerformanceStats> GetAllStats()
        {
            _lock.EnterReadLock();
            try
            {
                var result = new Dictionary<string, PerformanceStats>();
                foreach (var metric in _metrics.Keys)
                {
                    // GetStats enters the read lock again on this thread, which SupportsRecursion
                    // permits; without it the nested call would throw LockRecursionException.
                    result[metric] = GetStats(metric);
                }
                return result;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Setzt alle Metriken zurück
        /// </summary>
        public void Reset()
        {
            _lock.EnterWriteLock();
            try
            {
                _metrics.Clear();
                // Active timers are dropped too, so a Stop for a timing started before Reset
                // returns 0.
                _activeTimers.Clear();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Setzt eine bestimmte Metrik zurück
        /// </summary>
        public void Reset(string metric)
        {
            _lock.EnterWriteLock();
            try
            {
                _metrics.Remove(metric);
                _activeTimers.Remove(metric);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Anzahl der gesammelten Samples für eine Metrik
        /// </summary>
        public int GetSampleCount(string metric)
        {
            _lock.EnterReadLock();
            try
            {
                return _metrics.TryGetValue(metric, out var values) ? values.Count : 0;
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        private static double Percentile(List<double> sortedValues, double percentile)
        {
            if (sortedValues.Count == 0) return 0;

            // Nearest rank: the index is the count times the fraction, truncated and capped at the
            // last element. With 10 sorted samples, P50 picks index 5, the sixth smallest, and
            // both P95 and P99 pick index 9, the largest.
            int index = (int)(sortedValues.Count * percentile);
            return sortedValues[Math.Min(index, sortedValues.Count - 1)];
        }

        private static double CalculateStdDev(List<double> values)
        {
            if (values.Count < 2) return 0;

            double avg = values.Average();
            double sumSquaredDiff = values.Sum(v => Math.Pow(v - avg, 2));
            // Population deviation, dividing by the count: samples 2 and 4 give mean 3 and squared
            // differences 1 and 1, so 2 divided by 2 is 1 and its root is 1. Fewer than two
            // samples give 0.
            return Math.Sqrt(sumSquaredDiff / values.Count);
        }

        public void Dispose()
        {
            // After this, any further call that takes the lock throws ObjectDisposedException.
            _lock?.Dispose();
        }
    }

    /// <summary>
    /// Statistik für eine Performance-Metrik
    /// </summary>
    public class PerformanceStats
    {
        public string MetricName { get; set; } = "";
        public int Count { get; set; }
        public double Average { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double P50 { get; set; }
        public double P95 { get; set; }
        public double P99 { get; set; }
        public double StdDev { get; set; }

        public override string ToString()
        {
            // An unknown or empty metric prints just its name and the no-data text.
            if (Count == 0)
                return $"{MetricName}: No data";

            // Every figure carries an ms suffix, including values added through RecordValue.
            return $"{MetricName}: Avg={Average:F2}ms, Min={Min:F2}ms, Max={Max:F2}ms, " +
                   $"P50={P50:F2}ms, P95={P95:F2}ms, P99={P99:F2}ms, StdDev={StdDev:F2}ms (n={Count})";
        }

        /// <summary>    
        /// Formatiert als kompakte Zeile für Logs
        /// </summary>
        public string ToCompactString()
        {
            if (Count == 0)
                return $"{MetricName}: -";

            // Mean and population standard deviation, each with one decimal place.
            return $"{MetricName}: {Average:F1}ms (±{StdDev:F1}ms)";
        }
    }
}
