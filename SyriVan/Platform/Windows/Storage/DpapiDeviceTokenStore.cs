using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using SyriVan.Core.Abstractions;

namespace SyriVan.Platform.Windows.Storage;

/// <summary>
/// Per-user DPAPI store for the unattended device token.
/// Each (tenant, device, rustdesk-id) triple gets its own file so switching
/// between two TenantHosts doesn't corrupt either one's token.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiDeviceTokenStore : IDeviceTokenStore
{
    // A constant entropy so an attacker who copied the file but not our process
    // can't just DPAPI-unprotect it offline. This is defence in depth, not secrecy.
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("SyriVan-Unattended-DeviceToken-v1");

    /// <summary>
    /// LocalApplicationData is per user and does not roam, which fits CurrentUser-scoped DPAPI
    /// blobs that only this user on this machine can decrypt.
    /// </summary>
    private static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyriVan", "unattended-tokens");

    public void SaveDeviceToken(string deviceTokenKey, string deviceToken)
    {
        if (string.IsNullOrWhiteSpace(deviceTokenKey)) throw new ArgumentException("deviceTokenKey must be non-empty", nameof(deviceTokenKey));
        Directory.CreateDirectory(DirectoryPath);

        var path = PathFor(deviceTokenKey);
        var plain = Encoding.UTF8.GetBytes(deviceToken);
        // CurrentUser scope plus the fixed entropy means only the same Windows user, passing the
        // same entropy, can unprotect the blob.
        var blob = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

        // Atomic replace
        var tmp = path + ".tmp";
        // Writing to a temp file and then moving it over the target means readers see either the
        // old or the new blob, never a half-written file.
        File.WriteAllBytes(tmp, blob);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Returns null when the file is missing or cannot be decrypted; in the second case the file is
    /// deleted.
    /// </summary>
    public string? LoadDeviceToken(string deviceTokenKey)
    {
        var path = PathFor(deviceTokenKey);
        if (!File.Exists(path)) return null;

        try
        {
            var blob = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            // The key wasn't decryptable — bad OS user, ACL changed, etc. Treat
            // as missing rather than crashing.
            try { File.Delete(path); } catch { }
            return null;
        }
    }

    public void DeleteDeviceToken(string deviceTokenKey)
    {
        var path = PathFor(deviceTokenKey);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Keys that differ only in removed characters map to the same file, for example "a|b" and "ab"
    /// both become "ab.bin".
    /// </summary>
    private static string PathFor(string key)
    {
        // Keep only letters, digits, '-' and '_' so path-hostile
        // characters such as '|' or '/' stay out of the file name.
        var stable = new string([.. key.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_')]);
        // A key made only of stripped characters falls back to "default", so all such keys share
        // one file.
        if (stable.Length == 0) stable = "default";
        return Path.Combine(DirectoryPath, stable + ".bin");
    }
}
