using System.Runtime.InteropServices;
using System.IO;

namespace SyriVan.Core.Services;

/// <summary>
/// Sandboxed file-manager operations. Honours the access level —
/// Off disables everything, ReadOnly allows listing/stat only,
/// Full allows writes.
///
/// Path resolution policy:
///   - Fully-qualified paths are accepted as-is.
///   - Empty path → drive list (Windows) / home + common dirs (Linux).
///   - UNC paths are rejected (security boundary).
/// </summary>
public sealed class FileSystemService
{
    private readonly string? _accessStatePath;
    private AccessLevel _access;
    private readonly Action<string> _log;

    // -- On-demand access-state lookup ---------------------------------
    // When a state file is configured, the level is re-read from it so
    // changes written by other processes are picked up without restarting.
    public AccessLevel Access
    {
        get
        {
            if (_accessStatePath is not null)
            {
                // Best-effort live refresh while avoiding a disk read on
                // every filesystem handler invocation: at most one read
                // every 500ms.
                var now = DateTime.UtcNow;
                if (now >= _accessCacheUntilUtc)
                {
                    // The deadline moves forward before the read is tried, so a missing,
                    // unreadable or unparsable state file also waits the full 500ms before the
                    // next attempt, and the cached level stays in force meanwhile.
                    _accessCacheUntilUtc = now.AddMilliseconds(500);
                    try
                    {
                        // Text that does not parse as an AccessLevel name leaves the cached level
                        // unchanged. A numeric string also parses, so "2" is read as Full.
                        if (File.Exists(_accessStatePath) &&
                            Enum.TryParse<AccessLevel>(File.ReadAllText(_accessStatePath).Trim(), ignoreCase: true, out var fresh))
                        {
                            _access = fresh;
                        }
                    }
                    catch { /* fall back to cached */ }
                }
            }
            return _access;
        }
        set
        {
            // The file is written first and a failed write reaches the caller: the in-memory level
            // changes only once the file holds it, as the getter's next refresh would otherwise
            // bring back whatever the file still holds.
            if (_accessStatePath is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_accessStatePath)!);
                File.WriteAllText(_accessStatePath, value.ToString());
            }
            _access = value;
        }
    }

    public enum AccessLevel { Off, ReadOnly, Full }

    public event Action<string>? OnAudit;
    private DateTime _accessCacheUntilUtc = DateTime.MinValue;

    public FileSystemService(Action<string> log, string? accessStatePath = null)
    {
        _log = log;
        _accessStatePath = accessStatePath;
        // Without a state file the level stays at its default, Off, until the setter is used.
        if (accessStatePath is not null)
        {
            // Load the persisted level once at construction.
            _ = Access;
        }
    }

    public DirectoryListing List(string? path)
    {
        // The Off check comes first, so a blank path under Off is refused and does not fall
        // through to the root listing.
        if (Access == AccessLevel.Off) { Audit("list", path ?? "", false, "denied"); throw new UnauthorizedAccessException("filesystem-disabled"); }
        // A blank path means the root view here, while ResolvePath rejects blank input for every
        // other operation.
        if (string.IsNullOrWhiteSpace(path)) return ListRoots();
        var resolved = ResolvePath(path);
        if (!Directory.Exists(resolved)) { Audit("list", resolved, false, "not-found"); throw new DirectoryNotFoundException(resolved); }
        var entries = new List<FileSystemEntry>();
        try
        {
            // Each entry sits in its own try, so one unreadable child is skipped without losing
            // the rest. An UnauthorizedAccessException from the enumeration itself is audited and
            // rethrown by the outer catch.
            foreach (var d in Directory.EnumerateDirectories(resolved))
            {
                try
                {
                    var di = new DirectoryInfo(d);
                    entries.Add(new FileSystemEntry
                    {
                        Name = di.Name, Path = di.FullName,
                        IsDirectory = true, SizeBytes = 0,
                        ModifiedUtc = di.LastWriteTimeUtc,
                        Hidden = (di.Attributes & FileAttributes.Hidden) != 0
                    });
                }
                catch { /* skip unreadable */ }
            }
            // Directories are added before files, and each group keeps the order the enumeration
            // returns.
            foreach (var f in Directory.EnumerateFiles(resolved))
            {
                try
                {
                    var fi = new FileInfo(f);
                    entries.Add(new FileSystemEntry
                    {
                        Name = fi.Name, Path = fi.FullName,
                        IsDirectory = false, SizeBytes = fi.Length,
                        ModifiedUtc = fi.LastWriteTimeUtc,
                        Hidden = (fi.Attributes & FileAttributes.Hidden) != 0
                    });
                }
                catch { /* skip unreadable */ }
            }
        }
        catch (UnauthorizedAccessException)
        {
            Audit("list", resolved, false, "access-denied");
            throw;
        }

        Audit("list", resolved, true, $"{entries.Count} entries");
        return new DirectoryListing
        {
            Path = resolved,
            ParentPath = TryGetParent(resolved),
            Entries = entries
        };
    }

    private DirectoryListing ListRoots()
    {
        var entries = new List<FileSystemEntry>();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // A single unmapped network drive can make per-drive queries
            // block for a long time. Probe each drive's IsReady / free
            // space on a background task and fall back on timeout, so a
            // dead network mapping never stalls the whole listing.
            foreach (var drive in DriveInfo.GetDrives())
            {
                // A drive that is not ready within the timeout is still listed, marked offline, so
                // the drive list never shrinks because of a slow mapping.
                var ready = DriveProbe(() => drive.IsReady, false, DriveProbeTimeout);
                if (!ready)
                {
                    entries.Add(new FileSystemEntry
                    {
                        Name = drive.Name,
                        Path = drive.RootDirectory.FullName,
                        IsDirectory = true,
                        SizeBytes = 0,
                        ModifiedUtc = DateTime.UtcNow,
                        Hidden = false,
                        DisplayHint = $"{drive.DriveType} (offline)"
                    });
                    continue;
                }
                // An empty string means the free-space query failed or timed out, and the hint
                // then shows only the drive type.
                var space = DriveProbe(() => SafeFormatFreeSpace(drive), "", DriveProbeTimeout);
                entries.Add(new FileSystemEntry
                {
                    Name        = drive.Name,
                    Path        = drive.RootDirectory.FullName,
                    IsDirectory = true,
                    SizeBytes   = 0,
                    ModifiedUtc = DateTime.UtcNow,
                    Hidden      = false,
                    DisplayHint = string.IsNullOrEmpty(space) ? $"{drive.DriveType}" : $"{drive.DriveType} ({space})"
                });
            }
        }
        else
        {
            // On non-Windows systems the root view lists the home folder, a few common subfolders
            // and "/". A folder that does not exist is left out.
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            AddIfExists(home, "~ (Home)");
            AddIfExists(Path.Combine(home, "Desktop"), "Desktop");
            AddIfExists(Path.Combine(home, "Documents"), "Documents");
            AddIfExists(Path.Combine(home, "Downloads"), "Downloads");
            AddIfExists("/", "/");
        }
        Audit("list-roots", "", true, $"{entries.Count} roots");
        return new DirectoryListing { Path = "", ParentPath = null, Entries = entries };

        void AddIfExists(string p, string display)
        {
            if (!Directory.Exists(p)) return;
            var di = new DirectoryInfo(p);
            entries.Add(new FileSystemEntry
            {
                Name = display, Path = di.FullName,
                IsDirectory = true, SizeBytes = 0,
                ModifiedUtc = di.LastWriteTimeUtc,
                Hidden = false
            });
        }
    }

    private static string SafeFormatFreeSpace(DriveInfo d)
    {
        try
        {
            var free = d.AvailableFreeSpace;
            // Decimal gigabytes, not GiB: 123456789012 bytes shows as "123.5 GB free".
            return $"{free / 1_000_000_000.0:F1} GB free";
        }
        catch { return ""; }
    }

    private static readonly TimeSpan DriveProbeTimeout = TimeSpan.FromMilliseconds(700);

    /// Run a property-reading probe on the thread pool and give up after
    /// <paramref name="timeout"/> (returning <paramref name="fallback"/>). Used
    /// only for the root-drive listing: per-drive IsReady/AvailableFreeSpace
    /// can block on an unreachable network drive, so those queries go
    /// through here.
    private static T DriveProbe<T>(Func<T> probe, T fallback, TimeSpan timeout)
    {
        try
        {
            var t = Task.Run(probe);
            // A probe that times out keeps running on its pool thread; only the result is dropped.
            // Each hung drive therefore costs up to 700ms, so two dead mappings delay the listing
            // by about 1.4s.
            return t.Wait(timeout) ? t.Result : fallback;
        }
        catch { return fallback; }
    }

    public FileSystemEntry Stat(string path)
    {
        if (Access == AccessLevel.Off) { Audit("stat", path, false, "denied"); throw new UnauthorizedAccessException("filesystem-disabled"); }
        var resolved = ResolvePath(path);
        if (Directory.Exists(resolved))
        {
            var d = new DirectoryInfo(resolved);
            Audit("stat", resolved, true, "dir");
            return new FileSystemEntry { Name = d.Name, Path = d.FullName, IsDirectory = true, SizeBytes = 0, ModifiedUtc = d.LastWriteTimeUtc, Hidden = (d.Attributes & FileAttributes.Hidden) != 0 };
        }
        if (File.Exists(resolved))
        {
            var f = new FileInfo(resolved);
            Audit("stat", resolved, true, $"file {f.Length} B");
            return new FileSystemEntry { Name = f.Name, Path = f.FullName, IsDirectory = false, SizeBytes = f.Length, ModifiedUtc = f.LastWriteTimeUtc, Hidden = (f.Attributes & FileAttributes.Hidden) != 0 };
        }
        Audit("stat", resolved, false, "not-found");
        throw new FileNotFoundException(resolved);
    }

    public void Mkdir(string path)
    {
        RequireFullAccess("mkdir", path);
        var resolved = ResolvePath(path);
        Directory.CreateDirectory(resolved);
        Audit("mkdir", resolved, true, "");
    }

    public void Rename(string fromPath, string toPath)
    {
        // The access check is audited against the raw source path, before resolution, so refused
        // entries show the caller's text.
        RequireFullAccess("rename", fromPath);
        var from = ResolvePath(fromPath);
        // The target's parent is resolved on its own, so a relative target is taken against the
        // process working directory, not against the source's folder. A bare name such as "b.txt"
        // has an empty parent, and ResolvePath then throws before the empty-name check below runs.
        var toParent = ResolvePath(Path.GetDirectoryName(toPath) ?? "");
        var toName = Path.GetFileName(toPath);
        if (string.IsNullOrEmpty(toName)) { Audit("rename", from, false, "empty-target"); throw new ArgumentException("rename target name empty"); }
        var to = Path.Combine(toParent, toName);
        // File moves never overwrite. A directory move fails if the target already exists.
        if (Directory.Exists(from)) Directory.Move(from, to);
        else if (File.Exists(from)) File.Move(from, to, overwrite: false);
        else { Audit("rename", from, false, "src-not-found"); throw new FileNotFoundException(from); }
        Audit("rename", $"{from} -> {to}", true, "");
    }

    public void Delete(string path, bool recursive)
    {
        RequireFullAccess("delete", path);
        var resolved = ResolvePath(path);
        if (Directory.Exists(resolved))
        {
            // With recursive false, a non-empty directory makes Directory.Delete throw, and no
            // audit line is written for that failure.
            Directory.Delete(resolved, recursive: recursive);
            Audit("delete-dir", resolved, true, recursive ? "recursive" : "");
        }
        else if (File.Exists(resolved))
        {
            File.Delete(resolved);
            Audit("delete-file", resolved, true, "");
        }
        else { Audit("delete", resolved, false, "not-found"); throw new FileNotFoundException(resolved); }
    }

    private string ResolvePath(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) throw new ArgumentException("empty path");
        // The resolved path is checked too: on Windows a forward-slash form such as "//server/share"
        // passes the first check, and GetFullPath turns it into "\\server\share".
        if (raw.StartsWith(@"\\")) throw new UnauthorizedAccessException("UNC paths not supported");
        var full = Path.GetFullPath(raw);
        if (full.StartsWith(@"\\")) throw new UnauthorizedAccessException("UNC paths not supported");
        return full;
    }

    private static string? TryGetParent(string resolved)
    {
        try
        {
            // A root such as "C:\" or "/" has no parent, which gives null here and hides the "up"
            // link.
            return Directory.GetParent(resolved)?.FullName;
        }
        catch { return null; }
    }

    private void RequireFullAccess(string op, string path)
    {
        if (Access != AccessLevel.Full)
        {
            Audit(op, path, false, $"access-{Access}");
            throw new UnauthorizedAccessException($"filesystem-{Access}");
        }
    }

    private void Audit(string op, string path, bool ok, string detail)
    {
        var msg = $"[fs] {op} {(ok ? "OK" : "REFUSED")} {path}{(string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")")}";
        _log(msg);
        // Subscriber exceptions are swallowed so that an audit listener can never fail the file
        // operation. The _log call above is not guarded.
        try { OnAudit?.Invoke(msg); } catch { }
    }
}

public sealed class FileSystemEntry
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long SizeBytes { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public bool Hidden { get; set; }
    public string? DisplayHint { get; set; }
}

public sealed class DirectoryListing
{
    public string Path { get; set; }  = "";
    public string? ParentPath { get; set; }
    public List<FileSystemEntry> Entries { get; set; } = new();
}
