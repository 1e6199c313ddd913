namespace SyriVan.Shared;

public enum VideoQualityProfile
{
    Low,
    Medium,
    High
}

/// <summary>
/// Video-Qualitätseinstellungen für Screen Sharing
/// </summary>
public static class VideoQualityConfig
{
    /// <summary>
    /// Returns maximum width and height, bit rate and frame rate for a profile. Any value outside
    /// the enum falls back to the Medium tuple.
    /// </summary>
    public static (int maxWidth, int maxHeight, uint bitRate, int frameRate) GetConfig(VideoQualityProfile profile)
    {
        return profile switch
        {
            VideoQualityProfile.Low => (1280, 720, 4000u, 10),   // 720p, 4 Mbps, 10 FPS
            VideoQualityProfile.Medium => (1920, 1080, 10000u, 10), // 1080p, 10 Mbps, 10 FPS
            VideoQualityProfile.High => (1920, 1080, 20000u, 15),   // 1080p, 20 Mbps, 15 FPS (smoother)
            _ => (1920, 1080, 10000u, 10) // Default to Medium
        };
    }
    
    /// <summary>
    /// Berechnet die Ziel-Auflösung basierend auf Quellauflösung und Profil
    /// Skaliert auf maximal die definierte Auflösung, behält Aspect Ratio bei
    /// </summary>
    public static (int width, int height) CalculateTargetResolution(int sourceWidth, int sourceHeight, int maxWidth, int maxHeight)
    {
        // Berechne Aspect Ratio
        double aspectRatio = (double)sourceWidth / sourceHeight;
        
        // Skaliere basierend auf maximaler Breite
        int targetWidth = Math.Min(sourceWidth, maxWidth);
        // Example: a 2560x1440 source under a 1920x1080 limit gives width 1920 and height 1920 /
        // 1.777… = 1080.
        int targetHeight = (int)Math.Round(targetWidth / aspectRatio);
        
        // Wenn Höhe zu groß wird, skaliere basierend auf Höhe
        if (targetHeight > maxHeight)
        {
            // Fires for sources taller than the maximum aspect allows, e.g. 1440x1080 against
            // 1280x720 caps height at 720 and gives width 960.
            targetHeight = maxHeight;
            targetWidth = (int)Math.Round(targetHeight * aspectRatio);
        }
        
        // H.264 benötigt gerade Dimensionen
        targetWidth = (targetWidth / 2) * 2;
        // Integer halving rounds odd values down, so 1081 becomes 1080. The result never exceeds
        // the maximum.
        targetHeight = (targetHeight / 2) * 2;
        
        // Minimum 160x90 (16:9)
        targetWidth = Math.Max(targetWidth, 160);
        // The floors apply to each side independently, so a very tall or very wide source can come
        // out with a different aspect ratio than the original.
        targetHeight = Math.Max(targetHeight, 90);
        
        return (targetWidth, targetHeight);
    }
    
    /// <summary>
    /// Returns the label text for each profile. Unknown values get the plain label "Medium".
    /// </summary>
    public static string GetDisplayName(VideoQualityProfile profile)
    {
        return profile switch
        {
            VideoQualityProfile.Low => "Low (720p, 2 Mbps, 10 FPS)",
            VideoQualityProfile.Medium => "Medium (1080p, 4 Mbps, 10 FPS)",
            VideoQualityProfile.High => "High (1080p, 8 Mbps, 15 FPS)",
            _ => "Medium"
        };
    }
    
    /// <summary>
    /// Returns the bandwidth range text for each profile. Unknown values get the Medium range.
    /// </summary>
    public static string GetBandwidthEstimate(VideoQualityProfile profile)
    {
        return profile switch
        {
            VideoQualityProfile.Low => "~4-6 Mbps",
            VideoQualityProfile.Medium => "~10-15 Mbps",
            VideoQualityProfile.High => "~20-30 Mbps",
            _ => "~10-15 Mbps"
        };
    }
}
