using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriVan.Core.Ipc;

/// <summary>
/// Where a running daemon can be reached: the loopback URL, the token a client must pass and the
/// owning process.
/// </summary>
public sealed record EndpointDescriptor(DaemonRole Role, string Url, string Token, int Pid, string ProtocolVersion);

/// <summary>
/// Discovery file of a daemon's IPC endpoint, one per role, e.g.
/// %LOCALAPPDATA%\SyriVan\endpoint-host.json or ~/.local/share/SyriVan/endpoint-client.json:
/// {"role":"Host","url":"ws://127.0.0.1:PORT/rpc/v1","token":"…","pid":1234,"protocolVersion":"1"}.
/// </summary>
public static class EndpointFile
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static string PathFor(DaemonRole role) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SyriVan",
        $"endpoint-{role.ToString().ToLowerInvariant()}.json");

    /// <summary>
    /// Replaces any earlier file of the same role. The JSON goes to a temp file first and is then
    /// moved over the target, so a reader never sees it half-written. On Unix the file is created
    /// 0600; on Windows the per-user local app-data folder already keeps other users out.
    /// </summary>
    public static void Write(EndpointDescriptor descriptor)
    {
        var path = PathFor(descriptor.Role);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        var fileOptions = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
            fileOptions.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(tmp, fileOptions))
            JsonSerializer.Serialize(stream, descriptor, Options);
        File.Move(tmp, path, overwrite: true);
    }

    public static void Delete(DaemonRole role)
    {
        try { File.Delete(PathFor(role)); } catch { }
    }
}
