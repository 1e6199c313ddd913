namespace SyriVan.Codec.Optimization;

using SyriVan.Codec.Models;
using System.Drawing;
using System.Runtime.Versioning;

/// <summary>
/// Результат адаптивного кодирования
/// </summary>
public class AdaptiveEncodingResult
{
    /// <summary>
    /// Закодированные тайлы
    /// </summary>
    public List<WscEncodedTile> EncodedTiles { get; set; } = new();

    /// <summary>
    /// Сетка тайлов
    /// </summary>
    public List<(int X, int Y, int Width, int Height, TileSize Size)> TileGrid { get; set; } = new();

    /// <summary>
    /// Статистика
    /// </summary>
    public AdaptiveEncodingStatistics Statistics { get; set; } = new AdaptiveEncodingStatistics();

    /// <summary>
    /// Общее время обработки (мс)
    /// </summary>
    public double TotalTimeMs { get; set; }

    /// <summary>
    /// Время конвертации YUV (мс)
    /// </summary>
    public double ConversionTimeMs { get; set; }

    /// <summary>
    /// Время генерации сетки (мс)
    /// </summary>
    public double GridGenerationTimeMs { get; set; }

    /// <summary>
    /// Время кодирования тайлов (мс)
    /// </summary>
    public double EncodingTimeMs { get; set; }
}

/// <summary>
/// Статистика адаптивного кодирования
/// </summary>
public class AdaptiveEncodingStatistics
{
    /// <summary>
    /// Общее количество тайлов
    /// </summary>
    public int TotalTiles { get; set; }

    /// <summary>
    /// Количество маленьких тайлов (32x32)
    /// </summary>
    public int SmallTiles { get; set; }

    /// <summary>
    /// Количество средних тайлов (64x64)
    /// </summary>
    public int MediumTiles { get; set; }

    /// <summary>
    /// Количество больших тайлов (128x128)
    /// </summary>
    public int LargeTiles { get; set; }

    /// <summary>
    /// Общий размер исходных данных (байты)
    /// </summary>
    public int TotalOriginalBytes { get; set; }

    /// <summary>
    /// Общий размер закодированных данных (байты)
    /// </summary>
    public int TotalCompressedBytes { get; set; }

    /// <summary>
    /// Коэффициент сжатия
    /// </summary>
    public float CompressionRatio => TotalCompressedBytes > 0 
        ? (float)TotalOriginalBytes / TotalCompressedBytes 
        : float.PositiveInfinity;

    /// <summary>
    /// Количество тайлов референса
    /// </summary>
    public int ReferenceTiles { get; set; }

    /// <summary>
    /// Количество кодированных без потерь
    /// </summary>
    public int LosslessTiles { get; set; }

    /// <summary>
    /// Количество дельта-кодированных
    /// </summary>
    public int DeltaTiles { get; set; }

    /// <summary>
    /// Количество с компенсацией движения
    /// </summary>
    public int MotionTiles { get; set; }

    /// <summary>
    /// Коэффициент уменьшения количества тайлов
    /// </summary>
    public float TileReduction => GetFixedTileCount() > 0 
        ? 1.0f - (float)TotalTiles / GetFixedTileCount() 
        : 0.0f;

    /// <summary>
    /// The tiles a fixed 64x64 grid needs for the same area: a small tile is a quarter of one, a
    /// large tile four; 25 large tiles give 100.
    /// </summary>
    private float GetFixedTileCount()
    {
        return SmallTiles / 4.0f + MediumTiles + LargeTiles * 4.0f;
    }

    /// <summary>
    /// Строковое представление
    /// </summary>
    public override string ToString()
    {
        // Ratio is printed with one decimal; with no compressed bytes it prints as infinity.
        return $"Tiles: {TotalTiles} (S:{SmallTiles} M:{MediumTiles} L:{LargeTiles}) " +
               $"Compression: {CompressionRatio:F1}:1 " +
               $"Modes: R:{ReferenceTiles} L:{LosslessTiles} D:{DeltaTiles} M:{MotionTiles}";
    }
}
