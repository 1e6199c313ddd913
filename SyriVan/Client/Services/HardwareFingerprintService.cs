/*
 * Builds a machine fingerprint from the CPU, baseboard, BIOS and disk identifiers read through WMI
 * and the MAC of an active network adapter. The non-empty values are joined with '|' and returned
 * as the Base64 SHA-256 of that UTF-8 text. Each collector catches its own errors and yields an
 * empty string, so a part that cannot be read drops out of the join instead of stopping the hash.
 * ValidateFingerprint regenerates the value and compares it, and IsVirtualMachine matches the WMI
 * manufacturer and model against known hypervisor names.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using SyriVan.Core.Abstractions;
using SyriVan.Shared.Logging;

namespace SyriVan.Client.Services;

/// <summary>
/// Service for generating unique hardware fingerprint for device binding.
/// Uses WMI (Windows Management Instrumentation) to collect hardware identifiers.
/// </summary>
[SupportedOSPlatform("windows")]
public class HardwareFingerprintService : IHardwareFingerprint
{
    /// <summary>
    /// Created once in the constructor and shared by every method, including the per-component
    /// collectors that log at Debug or Warn.
    /// </summary>
    private readonly Logger _logger;

    /// <inheritdoc />
    public string GetMachineFingerprint() => GenerateFingerprint();

    /// <inheritdoc />
    string IHardwareFingerprint.GetMachineName() => System.Environment.MachineName;

    /// <inheritdoc />
    string IHardwareFingerprint.GetOsDescription() =>
        RuntimeInformation.OSDescription;

    public HardwareFingerprintService()
    {
        _logger = LoggerFactory.Create("HardwareFingerprintService");
    }

    /// <summary>
    /// Generates a SHA256-based hardware fingerprint from multiple hardware components.
    /// </summary>
    /// <returns>Base64-encoded fingerprint string, or the hash of a random GUID on error</returns>
    public string GenerateFingerprint()
    {
        try
        {
            _logger.Debug("Generating hardware fingerprint...");

            // Collect hardware identifiers
            var components = new[]
            {
                    GetCpuId(),
                    GetMotherboardSerial(),
                    GetBiosSerial(),
                    GetMacAddress(),
                    GetDiskSerial()
            };

            // Filter out empty strings
            var validComponents = components.Where(c => !string.IsNullOrEmpty(c));
            // The array order fixes the order in the string. With an empty BIOS serial the text
            // becomes cpu|board|mac|disk with three separators, so it hashes differently from the
            // same machine with all five parts present.
            var combined = string.Join("|", validComponents);

            // The array length counts all five slots, empty ones included, so this reports slots
            // rather than usable values.
            _logger.Debug($"Fingerprint components: {components.Length} collected");
            _logger.Debug($"Combined string length: {combined.Length} characters");

            // Generate SHA256 hash
            using var sha = SHA256.Create();
            // SHA-256 gives 32 bytes, which Base64 encodes as 44 characters, so the 16-character
            // prefix logged below is always in range.
            var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
            var fingerprint = Convert.ToBase64String(hashBytes);

            _logger.Info($"Hardware fingerprint generated: {fingerprint.Substring(0, 16)}...");

            return fingerprint;
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to generate hardware fingerprint: {ex.Message}");

            // Fallback: hash of a random GUID
            var fallback = Guid.NewGuid().ToString("N");
            using var sha = SHA256.Create();
            var fallbackHash = sha.ComputeHash(Encoding.UTF8.GetBytes(fallback));
            return Convert.ToBase64String(fallbackHash);
        }
    }

    /// <summary>
    /// Validates if the given fingerprint equals the current system's fingerprint (ordinal comparison).
    /// </summary>
    /// <param name="fingerprint">Fingerprint to compare against current system</param>
    /// <returns>True if fingerprints match</returns>
    public bool ValidateFingerprint(string fingerprint)
    {
        try
        {
            var currentFingerprint = GenerateFingerprint();
            // Ordinal comparison is exact and case-sensitive, so Base64 strings must match byte
            // for byte. A null argument makes Equals return false.
            var isValid = currentFingerprint.Equals(fingerprint, StringComparison.Ordinal);

            _logger.Debug($"Fingerprint validation: {(isValid ? "VALID" : "INVALID")}");
            return isValid;
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to validate fingerprint: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Detects if running in a virtual machine environment.
    /// </summary>
    /// <returns>True if VM detected</returns>
    public bool IsVirtualMachine()
    {
        try
        {
            var manufacturer = GetWmiProperty("Win32_ComputerSystem", "Manufacturer");
            var model = GetWmiProperty("Win32_ComputerSystem", "Model");

            var vmIndicators = new[] { "VMware", "VirtualBox", "QEMU", "Xen", "Hyper-V", "Virtual", "KVM" };
            // Matching is case-insensitive and by substring, so a model of "Virtual Machine" or a
            // manufacturer containing "vmware" both count.
            var isVm = vmIndicators.Any(indicator =>
                manufacturer.Contains(indicator, StringComparison.OrdinalIgnoreCase) ||
                model.Contains(indicator, StringComparison.OrdinalIgnoreCase));

            if (isVm)
            {
                _logger.Warn($"Virtual Machine detected: {manufacturer} {model}");
            }

            return isVm;
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to detect VM: {ex.Message}");
            return false;
        }
    }

    private string GetCpuId()
    {
        try
        {
            // Some processors report no ProcessorId, and in that case the processor name is used
            // instead.
            var cpuId = GetWmiProperty("Win32_Processor", "ProcessorId");
            if (string.IsNullOrEmpty(cpuId))
            {
                // Fallback: Use CPU name if ProcessorId not available
                cpuId = GetWmiProperty("Win32_Processor", "Name");
            }
            _logger.Debug($"CPU ID: {cpuId}");
            return cpuId;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to get CPU ID: {ex.Message}");
            return string.Empty;
        }
    }

    private string GetMotherboardSerial()
    {
        try
        {
            var serial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");
            _logger.Debug($"Motherboard Serial: {serial}");
            return serial;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to get Motherboard Serial: {ex.Message}");
            return string.Empty;
        }
    }

    private string GetBiosSerial()
    {
        try
        {
            var serial = GetWmiProperty("Win32_BIOS", "SerialNumber");
            _logger.Debug($"BIOS Serial: {serial}");
            return serial;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to get BIOS Serial: {ex.Message}");
            return string.Empty;
        }
    }

    private string GetMacAddress()
    {
        try
        {
            // Get first non-loopback network interface MAC
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                             nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                             nic.OperationalStatus == OperationalStatus.Up)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault(mac => !string.IsNullOrEmpty(mac));

            _logger.Debug($"MAC Address: {mac}");
            // FirstOrDefault yields null when no adapter qualifies, so this maps that to empty to
            // keep it out of the join.
            return mac ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to get MAC Address: {ex.Message}");
            return string.Empty;
        }
    }

    private string GetDiskSerial()
    {
        try
        {
            var serial = GetWmiProperty("Win32_DiskDrive", "SerialNumber");
            _logger.Debug($"Disk Serial: {serial}");
            return serial;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to get Disk Serial: {ex.Message}");
            return string.Empty;
        }
    }

    private string GetMachineName()
    {
        try
        {
            var machineName = System.Environment.MachineName;
            _logger.Debug($"Machine Name: {machineName}");
            return machineName;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to get Machine Name: {ex.Message}");
            return string.Empty;
        }
    }

    private string GetWmiProperty(string wmiClass, string property)
    {
        try
        {
            // The WQL text is built from both arguments. In this class they are always fixed class
            // and property names.
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT {property} FROM {wmiClass}");

            using var collection = searcher.Get();
            // When several instances exist, as with more than one disk, the first one returned
            // with a non-blank value is used. Trimming removes the padding some firmware puts
            // around serials.
            foreach (var point in collection)
            {
                var value = point[property]?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }
        catch (Exception ex)
        {
            _logger.Warn($"WMI query failed for {wmiClass}.{property}: {ex.Message}");
            return string.Empty;
        }
    }
}
