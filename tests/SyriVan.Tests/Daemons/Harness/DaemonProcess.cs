using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyriVan.Core.Ipc;

namespace SyriVan.Tests.Daemons.Harness;

/// <summary>
/// A daemon program run as its own process (<c>dotnet &lt;dll&gt; args</c>) with a private HOME and
/// XDG dirs, so its endpoint file and stored tokens are its own. Started once its endpoint file
/// names its pid; stopped with SIGTERM (killed after 10 s).
/// </summary>
public sealed class DaemonProcess : IAsyncDisposable
{
    /// <summary>How an endpoint file's JSON reads, as <see cref="EndpointFile"/> writes it.</summary>
    internal static readonly JsonSerializerOptions EndpointJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly StringBuilder _output = new();

    /// <summary>The private dir: home/, data/ (XDG_DATA_HOME, the daemon's local app data), config/.</summary>
    public string Root { get; }
    /// <summary>XDG_DATA_HOME: Root's data/ unless the caller's env names another (a daemon of the same user).</summary>
    public string DataDir { get; }
    public Process Process { get; }
    public DaemonRole Role { get; }
    public EndpointDescriptor Endpoint { get; private set; } = null!;

    /// <summary>Where the daemon's <see cref="EndpointFile"/> lies inside <see cref="DataDir"/>.</summary>
    public string EndpointPath => Path.Combine(DataDir, Path.GetRelativePath(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EndpointFile.PathFor(Role)));

    /// <summary>Everything the daemon wrote to stdout and stderr so far.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    private DaemonProcess(string root, string dataDir, Process process, DaemonRole role)
    {
        Root = root;
        DataDir = dataDir;
        Process = process;
        Role = role;
    }

    /// <summary>
    /// The built dll of a program project (e.g. "SyriVan.Client.Daemon", in the folder of that name) in
    /// the configuration and target framework the tests were built in; the test project references
    /// the program project so it is built.
    /// </summary>
    public static string ProgramDll(string project)
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var repo = bin;
        while (!File.Exists(Path.Combine(repo.FullName, "SyriVan.sln"))) repo = repo.Parent!;
        return Path.Combine(repo.FullName, project, "bin", bin.Parent!.Name, bin.Name, project + ".dll");
    }

    /// <summary>
    /// Starts the program with <paramref name="env"/> on top of this process's environment (a null
    /// value removes a variable) and waits for its endpoint file.
    /// </summary>
    public static async Task<DaemonProcess> StartAsync(string dll, DaemonRole role, IReadOnlyDictionary<string, string?> env, params string[] args)
    {
        var root = Directory.CreateTempSubdirectory("syrivan-daemon-").FullName;
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var dir in new[] { "home", "data", "config" }) Directory.CreateDirectory(Path.Combine(root, dir));
        psi.Environment["HOME"] = Path.Combine(root, "home");
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(root, "data");
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(root, "config");
        foreach (var (name, value) in env)
        {
            if (value is null) psi.Environment.Remove(name);
            else psi.Environment[name] = value;
        }

        var daemon = new DaemonProcess(root, psi.Environment["XDG_DATA_HOME"]!, new Process { StartInfo = psi }, role);
        DataReceivedEventHandler collect = (_, e) => { if (e.Data is not null) lock (daemon._output) daemon._output.AppendLine(e.Data); };
        daemon.Process.OutputDataReceived += collect;
        daemon.Process.ErrorDataReceived += collect;
        daemon.Process.Start();
        daemon.Process.BeginOutputReadLine();
        daemon.Process.BeginErrorReadLine();
        try
        {
            daemon.Endpoint = await daemon.ReadEndpointAsync(TimeSpan.FromSeconds(30));
        }
        catch
        {
            await daemon.DisposeAsync();
            throw;
        }
        return daemon;
    }

    private async Task<EndpointDescriptor> ReadEndpointAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline && !Process.HasExited)
        {
            if (File.Exists(EndpointPath))
            {
                var descriptor = JsonSerializer.Deserialize<EndpointDescriptor>(await File.ReadAllTextAsync(EndpointPath), EndpointJson);
                if (descriptor?.Pid == Process.Id) return descriptor;
            }
            await Task.Delay(100);
        }
        throw new InvalidOperationException($"{Path.GetFileName(Process.StartInfo.ArgumentList[0])} wrote no endpoint file "
            + $"(exited: {Process.HasExited}). Output:\n{Output}");
    }

    public Task<RpcCaller> ConnectAsync() => RpcCaller.ConnectAsync(Endpoint);

    [DllImport("libc", EntryPoint = "kill")]
    internal static extern int SendSignal(int pid, int signal);

    /// <summary>SIGTERM, as a service manager or Ctrl+C stops it; returns the exit code.</summary>
    public async Task<int> StopAsync()
    {
        if (!Process.HasExited)
        {
            SendSignal(Process.Id, 15);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try { await Process.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException)
            {
                Process.Kill(entireProcessTree: true);
                await Process.WaitForExitAsync();
            }
        }
        return Process.ExitCode;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        Process.Dispose();
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}
