using System;

namespace SyriVan.Codec.Models;

/// <summary>
/// Motion vector representing direction and magnitude of tile movement.
/// </summary>
public class MotionVector
{
    /// <summary>
    /// X offset in pixels (positive = right).
    /// </summary>
    public int X { get; set; }

    /// <summary>
    /// Y offset in pixels (positive = down).
    /// </summary>
    public int Y { get; set; }

    /// <summary>
    /// Magnitude (Euclidean distance) of movement.
    /// </summary>
    public double Magnitude => Math.Sqrt(X * X + Y * Y);

    /// <summary>
    /// Check if motion is zero (no movement).
    /// </summary>
    public bool IsZero => X == 0 && Y == 0;

    /// <summary>
    /// Get string representation for debugging.
    /// </summary>
    public override string ToString()
    {
        // The magnitude is shown with one decimal: a vector (3, 4) prints Magnitude=5.0px.
        return $"MotionVector({X}, {Y}) Magnitude={Magnitude:F1}px";
    }
}

/// <summary>
/// Analysis results for a single tile.
/// </summary>
public class TileContentAnalysis
{
    /// <summary>
    /// Whether the tile content has changed from previous frame.
    /// </summary>
    public bool HasChanged { get; set; }

    /// <summary>
    /// Pixel difference percentage (0.0 - 1.0).
    /// </summary>
    public float PixelDifference { get; set; }

    /// <summary>
    /// Classified content type.
    /// </summary>
    public TileContentType ContentType { get; set; }

    /// <summary>
    /// Detected motion vector (null if no motion detected).
    /// </summary>
    public MotionVector MotionVector { get; set; }

    /// <summary>
    /// Visual complexity score (0.0 - 1.0).
    /// Higher = more complex, Lower = simpler.
    /// </summary>
    public float Complexity { get; set; }

    /// <summary>
    /// Edge density (0.0 - 1.0).
    /// </summary>
    public float EdgeDensity { get; set; }

    /// <summary>
    /// Color variance (0.0 - 1.0).
    /// </summary>
    public float ColorVariance { get; set; }

    /// <summary>
    /// Gradient strength (0.0 - 1.0).
    /// </summary>
    public float GradientStrength { get; set; }

    /// <summary>
    /// Get string representation for debugging.
    /// </summary>
    public override string ToString()
    {
        // PixelDifference uses percent format with one decimal, so 0.1234 shows as about 12.3%,
        // depending on culture. A null MotionVector prints None. EdgeDensity, ColorVariance and
        // GradientStrength are left out.
        return $"Analysis: {ContentType}, Changed={HasChanged}, " +
               $"PixelDiff={PixelDifference:P1}, Complexity={Complexity:F2}, " +
               $"Motion={MotionVector?.ToString() ?? "None"}";
    }
}

/// <summary>
/// Tile size recommendation.
/// </summary>
public class TileSizeRecommendation
{
    /// <summary>
    /// Recommended tile size.
    /// </summary>
    public TileSize Size { get; set; }

    /// <summary>
    /// Confidence level (0.0 - 1.0).
    /// </summary>
    public float Confidence { get; set; }

    /// <summary>
    /// Reason for recommendation.
    /// </summary>
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Change rate in the region (0.0 - 1.0).
    /// </summary>
    public float ChangeRate { get; set; }
}
