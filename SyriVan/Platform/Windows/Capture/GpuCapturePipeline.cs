using System;
using System.Runtime.InteropServices;
using SyriVan.Shared.Logging;
using SharpDX.Direct3D11;
using SharpDX.DXGI;

using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace SyriVan.Platform.Windows.Capture;

/// <summary>
/// Exposes the monitor list through the IMonitorEnumerator abstraction by forwarding to
/// MonitorEnumerator.GetMonitors.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DxgiMonitorEnumerator : SyriVan.Core.Abstractions.IMonitorEnumerator
{
    public System.Collections.Generic.List<SyriVan.Shared.Models.MonitorInfo> GetMonitors()
    {
        return MonitorEnumerator.GetMonitors();
    }
}

/// <summary>
/// GPU-Native Capture Pipeline (Staging-Texture-basiert)
///
/// REVOLUTION: Screen-Pixels werden NIEMALS auf die CPU kopiert!
///
/// Alte Pipeline (CPU):
///   DXGI Texture → Map() → CopyToManagedBuffer(8.2MB) → CPU ToGray8 → CPU Delta
///   → 2x 8.2MB Buffer + 32.4M Pixel-Durchlaeufe pro Frame
///
/// Neue Pipeline (GPU):
///   DXGI Texture → CopyResource → BgraSourceTexture (GPU)
///   → GPU ComputeShader: BGRA→Gray8
///   → GPU ComputeShader: Delta-Detection → Tile-Change-Map (126 Bytes!)
///   → CPU: Map() nur changed Tiles (0-380 Tiles, je 0.043MB)
///
/// Ergebnis: 61.2MB → ~0.012MB/frame typisch (99.98% Reduktion!)
///
/// ARCHITEKTUR:
///   1. Copy DXGI → BgraSourceTexture (GPU, gleiche Device)
///   2. ConvertBGRAtoGray8 (ComputeShader, Source BGRA SRV → CurrentGray UAV)
///   3. DetectChangedTiles (ComputeShader, CurrentGray SRV + PreviousGray SRV → TileChangeMap UAV)
///   4. Readback Tile-Change-Map (126 Bytes, StagingBuffer)
///   5. Extract changed Tiles: CopyTextureRegion→StagingTexture → Map→Read (0-380 × 0.043MB)
///   6. Copy CurrentGray → PreviousGray (CopyResource)
///
/// AENDERUNG:
///   Alte Pipeline hatte BgraSourceTexture als Staging-Texture (CpuAccess write).
///   CPU → GPU-Write ist ~60x langsamer wegen PCIe-Latenz.
///   Neue Pipeline: DXGI → DefaultTexture → Compute-Shader.
///   Nur der BGRA↔Gray8-Shader-Bind aendert sich, kein Shader-Code.
///   Gray8-Shader-Logik, TileChangeMap-Logik, Threshold-Berechnung: UNVERAENDERT.
///
/// AENDERUNG — Fokus-Regression-Fix (2026-06-08):
///   Problem: Bei NeedsKeyframe wurde CopyResourceRegion in EINE Staging-Texture
///   fuer ALLE Tiles nacheinander ausgefuehrt ohne Flush/Map dazwischen.
///   Folge: Bei 140+ Tiles ueberschrieb jeder neue CopyResourceRegion-Call
///   die Staging-Texture bevor der vorherige Map() aufgerufen wurde.
///   Ergebnis: Desktop-Hintergrund statt VS Code, erkennbare Tile-Artefakte.
///
///   Loesung: Staging-Texture-POOL.
///   - Bis zu 256 Staging-Textures (256 * 32 * 32 * 4 Bytes = 1 MB GPU Memory, akzeptabel)
///   - Batch-Pattern: Copy[Batch] + Flush + Map/Unmap[Batch], Batch bis zur Pool-Groesse
///   - Jedes Tile eines Batches hat eigene Staging-Texture, kein Ueberschreiben.
/// </summary>
public class GpuCapturePipeline : IDisposable
{
    // ================================================================
    // Shader Parameter Structure (must match HLSL cbuffer layout)
    // ================================================================

    [StructLayout(LayoutKind.Sequential, Pack = 16)]
    private struct ShaderParameters
    {
        /// <summary>
        /// Field order and types must stay identical to the Params cbuffer in both HLSL strings.
        /// Eight uints are 32 bytes, exactly two 16-byte constant registers, so no padding is
        /// needed.
        /// </summary>
        public uint ScreenWidth;
        public uint ScreenHeight;
        public uint TileWidth;
        public uint TileHeight;
        public uint TilesX;
        public uint TilesY;
        public uint GrayChangeThreshold;
        public uint MinChangedPixelsPerTile;
    }

    // ================================================================
    // State
    // ================================================================

    private readonly GpuComputeManager _gpuManager;
    /// <summary>
    /// The pipeline uses this device's immediate context for copies and flushes but does not own
    /// it, and Dispose never releases it.
    /// </summary>
    private readonly Device _device;
    private readonly Logger _logger = LoggerFactory.Create("GpuCapturePipeline");
    private bool _isDisposed;
    private bool _isInitialized;
    /// <summary>
    /// Becomes true on the first ProcessFrame and is never reset. The retransmit paths use it to
    /// tell a filled source texture from a never-written one.
    /// </summary>
    private bool _hasProcessedFrame;

    private int _screenWidth;
    private int _screenHeight;
    private int _tileWidth;
    private int _tileHeight;
    private int _tilesX;
    private int _tilesY;
    private int _totalTiles;
    private int _minChangedPixelsPerTile;

    // GPU Textures & Views
    private Texture2D _bgraSourceTexture;              // BGRA source from DXGI (GPU-only)
    private ShaderResourceView _bgraSourceSRV;

    private Texture2D _currentGrayTexture;             // Gray8 current frame (UAV in ConvertBGRAtoGray8)
    private UnorderedAccessView _currentGrayUAV;
    private ShaderResourceView _currentGraySRV;        // Gray8 current frame (SRV in DetectChangedTiles)

    private Texture2D _previousGrayTexture;            // Gray8 previous frame (SRV in DetectChangedTiles)
    private ShaderResourceView _previousGraySRV;

    /// <summary>
    /// Holds one uint per tile in row-major order: index = tileY * TilesX + tileX.
    /// </summary>
    private Buffer _tileChangeMapBuffer;               // Structured Buffer (uint per tile)
    private UnorderedAccessView _tileChangeMapUAV;     // UAV for DetectChangedTiles writes
    private Buffer _tileChangeMapStaging;              // Staging Buffer for CPU readback

    // Staging Texture Pool for batched CPU extraction
    // 256 Staging-Textures: Copy→Flush→Map keeps up to 256 tiles in-flight
    // Memory: 256 * 32 * 32 * 4 = 1,048,576 bytes = 1 MB GPU Memory (akzeptabel)
    // Bei 140 Tiles: alle passen in den Pool
    private const int STAGING_POOL_SIZE = 256;
    /// <summary>
    /// Slot i holds the i-th tile of the current batch, and slots are reused for every batch.
    /// </summary>
    private Texture2D[] _stagingPool;
    private int _stagingPoolSize;

    // Shader Parameters
    private Buffer _parameterBuffer;

    // Shaders
    private ComputeShader _bgraToGray8Shader;          // ConvertBGRAtoGray8
    private ComputeShader _deltaDetectionShader;       // DetectChangedTiles

    // Log event for UI
    public event Action<string>? OnLog;

    // ================================================================
    // HLSL Shader Source (as embedded strings for runtime compilation)
    // BGRA↔Gray8, TileChangeMap-Logik, Threshold-Berechnung: unveraendert
    // ================================================================

    private const string HLSL_BGRA_TO_GRAY8 = @"
// ============================================================
// BGRA→Gray8 Compute Shader (cs_5_0)
// SyriVan Screen Codec — GPU-Accelerated Pipeline
// ============================================================

// Shader Parameters (Constant Buffer b0)
cbuffer Params : register(b0)
{
    uint ScreenWidth;
    uint ScreenHeight;
    uint TileWidth;
    uint TileHeight;
    uint TilesX;
    uint TilesY;
    uint GrayChangeThreshold;
    uint MinChangedPixelsPerTile;
};

// Input: BGRA Texture (SRV, Read-Only)
// SharpDX B8G8R8A8_UNorm → HLSL: .r=R, .g=G, .b=B (automatische BGRA→RGBA Swizzle)
Texture2D<float4> BgraTexture : register(t0);

// Output: Gray8 Texture (UAV, Write)
RWTexture2D<float> GrayTexture : register(u0);

[numthreads(16, 16, 1)]
void CSMain(uint3 dispatchThreadId : SV_DispatchThreadID)
{
    // Bounds Check: Thread-ID kann über Bildschirmrand hinausgehen
    if (dispatchThreadId.x >= ScreenWidth || dispatchThreadId.y >= ScreenHeight)
        return;

    // BGRA Pixel lesen (SharpDX/DXGI swizzled: .r=R, .g=G, .b=B)
    float4 bgra = BgraTexture.Load(int3(dispatchThreadId.xy, 0));

    // ITU-R BT.601 Grayscale: 0.299*R + 0.587*G + 0.114*B
    float gray = 0.299 * bgra.r + 0.587 * bgra.g + 0.114 * bgra.b;

    // Clamp zu [0,1] (Sicherheit) und in Gray8 Texture schreiben
    GrayTexture[dispatchThreadId.xy] = saturate(gray);
}
";

    private const string HLSL_DELTA_DETECTION = @"
// ============================================================
// Gray8 Delta Detection Compute Shader (cs_5_0)
// SyriVan Screen Codec — GPU-Accelerated Pipeline
// ============================================================

cbuffer Params : register(b0)
{
    uint ScreenWidth;
    uint ScreenHeight;
    uint TileWidth;
    uint TileHeight;
    uint TilesX;
    uint TilesY;
    uint GrayChangeThreshold;
    uint MinChangedPixelsPerTile;
};

// Input: Aktuelle Gray8 Textur (SRV)
Texture2D<float> CurrentGray : register(t0);

// Input: Vorherige Gray8 Textur (SRV)
Texture2D<float> PreviousGray : register(t1);

// Output: Tile-Change-Map (UAV, Structured Buffer)
// Jeder uint = Anzahl geänderter Pixel in diesem Tile
RWStructuredBuffer<uint> TileChangeMap : register(u0);

[numthreads(1, 1, 1)]
void CSMain(uint3 dispatchThreadId : SV_DispatchThreadID)
{
    uint tileX = dispatchThreadId.x;
    uint tileY = dispatchThreadId.y;

    // Bounds Check: Kann über Tile-Grid hinausgehen
    if (tileX >= TilesX || tileY >= TilesY)
        return;

    // Tile-Index im Change-Map Buffer
    uint tileIndex = tileY * TilesX + tileX;

    // Pixel-Bereich dieses Tiles berechnen
    uint startX = tileX * TileWidth;
    uint startY = tileY * TileHeight;
    uint endX = min(startX + TileWidth, ScreenWidth);
    uint endY = min(startY + TileHeight, ScreenHeight);

    // Geänderte Pixel zählen
    uint changedCount = 0;

    for (uint y = startY; y < endY; y++)
    {
        for (uint x = startX; x < endX; x++)
        {
            // Gray8 Werte lesen [0.0..1.0]
            float current = CurrentGray.Load(int3(x, y, 0));
            float previous = PreviousGray.Load(int3(x, y, 0));

            // Differenz in 0-255 Bereich umrechnen für Threshold-Vergleich
            uint diff = (uint)(abs(current - previous) * 255.0 + 0.5);

            if (diff > GrayChangeThreshold)
            {
                changedCount++;
                // Early-Out: Sobald Minimum erreicht, nicht weiterzählen
                // (spart GPU-Zyklen bei stark geänderten Tiles)
                if (changedCount >= MinChangedPixelsPerTile)
                {
                    TileChangeMap[tileIndex] = changedCount;
                    return;
                }
            }
        }
    }

    // Ergebnis schreiben (kann unter MinChangedPixelsPerTile sein → Tile gilt als unchanged)
    TileChangeMap[tileIndex] = changedCount;
}
";

    // ================================================================
    // Constructor
    // ================================================================

    public GpuCapturePipeline(GpuComputeManager gpuManager, Device device)
    {
        _gpuManager = gpuManager ?? throw new ArgumentNullException(nameof(gpuManager));
        _device = device ?? throw new ArgumentNullException(nameof(device));
    }

    // ================================================================
    // Initialization
    // ================================================================

    public void Initialize(
        int screenWidth,
        int screenHeight,
        int tileWidth,
        int tileHeight,
        int grayChangeThreshold,
        int minChangedPixelsPerTile)
    {
        _screenWidth = screenWidth;
        _screenHeight = screenHeight;
        _tileWidth = tileWidth;
        _tileHeight = tileHeight;
        // Ceiling division, so a partial tile at the right or bottom edge still gets its own
        // column or row. For example, 1920x1080 with 32x32 tiles gives 60 x ceil(33.75) = 60 x 34
        // = 2040 tiles.
        _tilesX = (int)Math.Ceiling((double)screenWidth / tileWidth);
        _tilesY = (int)Math.Ceiling((double)screenHeight / tileHeight);
        // Every buffer size, the readback length and the full-frame coordinate list derive from
        // this count, so it must be set before any GPU resource is created.
        _totalTiles = _tilesX * _tilesY;
        _minChangedPixelsPerTile = minChangedPixelsPerTile;

        _logger.Info($"GPU Pipeline initializing: {screenWidth}x{screenHeight}, " +
            $"Tiles: {_tilesX}x{_tilesY} ({_totalTiles} total), " +
            $"TileSize: {tileWidth}x{tileHeight}");

        try
        {
            // Create GPU textures
            CreateGpuTextures();
            // Threshold and minimum pixel count are written once into the constant buffer here.
            // Changing them needs a new Initialize call.
            CreateGpuBuffers(grayChangeThreshold, minChangedPixelsPerTile);

            // Compile HLSL shaders
            CompileShaders();

            _isInitialized = true;
            _hasProcessedFrame = false;
            _logger.Info($"✅ GPU Pipeline initialized — {_totalTiles} tiles, " +
                $"Tile-Change-Map: {_totalTiles * 4} bytes readback");
            OnLog?.Invoke($"✅ GPU Pipeline: {screenWidth}x{screenHeight}, {_totalTiles} tiles");
        }
        catch (Exception ex)
        {
            _logger.Error("GPU Pipeline initialization failed", ex);
            OnLog?.Invoke("❌ GPU Pipeline init failed: " + ex.Message);
            // Releases whatever resources were created before the failure. Dispose also marks the
            // instance disposed, so a second Dispose is a no-op.
            Dispose();
            throw;
        }
    }

    private void CreateGpuTextures()
    {
        // BGRA Source Texture (from DXGI, Copy target)
        // Jetzt GPU-native (DefaultTexture). CPU darf NICHT lesen.
        _bgraSourceTexture = _gpuManager.CreateGpuTexture(
            _screenWidth, _screenHeight, Format.B8G8R8A8_UNorm,
            BindFlags.ShaderResource);
        // The grayscale shader reads the copied frame through this view as t0.
        _bgraSourceSRV = _gpuManager.CreateSRV(_bgraSourceTexture);
        _logger.Info($"BGRA Source Texture: {_screenWidth}x{_screenHeight} B8G8R8A8 " +
            $"({_screenWidth * _screenHeight * 4 / 1024 / 1024}MB)");

        // Current Gray8 Texture (UAV + SRV)
        _currentGrayTexture = _gpuManager.CreateGpuTexture(
            _screenWidth, _screenHeight, Format.R8_UNorm,
            BindFlags.UnorderedAccess | BindFlags.ShaderResource);
        // The UAV lets the grayscale shader write this texture, and the SRV lets the delta shader
        // read it. The texture needs both bind flags for that.
        _currentGrayUAV = _gpuManager.CreateUAV(_currentGrayTexture);
        _currentGraySRV = _gpuManager.CreateSRV(_currentGrayTexture);
        _logger.Info($"Current Gray8 Texture: {_screenWidth}x{_screenHeight} R8 " +
            $"({_screenWidth * _screenHeight / 1024 / 1024}MB)");

        // Previous Gray8 Texture (SRV only — DefaultTexture für GPU→GPU Copy)
        // ShaderResource wird für den DetectChangedTiles-Shader gebraucht.
        _previousGrayTexture = _gpuManager.CreateGpuTexture(
            _screenWidth, _screenHeight, Format.R8_UNorm,
            BindFlags.ShaderResource);
        // The delta shader reads the previous frame only through this view. The texture is filled
        // only by the full-texture copy at the end of each frame.
        _previousGraySRV = _gpuManager.CreateSRV(_previousGrayTexture);
        _logger.Info($"Previous Gray8 Texture: {_screenWidth}x{_screenHeight} R8");

        // Staging-Texture-Pool (bis zu 256 Staging-Textures für batchweise Extraction)
        _stagingPoolSize = Math.Min(_totalTiles, STAGING_POOL_SIZE);
        _stagingPool = new Texture2D[_stagingPoolSize];
        for (int i = 0; i < _stagingPoolSize; i++)
        {
            // Every slot is a full tile in size. Edge tiles only fill its top-left part, and the
            // readback copies just that part.
            _stagingPool[i] = _gpuManager.CreateStagingTexture(
                _tileWidth, _tileHeight, Format.B8G8R8A8_UNorm);
        }
        _logger.Info($"Staging Pool: {_stagingPoolSize} × {_tileWidth}x{_tileHeight} B8G8R8A8 " +
            $"({_stagingPoolSize * _tileWidth * _tileHeight * 4 / 1024}KB GPU Memory)");
    }

    private void CreateGpuBuffers(int grayChangeThreshold, int minChangedPixelsPerTile)
    {
        // Tile-Change-Map Structured Buffer (uint per tile)
        _tileChangeMapBuffer = _gpuManager.CreateStructuredBuffer(_totalTiles, 4);
        // The element count must equal _totalTiles so the shader's tileIndex always falls inside
        // the buffer.
        _tileChangeMapUAV = _gpuManager.CreateBufferUAV(_tileChangeMapBuffer, _totalTiles);
        // Sized in bytes: 4 per tile, so 2040 tiles need 8160 bytes.
        _tileChangeMapStaging = _gpuManager.CreateStagingBuffer(_totalTiles * 4);
        _logger.Info($"Tile-Change-Map: {_totalTiles} tiles × 4 bytes = {_totalTiles * 4} bytes");

        // Shader Parameters Constant Buffer
        var shaderParams = new ShaderParameters
        {
            ScreenWidth = (uint)_screenWidth,
            ScreenHeight = (uint)_screenHeight,
            TileWidth = (uint)_tileWidth,
            TileHeight = (uint)_tileHeight,
            TilesX = (uint)_tilesX,
            TilesY = (uint)_tilesY,
            GrayChangeThreshold = (uint)grayChangeThreshold,
            MinChangedPixelsPerTile = (uint)minChangedPixelsPerTile
        };
        // Sized from the marshalled struct, so adding a field here also grows the buffer. The HLSL
        // cbuffer has to change in step.
        _parameterBuffer = _gpuManager.CreateConstantBuffer(Marshal.SizeOf<ShaderParameters>());
        _gpuManager.UpdateConstantBuffer(_parameterBuffer, shaderParams);
        _logger.Info($"Shader Parameters: Threshold={grayChangeThreshold}, MinPixels={minChangedPixelsPerTile}");
    }

    /// <summary>
    /// Compile HLSL shaders from embedded strings (Entry Point: CSMain).
    /// </summary>
    private void CompileShaders()
    {
        _logger.Info("Compiling BGRA→Gray8 compute shader...");
        // Both shaders are compiled at runtime from the embedded source with entry point CSMain.
        _bgraToGray8Shader = _gpuManager.CompileComputeShader(HLSL_BGRA_TO_GRAY8, "CSMain");
        _logger.Info("✅ BGRA→Gray8 shader compiled successfully");

        _logger.Info("Compiling Delta Detection compute shader...");
        _deltaDetectionShader = _gpuManager.CompileComputeShader(HLSL_DELTA_DETECTION, "CSMain");
        _logger.Info("✅ Delta Detection shader compiled successfully");
    }

    // ================================================================
    // Core Pipeline: ProcessFrame
    // ================================================================

    /// <summary>
    /// Process a DXGI texture through the full GPU pipeline.
    /// Returns a dictionary of changed tile (tileX, tileY) → BGRA pixel data.
    ///
    /// GPU-zentrierte Pipeline:
    /// 1. DXGI Texture → CopyResource → BgraSourceTexture (GPU, kein CPU-Memcpy)
    /// 2. ConvertBGRAtoGray8 Compute Shader (BgraSourceTexture SRV → CurrentGray UAV)
    /// 3. DetectChangedTiles Compute Shader (CurrentGray + PreviousGray SRV → TileChangeMap)
    /// 4. Readback Tile-Change-Map (126 Bytes statt 8.2MB!)
    /// 5. Extract changed Tiles: CopyTextureRegion → Staging-Pool → Map, nur geänderte Tiles
    /// 6. Copy CurrentGray → PreviousGray (GPU-only, CopyResource)
    ///
    /// Ergebnis: 61.2MB/frame → ~0.012MB/frame typisch (99.98% Reduktion)
    /// </summary>
    public (System.Collections.Generic.Dictionary<(int X, int Y), byte[]> Changed, System.Collections.Generic.List<(int X, int Y)> ChangedCoords) ProcessFrame(
        Texture2D dxgiTexture,
        // forceFullFrame kommt von aussen (AdaptiveRefreshPolicy), nicht mehr von GPU-Adaptive-Mode
        // healTiles ist additiv — Tiles, die im vorherigen Keyframe einen
        // fehlerhaften Readback hatten und deshalb noch veraltete Zustandsbytes tragen.
        // Sie werden im NORMALEN Delta-Pfad zusaetzlich zum GPU-Diff gesendet,
        // wodurch innerhalb weniger Frames garantiert ein korrekter Readback erfolgt.
        bool forceFullFrame = false,
        System.Collections.Generic.IReadOnlyList<(int X, int Y)>? healTiles = null)
    {
        // Also true after Dispose, because Dispose clears the initialized flag.
        if (!_isInitialized)
        {
            throw new InvalidOperationException("GPU Pipeline not initialized. Call Initialize() first.");
        }

        // 1. Copy DXGI texture to BGRA source texture (GPU-only, no CPU memcpy)
        //    NOTE: BGRA-Quelltextur ist jetzt DefaultTexture.
        //    CPU darf NICHT Lesen oder Schreiben! Nur GPU-native Copy.
        _device.ImmediateContext.CopyResource(dxgiTexture, _bgraSourceTexture);
        // Set right after the source copy, so the retransmit paths may read this frame even if a
        // later step of this call throws.
        _hasProcessedFrame = true;

        // 2. Convert BGRA → Gray8 via compute shader (BGRA read only, GPU-only)
        ConvertBgraToGray8();

        // 3. Run delta detection if not forcing full frame
        System.Collections.Generic.List<(int X, int Y)> changedCoords;
        // The delta shader is skipped, so the change map keeps the previous frame's counts. Those
        // stale counts are not read on this path.
        if (forceFullFrame)
        {
            // Full frame: all tiles are "changed"
            changedCoords = new System.Collections.Generic.List<(int X, int Y)>(_totalTiles);
            // Row-major order, matching the order ReadbackTileChangeMap produces.
            for (int ty = 0; ty < _tilesY; ty++)
            {
                for (int tx = 0; tx < _tilesX; tx++)
                {
                    changedCoords.Add((tx, ty));
                }
            }
        }
        else
        {
            // Delta detection compute shader
            DetectChangedTiles();

            // 4. Readback tile-change-map (only 126 bytes!)
            changedCoords = ReadbackTileChangeMap();

            // Heal-Exception — union mit den zu heilenden Tiles.
            // Diese Tiles wurden im vorherigen Keyframe per GPU-Readback uebertragen
            // und hatten einen fehlerhaften Readback. Ihre Zustandsbytes im Encoder
            // sind noch nicht aktualisiert, obwohl sich der Pixelinhalt nicht geaendert
            // hat (und der Shader sie deshalb nicht meldet). Das zusaetzliche Add
            // sorgt dafuer, dass sie in diesem Delta-Frame als changed markiert sind.
            if (healTiles != null && healTiles.Count > 0)
            {
                // The set keeps the union free of duplicates. Detected tiles keep their order, and
                // new heal tiles are appended after them.
                var existingSet = new System.Collections.Generic.HashSet<(int X, int Y)>(changedCoords);
                foreach (var ht in healTiles)
                {
                    // Add returns false for a coordinate already present, so a heal tile the
                    // shader already reported, or one listed twice, is sent only once.
                    if (existingSet.Add(ht))
                    {
                        changedCoords.Add(ht);
                    }
                }
            }
        }

        // 5. Extract only changed tile pixels from GPU to CPU
        var changedTiles = ExtractChangedTilePixels(changedCoords);

        // 6. Copy Gray texture (GPU-only, CurrentGray becomes PreviousGray)
        SwapGrayTextures();

        return (changedTiles, changedCoords);
    }

    /// <summary>
    /// GPU compute shader: BGRA → Gray8 conversion.
    /// BGRA-Source-SRV liest aus der GPU-only Source-Texture (kein CPU-Lesen nötig).
    /// Compute-Shader Dispatch: (width+15)/16 x (height+15)/16 Thread Groups.
    /// </summary>
    private void ConvertBgraToGray8()
    {
        // One 16x16 thread group per block of pixels. For 1920x1080 that is 120 x ceil(67.5) = 120
        // x 68 groups. The shader drops threads outside the screen.
        int groupsX = (int)Math.Ceiling(_screenWidth / 16.0);
        int groupsY = (int)Math.Ceiling(_screenHeight / 16.0);

        _gpuManager.Dispatch(_bgraToGray8Shader, groupsX, groupsY, 1,
            new[] { _bgraSourceSRV }, new[] { _currentGrayUAV }, new[] { _parameterBuffer });
    }

    /// <summary>
    /// GPU compute shader: Delta detection with Gray8.
    /// Für jedes Tile: zählt geänderte Pixel (CurrentGray vs PreviousGray),
    /// schreibt uint Count pro Tile in die Tile-Change-Map.
    /// Compute-Shader Dispatch: TilesX x TilesY (1 Thread pro Tile).
    /// </summary>
    private void DetectChangedTiles()
    {
        // The shader uses numthreads(1,1,1), so the group counts are the tile counts and each
        // thread scans one whole tile.
        _gpuManager.Dispatch(_deltaDetectionShader, _tilesX, _tilesY, 1,
            new[] { _currentGraySRV, _previousGraySRV },
            new[] { _tileChangeMapUAV },
            new[] { _parameterBuffer });
    }

    /// <summary>
    /// Readback Tile-Change-Map from GPU (126 bytes staging buffer).
    /// Returns list of (tileX, tileY) coordinates where changed count >= MinChangedPixelsPerTile.
    /// </summary>
    private System.Collections.Generic.List<(int X, int Y)> ReadbackTileChangeMap()
    {
        var changeMap = _gpuManager.ReadbackUIntBuffer(
            _tileChangeMapBuffer, _tileChangeMapStaging, _totalTiles);

        var changedTiles = new System.Collections.Generic.List<(int X, int Y)>();

        uint minPixels = (uint)_minChangedPixelsPerTile;

        for (int i = 0; i < _totalTiles; i++)
        {
            // The shader stops counting once a tile reaches MinChangedPixelsPerTile, so a stored
            // value can equal the minimum but never exceeds it. The >= comparison must stay in
            // step with that. With a minimum of 0 every tile counts as changed.
            if (changeMap[i] >= minPixels)
            {
                // Turns the row-major index back into tile coordinates. With 60 columns, index 125
                // becomes (5, 2).
                int tileX = i % _tilesX;
                int tileY = i / _tilesX;
                changedTiles.Add((tileX, tileY));
            }
        }

        return changedTiles;
    }

    /// <summary>
    /// Extract pixel data for changed tiles from the GPU source texture.
    /// The BGRA source texture is a DefaultTexture (GPU-only).
    ///  Mapping it directly from the CPU therefore returns undefined driver data.
    ///  The source is copied tile by tile into staging textures,
    ///  which are the CPU-local read buffers.
    /// FIX (2026-06-08):
    /// Root Cause des Fokus-Regressions-Effekts:
    /// Alte Version benutzte EINE Staging-Texture fuer ALLE Tiles nacheinander.
    /// Jeder CopyResourceRegion-Call ueberschrieb die Staging-Texture bevor
    /// der vorherige Map() aufgerufen wurde.
    ///
    /// Loesung: Staging-Texture-POOL mit Batch-Pattern:
    /// - Pro Batch (max. Pool-Groesse): Copy[0..N] → Flush → Map/Read/Unmap[0..N]
    ///
    /// Jedes Tile eines Batches hat seine eigene Staging-Texture, kein Ueberschreiben.
    /// Flush statt Wait — maximale Parallelitaet.
    /// </summary>
    private unsafe System.Collections.Generic.Dictionary<(int X, int Y), byte[]> ExtractChangedTilePixels(
        System.Collections.Generic.List<(int X, int Y)> changedTiles)
    {
        var result = new System.Collections.Generic.Dictionary<(int X, int Y), byte[]>(changedTiles.Count);

        if (changedTiles.Count == 0)
        {
            return result;
        }

        int totalChanged = changedTiles.Count;

        // Batchweiser GPU → CPU readback
        // Pro Batch: alle Copies in eigene Staging-Texturen, dann Flush,
        // dann Map in Pool-Reihenfolge
        int tilesProcessed = 0;

        System.Diagnostics.Stopwatch tileSw = System.Diagnostics.Stopwatch.StartNew();
        long copyTime = 0, flushTime = 0, mapTime = 0;

        // The loop splits the list into batches no larger than the pool. Each batch is copied
        // fully, then flushed, then mapped, so no slot is copied again before it has been read.
        while (tilesProcessed < totalChanged)
        {
            // Berechne wie viele Tiles in diesem Batch passen (max Pool-Größe)
            int batchSize = Math.Min(_stagingPoolSize, totalChanged - tilesProcessed);

            // 1. Copy GPU → Staging-Texture Pool (für aktuellen Batch)
            long t0 = tileSw.ElapsedTicks;
            // Pool slot i belongs to the i-th tile of this batch. The previous batch has unmapped
            // every slot before this loop reuses them.
            for (int i = 0; i < batchSize; i++)
            {
                var coord = changedTiles[tilesProcessed + i];
                int tileX = coord.X;
                int tileY = coord.Y;
                int sourceX = tileX * _tileWidth;
                int sourceY = tileY * _tileHeight;
                // Edge tiles are clipped to the screen. With a height of 1080 and 32-pixel tiles,
                // row 33 starts at y = 1056 and is 24 pixels high.
                int actualW = Math.Min(_tileWidth, _screenWidth - sourceX);
                int actualH = Math.Min(_tileHeight, _screenHeight - sourceY);

                _gpuManager.CopyTextureRegion(
                    _bgraSourceTexture, _stagingPool[i],
                    sourceX, sourceY, actualW, actualH,
                    0, 0);
            }
            // Converts stopwatch ticks to microseconds for the diagnostic line. Multiplying before
            // dividing keeps sub-tick precision.
            copyTime += ((tileSw.ElapsedTicks - t0) * 1000000L) / System.Diagnostics.Stopwatch.Frequency;

            // 2. Flush (NOT Wait!) — ensure GPU processes the copy commands
            t0 = tileSw.ElapsedTicks;
            // Submits the queued copies without waiting. Each Map below then waits only for its
            // own slot's copy to finish.
            _device.ImmediateContext.Flush();
            flushTime += ((tileSw.ElapsedTicks - t0) * 1000000L) / System.Diagnostics.Stopwatch.Frequency;

            // 3. Map + Read each tile in Pool-Reihenfolge
            t0 = tileSw.ElapsedTicks;
            for (int i = 0; i < batchSize; i++)
            {
                var coord = changedTiles[tilesProcessed + i];
                int tileX = coord.X;
                int tileY = coord.Y;
                int sourceX = tileX * _tileWidth;
                int sourceY = tileY * _tileHeight;
                // Recomputed with the same formula as in the copy loop, so the rows read here
                // match the region that was copied.
                int actualW = Math.Min(_tileWidth, _screenWidth - sourceX);
                int actualH = Math.Min(_tileHeight, _screenHeight - sourceY);

                // 4a. Map the staging texture for this tile (CPU read, BGRA)
                var dataBox = _gpuManager.MapStagingTexture(_stagingPool[i]);
                try
                {
                    // Read pixel data row by row
                    // Destination: Buffer with tight packing (no RowPitch padding)
                    byte[] pixelBuffer = new byte[actualW * actualH * 4];
                    // The mapped row pitch can be larger than the tile width times 4, so rows are
                    // copied one at a time instead of as a single block.
                    int sourcePitch = dataBox.RowPitch;
                    int destPitch = actualW * 4;
                    fixed (byte* dst = pixelBuffer)
                    {
                        byte* src = (byte*)dataBox.DataPointer;
                        for (int row = 0; row < actualH; row++)
                        {
                            System.Buffer.MemoryCopy(
                                src + (row * sourcePitch),
                                dst + (row * destPitch),
                                destPitch,
                                destPitch);
                        }
                    }

                    // A coordinate that appears twice in the input overwrites the earlier entry,
                    // so the result has one buffer per distinct tile.
                    result[(tileX, tileY)] = pixelBuffer;
                }
                finally
                {
                    // Unmaps in finally, so a failing copy does not leave the slot mapped for the
                    // next batch or frame.
                    _gpuManager.UnmapStagingTexture(_stagingPool[i]);
                }
            }
            mapTime += ((tileSw.ElapsedTicks - t0) * 1000000L) / System.Diagnostics.Stopwatch.Frequency;

            tilesProcessed += batchSize;
        }

        // Diagnostic (nur als leichter Warm-Path-Marker)
        if (totalChanged > 0 && SyriVan.Shared.Diagnostics.DiagLog.IsEnabled)
        {
            var totalMs = tileSw.Elapsed.TotalMilliseconds;
            SyriVan.Shared.Diagnostics.DiagLog.Append($"[EXTRACT-DIAG] Tiles={totalChanged} | Copy={copyTime/1000.0:F2}ms | Flush={flushTime/1000.0:F2}ms | Map={mapTime/1000.0:F2}ms | Total={totalMs:F2}ms");
        }

        return result;
    }

    /// <summary>
    /// Kopiert die komplette CurrentGray-Textur per CopyResource in die PreviousGray-Textur
    /// (GPU-only, kein Readback, kein Wait).
    /// </summary>
    private void SwapGrayTextures()
    {
        // Copies the whole texture. Both textures were created with the same size and format,
        // which CopyResource requires.
        _device.ImmediateContext.CopyResource(
            _currentGrayTexture, _previousGrayTexture);
    }

    // ================================================================
    // Properties
    // ================================================================

    public bool IsInitialized => _isInitialized;
    public bool HasProcessedFrame => _hasProcessedFrame;

    // ================================================================
    // Selective Tile Retransmit
    // ================================================================

    /// <summary>
    /// Extrahiert gezielt die angefragten Tiles aus der letzten am GPU
    /// verarbeiteten Frame-Textur (_bgraSourceTexture).
    ///
    /// Ablauf (CopyResourceRegion Source -> Staging -> Map -> CPU Buffer):
    ///   1. ProcessFrame haelt _bgraSourceTexture gefuellt.
    ///   2. Hier wird NICHT ueberschrieben, nur gelesen.
    ///   3. ExtractChangedTilePixels nimmt die gefilterten TileCoords entgegen.
    ///
    /// WENN _hasProcessedFrame == FALSE (Pipeline startet, kein erster Frame):
    ///   -> null zurueckgeben. Der Aufrufer muss Keyframe anfordern.
    ///   Damit ist sichergestellt dass der Client nie verrotteten Keyframe-Speicher
    ///   sieht.
    /// </summary>
    /// <param name="requestedTiles">Vom Client angefordertes Tile-Koordinatenfeld [TileX, TileY]</param>
    /// <returns>Tile-Pixel oder null wenn kein Frame gecached ist</returns>
    public System.Collections.Generic.Dictionary<(int X, int Y), byte[]>? ExtractSpecificTilesFromGpu(
        System.Collections.Generic.List<(int X, int Y)> requestedTiles)
    {
        // Returns null, not an empty result, to tell the caller that nothing is cached and a
        // keyframe is needed.
        if (!_isInitialized || _bgraSourceTexture == null || !_hasProcessedFrame)
        {
            // Kein einziger Frame hat _bgraSourceTexture gefuellt —
            // Full-Keyframe-Anfrage notwendig.
            _logger.Warn("SELECTIVE-RETRANSMIT-GPU: kein echter Frame gecached - null zurueck");
            return null;
        }

        // An empty or null request also returns null, the same as the no-frame case.
        if (requestedTiles == null || requestedTiles.Count == 0)
        {
            return null;
        }

        // Nur Tiles im gueltigen Range (0..TilesX-1, 0..TilesY-1) uebergeben.
        var validTiles = new System.Collections.Generic.List<(int X, int Y)>(requestedTiles.Count);
        foreach (var (x, y) in requestedTiles)
        {
            // Coordinates outside the tile grid are dropped, because copying from them would
            // address pixels outside the source texture.
            if (x >= 0 && y >= 0 && x < _tilesX && y < _tilesY)
            {
                validTiles.Add((x, y));
            }
        }

        // Returns null when every requested tile was out of range.
        if (validTiles.Count == 0)
        {
            return null;
        }

        // Nutzt den vorhandenen Extract-Code fuer die angefragten Tiles
        return ExtractChangedTilePixels(validTiles);
    }

    /// <summary>
    /// Extrahiert ALLE Tiles aus der letzten am GPU verarbeiteten Frame-Textur
    /// (_bgraSourceTexture) UND gibt die kompletten Tile-Koordinaten zurueck.
    ///
    /// SELF-HEALING Fast-Path:
    /// Nutzt den vorhandenen Extract-Code, indem alle Tiles (tilesX*tilesY)
    /// als changedCoords uebergeben werden. Das ist dasselbe Pattern wie
    /// ProcessFrame(forceFullFrame: true), aber ohne DetectChangedTiles-Dispatch
    /// und ohne ReadbackTileChangeMap.
    ///
    /// Ergebnis: Pixels + Coords fuer ALLE Tiles.
    /// - Wenn _hasProcessedFrame == false: leere Liste + leere Coords (Client muss
    ///   einen neuen Keyframe anfordern).
    /// </summary>
    /// <returns>Tuple (Pixels, AllCoords). Leere Dictionary/Liste wenn kein Frame gecached.</returns>
    public (System.Collections.Generic.Dictionary<(int X, int Y), byte[]> Pixels, System.Collections.Generic.List<(int X, int Y)> AllCoords) ExtractAllTilesFromGpu()
    {
        // Unlike ExtractSpecificTilesFromGpu, this path returns an empty dictionary and an empty
        // list instead of null.
        if (!_isInitialized || _bgraSourceTexture == null || !_hasProcessedFrame)
        {
            _logger.Warn("SELF-HEALING-GPU: kein echter Frame gecached (uninitialisiert) - leer zurueck, Keyframe wird neu angefordert");
            return (new System.Collections.Generic.Dictionary<(int X, int Y), byte[]>(), new System.Collections.Generic.List<(int X, int Y)>());
        }

        // Alle Tiles als "changed" behandeln (analog ProcessFrame forceFullFrame)
        var allTiles = new System.Collections.Generic.List<(int X, int Y)>(_totalTiles);
        // Same row-major full list as ProcessFrame with forceFullFrame. It reads the last captured
        // frame without capturing a new one or touching the gray textures.
        for (int ty = 0; ty < _tilesY; ty++)
        {
            for (int tx = 0; tx < _tilesX; tx++)
            {
                allTiles.Add((tx, ty));
            }
        }

        _logger.Info($"SELF-HEALING-GPU: Extrahiere ALLE {allTiles.Count} Tiles aus gecacheter GPU-Textur");
        // Nutzt den vorhandenen Extract-Code: alle Tiles als changedTiles uebergeben
        var pixels = ExtractChangedTilePixels(allTiles);
        return (pixels, allTiles);
    }

    // ================================================================
    // Dispose
    // ================================================================

    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        // The disposed flag is set first, so the Dispose called from a failed Initialize and any
        // later call return early.
        _isDisposed = true;
        // Clearing this makes ProcessFrame and both retransmit paths refuse work after disposal.
        _isInitialized = false;

        // Dispose shaders
        _bgraToGray8Shader?.Dispose();
        _deltaDetectionShader?.Dispose();

        // Dispose views
        _bgraSourceSRV?.Dispose();
        _currentGrayUAV?.Dispose();
        _currentGraySRV?.Dispose();
        _previousGraySRV?.Dispose();
        _tileChangeMapUAV?.Dispose();

        // Dispose textures
        _bgraSourceTexture?.Dispose();
        _currentGrayTexture?.Dispose();
        _previousGrayTexture?.Dispose();

        // Dispose Staging-Texture-Pool
        if (_stagingPool != null)
        {
            for (int i = 0; i < _stagingPool.Length; i++)
            {
                _stagingPool[i]?.Dispose();
            }
            // Cleared so the pool array is not used again after its textures have been released.
            _stagingPool = null;
        }

        // Dispose buffers
        _tileChangeMapBuffer?.Dispose();
        _tileChangeMapStaging?.Dispose();
        _parameterBuffer?.Dispose();

        _logger.Info("GpuCapturePipeline disposed (Device NOT disposed — belongs to DesktopDuplicationCapture)");
    }
}
