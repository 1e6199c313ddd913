namespace SyriVan.Shared.Models;

/// <summary>One monitor as the platform enumerates it (position in virtual-desktop pixels).</summary>
public class MonitorInfo
{
    public int Index { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public bool IsPrimary { get; set; }
}
