using SyriVan.Core.Ipc;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Network;

namespace SyriVan.Client.Daemon;

/// <summary>
/// Client-side missing-tile detection. The host sends a frame's tiles unreliably, then its
/// manifest (the changed grid cells) and its completion reliably; the cells a manifest promised
/// that no batch brought by the frame's completion are asked for again with a TileRequest.
/// </summary>
public sealed class MissingTileTracker : IDisposable
{
    private readonly string _sessionId;
    private readonly Func<LiteNetClient?> _getClient;
    private static readonly TimeSpan TrailingTileGrace = TimeSpan.FromMilliseconds(250);
    private readonly object _lock = new();
    // Per frame number: the cells its manifest parts promised and the cells batches brought.
    private readonly Dictionary<int, (HashSet<(int X, int Y)> Promised, HashSet<(int X, int Y)> Received)> _frames = new();
    private TileGridInfoMessage? _grid;

    public MissingTileTracker(LoopbackWsServer server, string sessionId, Func<LiteNetClient?> getClient)
    {
        _sessionId = sessionId;
        _getClient = getClient;
    }

    public void OnTileManifest(TileManifestMessage manifest)
    {
        lock (_lock) Frame(manifest.FrameNumber).Promised.UnionWith(manifest.ChangedTiles);
    }

    public void OnBatch(WscTileBatchMessage batch)
    {
        lock (_lock)
        {
            var frame = Frame(batch.FrameNumber);
            foreach (var tile in batch.Tiles) frame.Received.Add((tile.GridX, tile.GridY));
        }
    }

    /// <summary>
    /// Tiles travel unreliably and can trail the reliable completion marker (the reassembler keeps
    /// partial tiles for up to 500 ms), so the frame's cells are checked a moment after it completes.
    /// </summary>
    public void OnFrameComplete(FrameCompleteMessage frameComplete)
    {
        _ = Task.Delay(TrailingTileGrace).ContinueWith(_ => RequestMissing(frameComplete.FrameNumber), TaskScheduler.Default);
    }

    /// <summary>
    /// Asks for the frame's missing cells and forgets this and every older frame, so tiles that
    /// come late (or as a resend) leave nothing behind past the next check.
    /// </summary>
    private void RequestMissing(int frameNumber)
    {
        List<(int X, int Y)> missing;
        lock (_lock)
        {
            missing = _frames.TryGetValue(frameNumber, out var frame)
                ? frame.Promised.Except(frame.Received).ToList()
                : new();
            foreach (var number in _frames.Keys.Where(n => n <= frameNumber).ToList())
                _frames.Remove(number);
        }
        if (missing.Count == 0) return;
        _getClient()?.SendTileRequest(new TileRequestMessage { FrameNumber = frameNumber, Tiles = missing });
        Console.WriteLine($"[session:{_sessionId}] frame #{frameNumber}: asked the host again for {missing.Count} tile(s)");
    }

    /// <summary>
    /// A different grid (resolution or monitor switch) gives the cells of pending frames another
    /// meaning, so they are dropped; the repeated copies of the same grid change nothing.
    /// </summary>
    public void OnTileGridInfo(TileGridInfoMessage info)
    {
        lock (_lock)
        {
            if (_grid is { } g && g.TilesX == info.TilesX && g.TilesY == info.TilesY && g.TileSize == info.TileSize) return;
            _grid = info;
            _frames.Clear();
        }
    }

    private (HashSet<(int X, int Y)> Promised, HashSet<(int X, int Y)> Received) Frame(int number)
    {
        if (!_frames.TryGetValue(number, out var frame))
            _frames[number] = frame = (new(), new());
        return frame;
    }

    public void Dispose()
    {
        lock (_lock) _frames.Clear();
    }
}
