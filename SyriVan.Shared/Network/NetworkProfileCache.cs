using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// Persistent per-network-location cache of <see cref="NetworkProfile"/>.
///
/// On Windows the file is owner-only protected via DPAPI. See
/// <see cref="NetworkProfile"/> for the data shape.
/// </summary>
public static class NetworkProfileCache
{
    private const int CurrentVersion = 1;
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// Compute the current network location key. Returns <c>null</c> if no
    /// usable interface (no IPv4 gateway) is up.
    /// </summary>
    public static string? ComputeNetworkKey()
    {
        // Any failure while enumerating interfaces turns into a null key rather than an exception.
        try
        {
            var localIface = FindActiveDefaultRouteInterface();
            if (localIface is null) return null;

            var localIp = localIface.GetIPProperties();
            var gateway = localIp.GatewayAddresses
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            var localAddr = localIp.UnicastAddresses
                .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address));

            if (gateway is null || localAddr is null) return null;

            var subnet = MaskToSubnet(localAddr.Address, localAddr.IPv4Mask ?? IPAddress.Parse("255.255.255.0"));
            // The MAC, subnet and gateway together identify the network location. Changing any of
            // them yields a different key, and so a different cache file.
            var mac = localIface.GetPhysicalAddress()?.ToString() ?? "";
            var composite = $"{mac}|{subnet}|{gateway}";

            using var sha = SHA256.Create();
            var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(composite));
            // Only the first 8 bytes of the SHA-256 digest are kept, giving a 16-character
            // lowercase hex key. That key also becomes the cache file name.
            return Convert.ToHexString(digest, 0, 8).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Try to load a cached profile for the given network key. Returns null
    /// if no cache exists, the cache version mismatches, or the cache entry
    /// is older than <see cref="MaxAge"/>.
    /// </summary>
    public static NetworkProfile? TryLoad(string networkKey)
    {
        try
        {
            var path = FilePathFor(networkKey);
            if (!File.Exists(path)) return null;

            var ciphertext = File.ReadAllBytes(path);
            var plaintext = Decrypt(ciphertext);
            if (plaintext is null) return null;

            var entry = JsonSerializer.Deserialize<NetworkProfileEntry>(plaintext);
            if (entry is null) return null;
            if (entry.Version != CurrentVersion) return null;
            // The stored key is compared too, so a file copied or renamed to another key's name is
            // rejected.
            if (entry.NetworkKey != networkKey) return null;

            var savedAt = DateTimeOffset.FromUnixTimeSeconds(entry.SavedAtUnix);
            // Entries older than 7 days are treated as absent, so the profile gets measured again.
            if (DateTimeOffset.UtcNow - savedAt > MaxAge) return null;

            return new NetworkProfile(
                NetworkKey: entry.NetworkKey,
                NatType: ParseNat(entry.NatType),
                PortAllocationDelta: entry.PortAllocationDelta,
                PreferredStunServer: entry.PreferredStunServer,
                SavedAt: savedAt);
        }
        catch
        {
            // Ignore a corrupted file silently. Next successful measurement will re-create it.
            return null;
        }
    }

    /// <summary>
    /// Persist a freshly-measured profile. Disk-write problems
    /// (read-only filesystem, full disk) are swallowed — the in-memory
    /// profile is still usable for this session.
    /// </summary>
    public static void Save(NetworkProfile profile)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            var entry = new NetworkProfileEntry
            {
                Version = CurrentVersion,
                NetworkKey = profile.NetworkKey,
                NatType = profile.NatType.ToString(),
                PortAllocationDelta = profile.PortAllocationDelta,
                PreferredStunServer = profile.PreferredStunServer,
                SavedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            };
            // Bump CurrentVersion whenever the NetworkProfileEntry shape changes; TryLoad rejects
            // any other version.
            var json = JsonSerializer.SerializeToUtf8Bytes(entry);
            var ciphertext = Encrypt(json);
            var path = FilePathFor(profile.NetworkKey);
            var tempPath = path + ".tmp";
            // Writing to a .tmp file and then moving it over the target means a crash mid-write
            // never leaves a half-written cache file under the real name.
            File.WriteAllBytes(tempPath, ciphertext);
            try
            {
                // Outside Windows, the file permissions are narrowed before the move, so the final
                // file only ever appears with owner read/write.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(tempPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch { /* best-effort */ }
            File.Move(tempPath, path, overwrite: true);
        }
        catch { }
    }

    public static void Invalidate(string networkKey)
    {
        if (string.IsNullOrEmpty(networkKey)) return;
        try
        {
            var path = FilePathFor(networkKey);
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Intentionally shadows System.IO.Directory inside this class, which is why Save calls the
    /// static class by its full name.
    /// </summary>
    private static string Directory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyriVan", "network-profile");

    private static string FilePathFor(string networkKey) =>
        Path.Combine(Directory, $"{networkKey}.json");

    /// <summary>
    /// Returns the first interface that is up, not loopback or tunnel, and has a non-zero IPv4
    /// gateway. Enumeration order decides the choice when there are several.
    /// </summary>
    private static NetworkInterface? FindActiveDefaultRouteInterface()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            var ip = nic.GetIPProperties();
            if (ip.GatewayAddresses.Any(g =>
                    g.Address is { AddressFamily: AddressFamily.InterNetwork } a && !a.Equals(IPAddress.Any)))
                return nic;
        }
        return null;
    }

    private static string MaskToSubnet(IPAddress ip, IPAddress mask)
    {
        var ipBytes = ip.GetAddressBytes();
        var maskBytes = mask.GetAddressBytes();
        var subnet = new byte[4];
        for (var i = 0; i < 4; i++) subnet[i] = (byte)(ipBytes[i] & maskBytes[i]);
        var prefix = PrefixLength(maskBytes);
        return $"{new IPAddress(subnet)}/{prefix}";
    }

    private static int PrefixLength(byte[] mask)
    {
        var n = 0;
        foreach (var b in mask)
            for (var i = 7; i >= 0; i--)
                if ((b & (1 << i)) != 0) n++;
                else return n;
        return n;
    }

    private static byte[] Encrypt(byte[] plaintext)
    {
        // On Windows, DPAPI CurrentUser scope ties the file to this user account; other users
        // cannot decrypt it.
        if (OperatingSystem.IsWindows())
        {
            try { return ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser); }
            catch { /* fall through to plaintext */ }
        }
        // Cross-platform fallback: plaintext, owner-only file permissions (set by caller via UnixFileMode)
        return Convert.FromBase64String(Convert.ToBase64String(plaintext));
    }

    private static byte[]? Decrypt(byte[] blob)
    {
        // On Windows, any blob that fails to unprotect, including a plaintext one written after a
        // Protect failure, reads as a cache miss.
        if (OperatingSystem.IsWindows())
        {
            try { return ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser); }
            catch { return null; }
        }
        return blob;
    }

    private static NatType ParseNat(string s)
        => Enum.TryParse<NatType>(s, ignoreCase: true, out var n) ? n : NatType.Unknown;

    /// <summary>Stored on disk. Kept separate from <see cref="NetworkProfile"/> so we can evolve the wire format independently of the in-memory shape.</summary>
    private sealed class NetworkProfileEntry
    {
        public int Version { get; set; }
        public string NetworkKey { get; set; } = "";
        public string NatType { get; set; } = "";
        public int PortAllocationDelta { get; set; }
        public string? PreferredStunServer { get; set; }
        public long SavedAtUnix { get; set; }
    }
}
