using SkiaSharp;
using SyriVan.Codec.Encoders;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Messages;

namespace SyriVan.Client.Daemon;

/// <summary>
/// Turns the host's tile batches into pictures for the UI. Each tile is decoded by its mode
/// against the last tile decoded at the same grid cell, and every batch is pushed as one
/// frame.header, a frame.tile per tile (BGRA, base64) and frame.complete, shaped like
/// 'frame.injectTest' and tagged with the session id.
/// Decoding runs inside OnBatch on the caller's thread (LiteNet's receive thread in a session).
/// </summary>
public sealed class TileDecodePump : IDisposable
{
    private readonly LoopbackWsServer _server;
    private readonly string _sessionId;
    private readonly HostResponsivenessMonitor? _responsiveness;
    private readonly LosslessEncoder _lossless = new();
    private readonly DeltaEncoder _delta = new();
    private readonly MotionCompensationEncoder _motion = new();
    // Last decoded tile per grid cell: the base of Delta, MotionCompensation and Reference tiles.
    private readonly Dictionary<(int X, int Y), SKBitmap> _previous = new();
    private readonly object _lock = new();
    private TileGridInfoMessage? _grid;
    private int _sequence;
    private bool _disposed;

    public TileDecodePump(LoopbackWsServer server, string sessionId, HostResponsivenessMonitor? responsiveness = null)
    {
        _server = server;
        _sessionId = sessionId;
        _responsiveness = responsiveness;
    }

    /// <summary>
    /// The grid gives the frame size. A different grid (resolution or monitor switch) leaves the
    /// kept tiles useless as bases; the repeated copies of the same grid keep them.
    /// </summary>
    public void OnTileGridInfo(TileGridInfoMessage info)
    {
        lock (_lock)
        {
            if (_grid is not { } g || g.ScreenWidth != info.ScreenWidth || g.ScreenHeight != info.ScreenHeight
                || g.TileSize != info.TileSize || g.MonitorIndex != info.MonitorIndex)
                ClearPrevious();
            _grid = info;
        }
    }

    public void OnBatch(WscTileBatchMessage batch)
    {
        lock (_lock)
        {
            if (_disposed) return;
            var sequence = ++_sequence;
            _server.Notify("frame.header", new
            {
                sessionId = _sessionId,
                sequence,
                width = _grid?.ScreenWidth ?? 0,
                height = _grid?.ScreenHeight ?? 0,
                tileSide = _grid?.TileSize ?? 0,
                tileCount = batch.Tiles.Count,
                pixelFormat = "bgra",
            });
            foreach (var tile in batch.Tiles)
            {
                SKBitmap? bitmap;
                try
                {
                    bitmap = Decode(tile);
                }
                catch (Exception ex)
                {
                    // A tile that cannot be decoded is left out; the frame goes on without it.
                    Console.WriteLine($"[decode:{_sessionId}] tile ({tile.GridX},{tile.GridY}) mode {tile.Mode} dropped: {ex.Message}");
                    continue;
                }
                if (bitmap is null) continue;
                _server.Notify("frame.tile", new
                {
                    sessionId = _sessionId,
                    sequence,
                    gridX = tile.GridX,
                    gridY = tile.GridY,
                    x = tile.X,
                    y = tile.Y,
                    width = bitmap.Width,
                    height = bitmap.Height,
                    pixelFormat = "bgra",
                    base64 = Convert.ToBase64String(bitmap.GetPixelSpan()),
                });
            }
            _server.Notify("frame.complete", new { sessionId = _sessionId, sequence });
        }
        _responsiveness?.RecordFrame();
    }

    /// <summary>
    /// Returns the tile's pixels, or null for a Reference tile at a cell with nothing kept yet.
    /// </summary>
    private SKBitmap? Decode(WscTileUpdateMessage tile)
    {
        var cell = (tile.GridX, tile.GridY);
        _previous.TryGetValue(cell, out var previous);
        SKBitmap decoded;
        switch (tile.Mode)
        {
            case WscMode.Reference:
                return previous;
            case WscMode.Lossless:
                decoded = _lossless.DecodeSKBitmap(tile.Data, tile.Width, tile.Height);
                break;
            case WscMode.Delta when previous is not null:
                decoded = _delta.DecodeSKBitmap(tile.Data, tile.Width, tile.Height, previous);
                break;
            case WscMode.MotionCompensation when previous is not null:
                decoded = _motion.DecodeSKBitmap(tile.Data, tile.Width, tile.Height, previous);
                break;
            default:
                throw new InvalidDataException("no earlier tile at this cell, or an unknown mode");
        }
        previous?.Dispose();
        _previous[cell] = decoded;
        return decoded;
    }

    private void ClearPrevious()
    {
        foreach (var bitmap in _previous.Values) bitmap.Dispose();
        _previous.Clear();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            ClearPrevious();
        }
    }
}
