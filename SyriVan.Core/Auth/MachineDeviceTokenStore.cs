/*
 * Stores one sealed device token per key as a file in a machine-wide folder, so a service can read
 * it back with no user signed in. Create prefers machine-scope TPM sealing and otherwise falls
 * back to LocalMachine DPAPI. Saving cleans the key into a file name, seals the UTF-8 token under
 * one fixed scope, writes it to a temporary file, restricts its ACL and then moves it into place.
 * Loading reverses the unsealing and treats a blob that cannot be unsealed as absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using SyriVan.Core.Abstractions;

namespace SyriVan.Core.Auth
{
    /// <summary>
    /// Machine-scoped Windows device-token store for the boot-start service. Tokens are sealed
    /// under machine scope so the service can reconnect after boot without a user session.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class MachineDeviceTokenStore : IDeviceTokenStore
    {
        /// <summary>
        /// Every device token is sealed under this single scope, so the key only picks the file and
        /// plays no part in the sealing.
        /// </summary>
        private const string SealScope = "machine-device-token";
        private readonly ITokenStore _sealer;
        private readonly string _directory;
        private readonly bool _applyAcl;

        /// <summary>
        /// The folder defaults to DefaultDirectory, and the ACL restriction is on unless turned
        /// off. A null sealer throws here rather than on the first save.
        /// </summary>
        public MachineDeviceTokenStore(ITokenStore sealer, string? directoryOverride = null, bool applyRestrictiveAcl = true)
        {
            _sealer = sealer ?? throw new ArgumentNullException(nameof(sealer));
            _directory = directoryOverride ?? DefaultDirectory;
            _applyAcl = applyRestrictiveAcl;
        }

        /// <summary>
        /// sealerKind reports which sealer was chosen: "tpm-machine" when TPM sealing with
        /// requireLocalMachine succeeds, otherwise "dpapi-localmachine". The TPM failure reason is
        /// discarded.
        /// </summary>
        public static MachineDeviceTokenStore Create(out string sealerKind, string? directoryOverride = null)
        {
            if (TpmSealedTokenStore.TryCreate(out var tpm, out _, requireLocalMachine: true) && tpm is not null)
            {
                sealerKind = "tpm-machine";
                return new MachineDeviceTokenStore(tpm, directoryOverride);
            }
            sealerKind = "dpapi-localmachine";
            return new MachineDeviceTokenStore(new MachineDpapiTokenStore(), directoryOverride);
        }

        public static string DefaultDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SyriVan", "service-tokens");

        public void SaveDeviceToken(string deviceTokenKey, string deviceToken)
        {
            if (string.IsNullOrWhiteSpace(deviceTokenKey)) throw new ArgumentException("deviceTokenKey must be non-empty", nameof(deviceTokenKey));
            EnsureDirectory();
            var path = PathFor(deviceTokenKey);
            // An empty token still produces a sealed blob, and LoadDeviceToken later returns an
            // empty string for it.
            var blob = _sealer.Protect(Encoding.UTF8.GetBytes(deviceToken), SealScope);
            // The blob is written to path + ".tmp" and gets its ACL before the move. The final
            // name then takes the complete new blob in one step instead of being written in place.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, blob);
            if (_applyAcl) TryRestrictAcl(tmp);
            File.Move(tmp, path, overwrite: true);
        }

        public string? LoadDeviceToken(string deviceTokenKey)
        {
            var path = PathFor(deviceTokenKey);
            if (!File.Exists(path)) return null;
            try
            {
                var blob = File.ReadAllBytes(path);
                // A blob that cannot be unsealed, for example one sealed by a different sealer
                // kind or under another machine key, raises CryptographicException.
                return Encoding.UTF8.GetString(_sealer.Unprotect(blob, SealScope));
            }
            catch (CryptographicException)
            {
                // The unreadable file is deleted, and any error while deleting is ignored. The
                // caller gets null, the same result as when no token was ever saved.
                try { File.Delete(path); } catch { }
                return null;
            }
        }

        public void DeleteDeviceToken(string deviceTokenKey)
        {
            var path = PathFor(deviceTokenKey);
            if (File.Exists(path)) File.Delete(path);
        }

        private void EnsureDirectory()
        {
            Directory.CreateDirectory(_directory);
            if (_applyAcl) TryRestrictAcl(_directory);
        }

        /// <summary>
        /// Turns off inheritance and grants FullControl only to LocalSystem and the built-in
        /// Administrators. On a directory the rules also pass down to child folders and files. Any
        /// failure is swallowed, and the file or folder keeps whatever ACL it had.
        /// </summary>
        private static void TryRestrictAcl(string path)
        {
            try
            {
                var localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                if (Directory.Exists(path))
                {
                    var security = new DirectorySecurity();
                    security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                    security.AddAccessRule(new FileSystemAccessRule(
                        localSystem, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    security.AddAccessRule(new FileSystemAccessRule(
                        administrators, FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                    new DirectoryInfo(path).SetAccessControl(security);
                }
                else
                {
                    var security = new FileSecurity();
                    security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                    security.AddAccessRule(new FileSystemAccessRule(
                        localSystem, FileSystemRights.FullControl, AccessControlType.Allow));
                    security.AddAccessRule(new FileSystemAccessRule(
                        administrators, FileSystemRights.FullControl, AccessControlType.Allow));
                    new FileInfo(path).SetAccessControl(security);
                }
            }
            catch
            {
                // Best-effort.
            }
        }
        /// <summary>
        /// Keeps only letters, digits, '-' and '_'. For example "dev:01/A" becomes "dev01A.bin",
        /// and "../" becomes "default.bin". Keys that differ only in removed characters share one
        /// file.
        /// </summary>
        private string PathFor(string key)
        {
            var safe = new string(key.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            if (safe.Length == 0) safe = "default";
            return Path.Combine(_directory, safe + ".bin");
        }
    }
}
