/*
 * Detects a host that keeps receiving user input while its frames stop, and tells loopback clients
 * when that starts and ends. Callers report inputs and frames, and a 500 ms timer prunes inputs
 * older than 2 s. When at least five inputs remain and the last frame is over 3 s old, the timer
 * sends one unresponsive hint; a later frame or reset clears it with a responsive notice. Shared
 * state sits under one lock, and notifications go out after the lock is released.
 */
using SyriVan.Core.Ipc;

namespace SyriVan.Client.Daemon;

public sealed class HostResponsivenessMonitor : IDisposable
{
    private const int RecentWindowMs = 2_000;
    private const int MinInputs = 5;
    private const int FrameStallThresholdMs = 3_000;
    private const int CheckIntervalMs = 500;

    private readonly LoopbackWsServer _server;
    private readonly Timer _timer;
    private readonly Queue<long> _recentInputs = new();
    private readonly object _lock = new();
    private long _lastFrameTickMs;
    private bool _hintActive;
    private volatile bool _visible = true;
    private bool _disposed;

    public HostResponsivenessMonitor(LoopbackWsServer server)
    {
        _server = server;
        // Starting the frame clock here keeps the first tick from seeing a huge frame age.
        _lastFrameTickMs = NowMs();
        _timer = new Timer(_ => Tick(), null, CheckIntervalMs, CheckIntervalMs);
    }

    public void RecordInput()
    {
        var now = NowMs();
        lock (_lock)
        {
            _recentInputs.Enqueue(now);
            // Pruning here also keeps the queue near the last 2 s of inputs while hidden, when
            // Tick returns early.
            while (_recentInputs.Count > 0 && now - _recentInputs.Peek() > RecentWindowMs)
                _recentInputs.Dequeue();
        }
    }

    public void RecordFrame()
    {
        bool clearedHint;
        lock (_lock)
        {
            _lastFrameTickMs = NowMs();
            // Only a frame that ends an active hint sends a notice; ordinary frames send nothing.
            clearedHint = _hintActive;
            _hintActive = false;
        }
        if (clearedHint)
            _server.Notify("host.responsive", new { tsMs = NowMs() });
    }

    public void SetVisible(bool visible)
    {
        var wasVisible = _visible;
        _visible = visible;
        // Hiding clears any active hint and restarts the frame clock. Becoming visible again
        // restarts it once more, so it starts from a fresh 3 s window instead of an old frame age.
        if (!visible)
            Reset();
        else if (!wasVisible)
            lock (_lock) _lastFrameTickMs = NowMs();
    }

    public void Reset()
    {
        bool clearedHint;
        lock (_lock)
        {
            _recentInputs.Clear();
            _lastFrameTickMs = NowMs();
            clearedHint = _hintActive;
            _hintActive = false;
        }
        if (clearedHint)
            _server.Notify("host.responsive", new { tsMs = NowMs(), reason = "session_reset" });
    }

    private void Tick()
    {
        // Hidden sessions are not checked, and SetVisible restarts the frame clock when they show
        // again.
        if (!_visible) return;

        bool shouldNotify, alreadyHint;
        var now = NowMs();
        lock (_lock)
        {
            while (_recentInputs.Count > 0 && now - _recentInputs.Peek() > RecentWindowMs)
                _recentInputs.Dequeue();

            var recentCount = _recentInputs.Count;
            var frameAge = now - _lastFrameTickMs;
            shouldNotify = recentCount >= MinInputs && frameAge > FrameStallThresholdMs;
            alreadyHint = _hintActive;
            if (shouldNotify)
                _hintActive = true;
        }

        // Checking the flag as it was before this tick sends the hint once per stall, so later
        // stalled ticks stay quiet.
        if (shouldNotify && !alreadyHint)
            _server.Notify("host.unresponsive_hint", new { tsMs = now, reason = "framebuffer_stalled_during_input" });
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public void Dispose()
    {
        // A repeat call returns here, so the timer is disposed only once.
        if (_disposed) return;
        _disposed = true;
        _timer.Dispose();
    }
}
