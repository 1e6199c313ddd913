/*
 * Provides two diagnostic RPCs on the loopback server. 'frame.injectTest' paints a hue-gradient
 * grid and streams it to listeners in a fixed order: frame.header, one frame.tile per cell row by
 * row, then frame.complete, all sharing one sequence number. 'frame.testRoundtrip' encodes one row
 * of solid-colour tiles with the codec and feeds them as a single batch into a fresh decode pump
 * seeded with a matching grid. It then reports the batch sizes and the compression ratio. Both
 * handlers validate geometry first and answer ok=false when the frame would not fit.
 */
using System.Text.Json;
using SyriVan.Codec;
using SyriVan.Codec.Models;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Messages;

namespace SyriVan.Client.Daemon;

/// <summary>
/// 'frame.injectTest' — synthesizes a testbild and pushes it as raw BGRA
/// diagnostic tiles (header, tiles, complete).
/// 'frame.testRoundtrip' — encodes a testbild, then decodes it through the
/// same <see cref="TileDecodePump"/> the live path uses and returns the
/// batch statistics. This is a real codec/decode-path check; non-destructive.
/// </summary>
public sealed class FrameStreamRpc
{
    private readonly LoopbackWsServer _server;
    /// <summary>
    /// Shared by all injectTest calls and incremented atomically, so concurrent injections get
    /// distinct sequence numbers. The first call gets 1.
    /// </summary>
    private int _sequence;

    public FrameStreamRpc(LoopbackWsServer server)
    {
        _server = server;
    }

    public void Register()
    {
        _server.Register("frame.injectTest", InjectTestAsync);
        _server.Register("frame.testRoundtrip", TestRoundtripAsync);
    }

    private Task<JsonElement> TestRoundtripAsync(JsonElement? @params, CancellationToken ct)
    {
        var tileSide = ExtractInt(@params, "tileSide") ?? 64;
        var tileCount = ExtractInt(@params, "tileCount") ?? 4;
        // The roundtrip frame is a single row: tileCount is the grid width and the height is one
        // tile.
        if (!FitsFrame(tileSide, tileCount, 1))
        {
            return Task.FromResult(InvalidGeometry());
        }

        // A new codec is built on each call, so no encoder state is shared between requests.
        var codec = new WscCodec(forceAdaptiveUpperBypass: true);
        // A fresh pump per call keeps state from an earlier roundtrip out of this one.
        var pump = new TileDecodePump(_server, "diag-roundtrip");

        // Seed the pump's display size + grid exactly as the live path does.
        pump.OnTileGridInfo(TileGridInfoMessage.Create(tileSide * tileCount, tileSide, tileSide, 0, "RoundtripSmoke"));

        var batch = new WscTileBatchMessage
        {
            Tiles = new List<WscTileUpdateMessage>(tileCount),
            BatchSize = tileCount,
            HostCaptureTimestamp = DateTime.UtcNow.Ticks,
            HostEncodeTimestamp = DateTime.UtcNow.Ticks,
            HostSendTimestamp = DateTime.UtcNow.Ticks,
            FrameNumber = 1,
        };
        for (var gx = 0; gx < tileCount; gx++)
        {
            // Three bytes per pixel here, unlike the four-byte BGRA tiles of injectTest. Every
            // pixel in a tile gets the same colour.
            var pixels = new byte[tileSide * tileSide * 3];
            // Each column's colour comes from simple modular steps. For example, gx=1 gives r=80,
            // g=100 and b=330 % 255 = 75.
            var r = (byte)((gx * 80) % 255);
            var g = (byte)(((gx + 1) * 50) % 255);
            var b = (byte)(((gx + 2) * 110) % 255);
            for (var i = 0; i < pixels.Length; i += 3)
            {
                pixels[i] = r;
                pixels[i + 1] = g;
                pixels[i + 2] = b;
            }
            // Tile gx is encoded at grid column gx, row 0, with full tile dimensions.
            var tile = codec.EncodeTilePixels(pixels, gx, 0, tileSide, tileSide, tileSide, tileSide);
            batch.Tiles.Add(new WscTileUpdateMessage
            {
                GridX = tile.GridX,
                GridY = tile.GridY,
                X = tile.X,
                Y = tile.Y,
                Width = tile.Width,
                Height = tile.Height,
                Mode = (byte)tile.Mode,
                Data = tile.Data,
                SequenceNumber = 1,
                OriginalSize = tile.OriginalSize,
                CompressedSize = tile.CompressedSize,
                Hash = tile.Hash,
            });
        }
        // The totals are summed from the sizes the codec reported for each tile.
        batch.TotalOriginalSize = batch.Tiles.Sum(t => t.OriginalSize);
        batch.TotalCompressedSize = batch.Tiles.Sum(t => t.CompressedSize);

        // The response below is computed from the batch built here, not from anything read back
        // from the pump.
        pump.OnBatch(batch);

        // compressionRatio is compressed divided by original, rounded to three places. For
        // example, 3000 / 12288 gives 0.244; a zero original total gives 0.0.
        return Task.FromResult(JsonSerializer.SerializeToElement(new
        {
            ok = true,
            tilesDecoded = batch.Tiles.Count,
            totalOriginalSize = batch.TotalOriginalSize,
            totalCompressedSize = batch.TotalCompressedSize,
            compressionRatio = batch.TotalOriginalSize > 0
                ? Math.Round((double)batch.TotalCompressedSize / batch.TotalOriginalSize, 3)
                : 0.0,
        }));
    }

    private Task<JsonElement> InjectTestAsync(JsonElement? @params, CancellationToken ct)
    {
        var tileSide = ExtractInt(@params, "tileSide") ?? 64;
        var gridW = ExtractInt(@params, "gridW") ?? 16;
        var gridH = ExtractInt(@params, "gridH") ?? 9;
        var seed = ExtractInt(@params, "seed") ?? 0;
        if (!FitsFrame(tileSide, gridW, gridH))
        {
            return Task.FromResult(InvalidGeometry());
        }

        // One sequence value tags the header, every tile and the completion notice of this
        // injection.
        var sequence = Interlocked.Increment(ref _sequence);
        var fullW = gridW * tileSide;
        var fullH = gridH * tileSide;

        // The header announces the full pixel size and tile count before any tile is sent.
        _server.Notify("frame.header", new
        {
            sequence,
            width = fullW,
            height = fullH,
            tileSide,
            tileCount = gridW * gridH,
            pixelFormat = "bgra",
        });

        for (var gy = 0; gy < gridH; gy++)
        {
            for (var gx = 0; gx < gridW; gx++)
            {
                // Tiles go out row by row, left to right, at pixel offsets gx*tileSide and
                // gy*tileSide. Each notification carries its own buffer.
                var tile = BuildTestTile(gx, gy, gridW, gridH, tileSide, seed);
                _server.Notify("frame.tile", new
                {
                    sequence,
                    gridX = gx,
                    gridY = gy,
                    x = gx * tileSide,
                    y = gy * tileSide,
                    width = tileSide,
                    height = tileSide,
                    pixelFormat = "bgra",
                    base64 = tile,
                });
            }
        }

        // The completion notice carries only the sequence so listeners can pair it with the
        // header.
        _server.Notify("frame.complete", new { sequence });

        return Task.FromResult(JsonSerializer.SerializeToElement(new
        {
            ok = true,
            sequence,
            tileCount = gridW * gridH,
            width = fullW,
            height = fullH,
        }));
    }

    // Tile side must be positive, grid counts non-negative, and the whole
    // frame as a BGRA buffer must fit into a single array.
    private static bool FitsFrame(int tileSide, int gridW, int gridH)
    {
        if (tileSide <= 0 || gridW < 0 || gridH < 0)
        {
            return false;
        }
        // Widths are computed as long so that gridW*tileSide cannot overflow int before the
        // comparison.
        var width = (long)gridW * tileSide;
        var height = (long)gridH * tileSide;
        if (width > Array.MaxLength || height > Array.MaxLength)
        {
            return false;
        }
        // Divides by 4 for the BGRA bytes per pixel. For example, 16x9 tiles of 64 give 1024*576 =
        // 589,824 pixels, well within the limit. Zero grid counts pass and produce an empty frame.
        return width * height <= Array.MaxLength / 4;
    }

    private static JsonElement InvalidGeometry()
    {
        return JsonSerializer.SerializeToElement(new
        {
            ok = false,
            message = "tileSide and grid dimensions out of range",
        });
    }

    private static byte[] BuildTestTile(int gx, int gy, int gridW, int gridH, int side, int seed)
    {
        // When at least one tile exists, FitsFrame has bounded side*side*4, so this allocation
        // size does not overflow.
        var result = new byte[side * side * 4]; // BGRA

        // Pro Tile ein leicht variierender Farbton + Rand-Gitter zum
        // Erkennen der Tile-Grenzen.
        var baseHue = ((gx / (double)Math.Max(1, gridW) * 360.0
                        + gy / (double)Math.Max(1, gridH) * 120.0
                        + seed * 30) % 360.0 + 360.0) % 360.0;
        // The hue spreads 360 degrees across columns and 120 across rows, shifted 30 per seed. The
        // double modulo above keeps negative seeds inside [0, 360); for example, gx=8 with
        // gridW=16 on row 0 with seed 0 gives 180.
        for (var y = 0; y < side; y++)
        {
            // Brightness rises from 0.4 on the top row toward 1.0 at the bottom.
            var lum = 0.4 + 0.6 * (y / (double)side);
            var (r, g, b) = HsvToRgb(baseHue, 1.0, lum);
            for (var x = 0; x < side; x++)
            {
                // A one-pixel white border marks the tile edges, and alpha is always fully opaque.
                var onBorder = x == 0 || y == 0 || x == side - 1 || y == side - 1;
                var idx = (y * side + x) * 4;
                // The bytes are written B, G, R, A to match the 'bgra' format announced in the
                // notifications.
                result[idx] = onBorder ? (byte)255 : (byte)b;
                result[idx + 1] = onBorder ? (byte)255 : (byte)g;
                result[idx + 2] = onBorder ? (byte)255 : (byte)r;
                result[idx + 3] = 255;
            }
        }
        return result;
    }

    /// <summary>
    /// Sector-based HSV-to-RGB conversion. A hue in [0, 360) gives hp in [0, 6) and picks one of
    /// six cases. For example, h=180 and v=1 give hp=3 and x=c, so the result is (0, 255, 255).
    /// Components are truncated, not rounded.
    /// </summary>
    private static (int R, int G, int B) HsvToRgb(double h, double s, double v)
    {
        var c = v * s;
        var hp = h / 60.0;
        var x = c * (1 - Math.Abs(hp % 2 - 1));
        double r = 0, g = 0, b = 0;
        switch ((int)hp)
        {
            case 0: r = c; g = x; break;
            case 1: r = x; g = c; break;
            case 2: g = c; b = x; break;
            case 3: g = x; b = c; break;
            case 4: r = x; b = c; break;
            case 5: r = c; b = x; break;
        }
        var m = v - c;
        return (
            (int)((r + m) * 255),
            (int)((g + m) * 255),
            (int)((b + m) * 255));
    }

    /// <summary>
    /// A missing key or a non-number returns null so the caller's default applies. GetInt32 throws
    /// for fractional or out-of-range numbers such as 1.5, and TryGetProperty throws when params is
    /// not an object.
    /// </summary>
    private static int? ExtractInt(JsonElement? @params, string name)
    {
        if (@params is null)
        {
            return null;
        }
        if (!@params.Value.TryGetProperty(name, out var prop))
        {
            return null;
        }
        return prop.ValueKind == JsonValueKind.Number ? prop.GetInt32() : null;
    }
}
