/*
 * Measures network round-trip time by sending a stamped ping every five seconds through a
 * caller-supplied callback and, when ProcessPong receives a pong, comparing its Timestamp with the
 * current Stopwatch reading. The last ten samples give an average RTT and a standard-deviation
 * jitter, which AdjustQuality maps to a frame-rate, bitrate and JPEG-quality tier. Callers set
 * SendPingCallback and subscribe to the events before Start, and must route each incoming pong to
 * ProcessPong. The history and recommendations are guarded by _lockObj in ProcessPong and both
 * getters.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Services
{
    public class QualityManager : IDisposable
    {
        /// <summary>
        /// Raised only when a pong moves the recommendation to a different tier, not on every pong.
        /// </summary>
        public event Action<QualitySettings> OnQualityChanged;
        /// <summary>
        /// Raised once for every pong processed without an exception.
        /// </summary>
        public event Action<QualityMetrics> OnMetricsUpdated;
        public event Action<string> OnLog;

        // Callback untuk kirim ping
        public Func<PingMessage, Task> SendPingCallback;

        /// <summary>
        /// Fires every PING_INTERVAL_MS on a thread-pool thread; SendPingAsync catches its own
        /// exceptions because the async handler returns void.
        /// </summary>
        private readonly System.Timers.Timer _pingTimer;
        /// <summary>
        /// Holds RTTs in whole milliseconds, truncated, capped at RTT_HISTORY_SIZE entries.
        /// </summary>
        private readonly Queue<long> _rttHistory = new Queue<long>();
        private readonly object _lockObj = new object();

        /// <summary>
        /// Returned by the getters until the first pong; no tier AdjustQuality can produce equals
        /// 10/1000/85, so the first pong always raises OnQualityChanged.
        /// </summary>
        private int _recommendedFps = 10;
        private int _recommendedBitrate = 1000;
        private int _recommendedQuality = 85;

        /// <summary>
        /// Also sets how often ProcessPong writes the summary log line.
        /// </summary>
        private const int RTT_HISTORY_SIZE = 10;
        private const int PING_INTERVAL_MS = 5000;

        private long _lastPingTimestamp;
        /// <summary>
        /// Counts ping attempts made with a callback set; the first ping carries 1.
        /// </summary>
        private int _pingSequence;

        private bool _isDisposed;
        private double _averageRtt;
        /// <summary>
        /// Stays 0 until at least two RTT samples exist.
        /// </summary>
        private double _jitter;

        public QualityManager()
        {
            // Created stopped; Start begins the repeating ticks.
            _pingTimer = new System.Timers.Timer(PING_INTERVAL_MS);
            _pingTimer.Elapsed += async (s, e) => await SendPingAsync();
            _pingTimer.AutoReset = true;
        }

        public void Start()
        {
            // Only Start checks disposal; Stop is allowed afterwards.
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(QualityManager));

            OnLog?.Invoke("Quality monitoring started");
            _pingTimer.Start();
        }

        public void Stop()
        {
            // Start may be called again to resume.
            _pingTimer?.Stop();
            OnLog?.Invoke("Quality monitoring stopped");
        }

        private async System.Threading.Tasks.Task SendPingAsync()
        {
            // ✅ JANGAN gunakan Task.Run di sini - bisa menyebabkan race conditions
            if (SendPingCallback == null)
            {
                OnLog?.Invoke("⚠️ WARNING: SendPingCallback not set, cannot send ping");
                return;
            }

            try
            {
                // Incremented before sending, so a failed send still uses up a sequence number.
                _pingSequence++;
                // Raw Stopwatch ticks, not milliseconds; ProcessPong converts them with
                // Stopwatch.Frequency.
                _lastPingTimestamp = Stopwatch.GetTimestamp();

                var ping = new PingMessage
                {
                    Sequence = _pingSequence,
                    Timestamp = _lastPingTimestamp
                };

                // ✅ Kirim via callback yang disediakan
                await SendPingCallback(ping);
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"Error sending ping: {ex.Message}");
            }
        }

        public void ProcessPong(PongMessage pong)
        {
            try
            {
                long now = Stopwatch.GetTimestamp();
                // With a frequency of 10,000,000 and a 1,234,567-tick difference, rtt is 123.4567
                // ms, stored below as 123.
                double rtt = (now - pong.Timestamp) * 1000.0 / Stopwatch.Frequency;

                lock (_lockObj)
                {
                    _rttHistory.Enqueue((long)rtt);

                    // Keep only recent RTT measurements
                    while (_rttHistory.Count > RTT_HISTORY_SIZE)
                    {
                        // With one sample added per call, this removes at most one.
                        _rttHistory.Dequeue();
                    }

                    // Calculate average RTT
                    _averageRtt = _rttHistory.Average();

                    // Calculate jitter (standard deviation)
                    if (_rttHistory.Count > 1)
                    {
                        // Population variance: samples 100 and 140 give mean 120, variance 400,
                        // jitter 20.
                        double variance = _rttHistory.Select(r => Math.Pow(r - _averageRtt, 2)).Average();
                        _jitter = Math.Sqrt(variance);
                    }

                    // Adjust quality based on RTT and jitter
                    AdjustQuality();

                    // Notify metrics update
                    var metrics = new QualityMetrics
                    {
                        AverageRtt = _averageRtt,
                        Jitter = _jitter,
                        RecommendedFps = _recommendedFps,
                        RecommendedBitrate = _recommendedBitrate,
                        RecommendedQuality = _recommendedQuality
                    };

                    // Handlers run while the lock is held; the lock is reentrant, so they can call
                    // GetMetrics on the same thread.
                    OnMetricsUpdated?.Invoke(metrics);

                    // Log quality every 10 pings
                    if (_pingSequence % RTT_HISTORY_SIZE == 0)
                    {
                        // Keyed to the ping count, so it logs for each pong processed while the
                        // latest sequence is a multiple of ten.
                        OnLog?.Invoke($"📊 RTT: {_averageRtt:F1}ms, Jitter: {_jitter:F1}ms, " +
                                   $"FPS: {_recommendedFps}, Bitrate: {_recommendedBitrate}kbps, " +
                                   $"Quality: {_recommendedQuality}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by event handlers also end up here.
                OnLog?.Invoke($"Error processing pong: {ex.Message}");
            }
        }

        /// <summary>
        /// Called only from ProcessPong inside the lock; thresholds are strict, so an average of
        /// exactly 100 ms falls in the 15 fps tier.
        /// </summary>
        private void AdjustQuality()
        {
            int newFps, newBitrate, newQuality;

            // ✅ Conservative mapping - prioritize stability over maximum quality
            if (_averageRtt < 50)
            {
                // Ideal connection - maximize throughput
                newFps = 30;
                newBitrate = 5000;
                newQuality = 95;
            }
            else if (_averageRtt < 100)
            {
                // Good connection - slightly reduce
                newFps = 20;
                newBitrate = 3000;
                newQuality = 90;
            }
            else if (_averageRtt < 150)
            {
                // Fair connection - start conservative
                newFps = 15;
                newBitrate = 2000;
                newQuality = 85;
            }
            else if (_averageRtt < 250)
            {
                // Moderate - prioritize latency
                newFps = 10;
                newBitrate = 1000;
                newQuality = 75;
            }
            else
            {
                // Poor - minimum stable settings
                newFps = 5;
                newBitrate = 500;
                newQuality = 60;
            }

            // ✅ Additional jitter factor - jitter matters more for real-time experience
            if (_jitter > 50)
            {
                // High jitter - reduce more aggressively
                newFps = Math.Max(5, newFps - 5);
                // RTT 120 with jitter 60 gives 10 fps, 1500 kbps, quality 75; the floors keep the
                // poor tier at 5 fps and 500 kbps, with quality 50.
                newBitrate = Math.Max(500, newBitrate - 500);
                newQuality = Math.Max(50, newQuality - 10);
            }

            // ✅ Only update if the settings changed
            bool settingsChanged =
                newFps != _recommendedFps ||
                newBitrate != _recommendedBitrate ||
                newQuality != _recommendedQuality;

            // Comparing all three values keeps repeated pongs in the same tier from raising
            // OnQualityChanged.
            if (settingsChanged)
            {
                _recommendedFps = newFps;
                _recommendedBitrate = newBitrate;
                _recommendedQuality = newQuality;

                OnLog?.Invoke($"🔄 Quality adjusted: FPS={newFps}, Bitrate={newBitrate}kbps, Quality={newQuality} " +
                             $"(RTT={_averageRtt:F1}ms, Jitter={_jitter:F1}ms)");

                // Notify quality change
                var settings = new QualitySettings
                {
                    TargetFps = newFps,
                    TargetBitrate = newBitrate,
                    JpegQuality = newQuality
                };

                OnQualityChanged?.Invoke(settings);
            }
        }

        public QualityMetrics GetMetrics()
        {
            lock (_lockObj)
            {
                // Built fresh each call, so callers cannot change the manager's state through it.
                return new QualityMetrics
                {
                    AverageRtt = _averageRtt,
                    Jitter = _jitter,
                    RecommendedFps = _recommendedFps,
                    RecommendedBitrate = _recommendedBitrate,
                    RecommendedQuality = _recommendedQuality
                };
            }
        }

        public QualitySettings GetSettings()
        {
            lock (_lockObj)
            {
                // The same recommendation as GetMetrics, under the QualitySettings property names.
                return new QualitySettings
                {
                    TargetFps = _recommendedFps,
                    TargetBitrate = _recommendedBitrate,
                    JpegQuality = _recommendedQuality
                };
            }
        }

        public void Dispose()
        {
            // Repeat calls do nothing; event subscribers and SendPingCallback are not cleared.
            if (_isDisposed)
                return;

            _pingTimer?.Stop();
            _pingTimer?.Dispose();
            _isDisposed = true;

            OnLog?.Invoke("QualityManager disposed");
        }
    }

    public class QualityMetrics
    {
        public double AverageRtt { get; set; }
        public double Jitter { get; set; }
        public int RecommendedFps { get; set; }
        public int RecommendedBitrate { get; set; }
        public int RecommendedQuality { get; set; }

        public override string ToString()
        {
            // Same format as the periodic summary log in ProcessPong.
            return $"RTT: {AverageRtt:F1}ms, Jitter: {Jitter:F1}ms, " +
                   $"FPS: {RecommendedFps}, Bitrate: {RecommendedBitrate}kbps, Quality: {RecommendedQuality}";
        }
    }

    public class QualitySettings
    {
        public int TargetFps { get; set; }
        public int TargetBitrate { get; set; }
        public int JpegQuality { get; set; }

        public override string ToString()
        {
            // Bitrate is shown in kbps, matching the log lines in QualityManager.
            return $"FPS: {TargetFps}, Bitrate: {TargetBitrate}kbps, Quality: {JpegQuality}";
        }
    }
}
