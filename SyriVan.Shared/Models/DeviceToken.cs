namespace SyriVan.Shared.Models;

/// <summary>The token that pairs this device with the backend, as <see cref="Services.DeviceTokenManager"/> stores it.</summary>
public class DeviceToken
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public int HostId { get; set; }
    public DateTime PairedAt { get; set; }
    public DateTime ExpiresAt { get; set; }

    public bool IsExpired => DateTime.UtcNow >= ExpiresAt;
}
