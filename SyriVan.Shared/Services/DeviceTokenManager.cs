using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyriVan.Shared.Models;
namespace SyriVan.Shared.Services;
/// <summary>
/// Manager for secure device token storage on Windows
/// Uses DPAPI (Data Protection API) for encryption
/// </summary>
public class DeviceTokenManager
{
    /// <summary>
    /// Path to the device token file
    /// </summary>
    private readonly string _tokenFilePath;
    /// <summary>
    /// Application data folder path
    /// </summary>
    private readonly string _appDataFolder;
    /// <summary>
    /// Create a new DeviceTokenManager
    /// </summary>
    public DeviceTokenManager()
    {
        // Get AppData folder for the application
        _appDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SyriVan");
        _tokenFilePath = Path.Combine(_appDataFolder, "device.token");
        // Ensure directory exists
        if (!Directory.Exists(_appDataFolder))
        {
            Directory.CreateDirectory(_appDataFolder);
        }
    }
    /// <summary>
    /// Check if device is paired (has valid token)
    /// </summary>
    public bool IsDevicePaired()
    {
        return File.Exists(_tokenFilePath);
    }
    /// <summary>
    /// Load device token from secure storage
    /// </summary>
    [SupportedOSPlatform("windows")]
    public DeviceToken? LoadToken()
    {
        try
        {
            if (!File.Exists(_tokenFilePath))
            {
                return null;
            }
            // Read encrypted token file
            var encryptedData = File.ReadAllBytes(_tokenFilePath);
            // Decrypt using DPAPI
            var decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
            var jsonString = Encoding.UTF8.GetString(decryptedData);
            var token = JsonSerializer.Deserialize<DeviceToken>(jsonString);
            // Discard missing or expired token
            if (token == null || token.IsExpired)
            {
                // An expired or null token is deleted so later IsDevicePaired calls return false.
                DeleteToken();
                return null;
            }
            return token;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading device token: {ex.Message}");
            return null;
        }
    }
    /// <summary>
    /// Save device token with encryption
    /// </summary>
    [SupportedOSPlatform("windows")]
    public bool SaveToken(DeviceToken token)
    {
        try
        {
            var jsonString = JsonSerializer.Serialize(token, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            var data = Encoding.UTF8.GetBytes(jsonString);
            // Encrypt using DPAPI
            var encryptedData = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            // Overwrites any existing token in full; there is only one token per user.
            File.WriteAllBytes(_tokenFilePath, encryptedData);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error saving device token: {ex.Message}");
            return false;
        }
    }
    /// <summary>
    /// Delete device token (unpair device)
    /// </summary>
    public bool DeleteToken()
    {
        try
        {
            if (File.Exists(_tokenFilePath))
            {
                File.Delete(_tokenFilePath);
            }
            // Returns true also when there was no file to delete.
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error deleting device token: {ex.Message}");
            return false;
        }
    }
    /// <summary>
    /// Get token file path (for debugging)
    /// </summary>
    public string GetTokenFilePath()
    {
        return _tokenFilePath;
    }
    /// <summary>
    /// Get app data folder path (for debugging)
    /// </summary>
    public string GetAppDataFolder()
    {
        return _appDataFolder;
    }
    /// <summary>
    /// Create a new device token from API response
    /// </summary>
    public static DeviceToken CreateToken(string deviceId, string deviceName, string token, int hostId, DateTime expiresAt)
    {
        return new DeviceToken
        {
            DeviceId = deviceId,
            DeviceName = deviceName,
            Token = token,
            HostId = hostId,
            PairedAt = DateTime.UtcNow,
            ExpiresAt = expiresAt
        };
    }
    /// <summary>
    /// Generate a unique device ID
    /// </summary>
    public static string GenerateDeviceId()
    {
        // Generate unique ID based on machine name + GUID
        var machineName = Environment.MachineName;
        var guid = Guid.NewGuid().ToString("N");
        // The GUID part makes each call unique even on the same machine, so a new ID is made on
        // every call.
        return $"{machineName}-{guid}";
    }
    /// <summary>
    /// Get default device name (computer name)
    /// </summary>
    public static string GetDefaultDeviceName()
    {
        return Environment.MachineName;
    }
}
