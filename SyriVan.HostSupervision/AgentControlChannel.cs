using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;

namespace SyriVan.HostSupervision;

/// <summary>
/// The host-service control channel contract — service↔agent over a LOCAL pipe:
///
///  • **Per-launch pipe named after a random nonce, ACL = SYSTEM + *current user* + Administrators**
///    (plus optional extra SIDs) on Windows.
///  • **ASYMMETRIC connector**: the SERVICE creates the pipe; the AGENT connects; the first
///    frame is a HELLO carrying the nonce, verified constant-time before any other exchange —
///    a wrong-nonce client is REJECTED.
///  • **CORRELATION-ID ping** with bounded waits: a numbered ping demultiplexed by the read
///    loop, so a BUSY peer is still answered without blocking the other direction.
/// </summary>
public static class AgentControlChannel
{
    private const string PipePrefix = "syrivan-host-agent-";

    /// <summary>32 random bytes, hex — the per-launch pipe-name auth token.</summary>
    public static string NewNonce()
    {
        // 32 bytes become 64 lowercase hex characters, so the pipe name is the prefix plus 64
        // characters.
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>The pipe name bound to a launch's nonce (never guessable across launches).</summary>
    public static string PipeNameFor(string nonce)
    {
        // An empty nonce would yield the bare prefix, shared by every launch.
        if (string.IsNullOrWhiteSpace(nonce)) throw new ArgumentException("nonce required", nameof(nonce));
        return PipePrefix + nonce;
    }

    /// <summary>
    /// `current user + Administrators + LocalSystem`, plus any valid <paramref name="extraAllowedSids"/>
    /// (invalid SID strings are skipped).
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static PipeSecurity BuildPipeSecurity(IEnumerable<string>? extraAllowedSids = null)
    {
        var acl = new PipeSecurity();
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // SYSTEM and Administrators always get full control, whatever identity the process runs
        // as.
        acl.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(admins, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        using var self = WindowsIdentity.GetCurrent();
        // The running identity is added so the creating process keeps access to its own pipe.
        if (self.User is not null)
            acl.AddAccessRule(new PipeAccessRule(self.User, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        if (extraAllowedSids is not null)
        {
            foreach (var sid in extraAllowedSids)
            {
                // Blank entries are skipped; malformed SID strings throw and are skipped by the
                // empty catch below.
                if (string.IsNullOrWhiteSpace(sid)) continue;
                try
                {
                    acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid), PipeAccessRights.FullControl,
                        System.Security.AccessControl.AccessControlType.Allow));
                }
                catch { }
            }
        }
        return acl;
    }
    /// <summary>Constant-time nonce comparison (no early-exit leak).</summary>
    internal static bool ConstantTimeEquals(string? a, string? b)
        => a is not null && b is not null
           && CryptographicOperations.FixedTimeEquals(
               System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));
}

/// <summary>
/// The SERVICE side of the control link for ONE launched agent: creates the ACL'd pipe,
/// verifies the HELLO, and yields an established <see cref="AgentChannel"/> whose read loop the
/// caller runs.
/// </summary>
public sealed class AgentControlServer : IAsyncDisposable
{
    private readonly string _nonce;
    private readonly string _pipeName;
    private readonly IReadOnlyList<string>? _extraAllowedSids;
    private NamedPipeServerStream? _pipe;

    public AgentControlServer(string nonce, IReadOnlyList<string>? extraAllowedSids = null)
    {
        _nonce = nonce ?? throw new ArgumentNullException(nameof(nonce));
        _pipeName = AgentControlChannel.PipeNameFor(nonce);
        _extraAllowedSids = extraAllowedSids;
    }

    public string Nonce => _nonce;
    public string PipeName => _pipeName;

    /// <summary>
    /// Create the pipe, wait for the agent, verify HELLO (nonce constant-time; pid recorded).
    /// A missing or bad HELLO is answered with an error ack and the call throws — the pipe is
    /// per-launch, so a bad client is a spoof attempt.
    /// </summary>
    public async Task<AgentChannel> AcceptAsync(CancellationToken ct)
    {
        // Only one pending pipe is kept per server; the pipe field is cleared once handed to a
        // channel.
        _pipe = CreatePipe();
        await _pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
        var first = await AgentFrame.ReadAsync(_pipe, ct).ConfigureAwait(false);
        var hello = first is null ? null : AgentFrame.AsControl(first.Value);
        // The nonce must match before anything else is read; any other first frame is refused the
        // same way.
        if (hello is null || hello.Type != "hello"
            || !AgentControlChannel.ConstantTimeEquals(hello.Nonce, _nonce))
        {
            // The client is told of the rejection before this side throws, so its handshake fails
            // with a reason rather than a bare close.
            await AgentFrame.WriteControlAsync(_pipe, new ControlMessage("ack", Error: "nonce-mismatch"), ct).ConfigureAwait(false);
            throw new InvalidOperationException("Agent presented an invalid nonce — refusing connection.");
        }
        await AgentFrame.WriteControlAsync(_pipe, new ControlMessage("ack"), ct).ConfigureAwait(false);
        var channel = new AgentChannel(_pipe, hello.Pid);
        // Cleared so DisposeAsync does not close the stream now owned by the returned channel.
        _pipe = null; // ownership (dispose via channel)
        return channel;
    }

    private NamedPipeServerStream CreatePipe()
    {
        if (OperatingSystem.IsWindows())
        {
            return NamedPipeServerStreamAcl.Create(
                _pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                inBufferSize: 4096,
                outBufferSize: 4096,
                AgentControlChannel.BuildPipeSecurity(_extraAllowedSids));
        }
        // Cross-platform fallback (no ACL).
        return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    public async ValueTask DisposeAsync()
    {
        if (_pipe is not null) await _pipe.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// The AGENT side: connects to the service's pipe within <paramref name="timeout"/>, presents
/// the nonce HELLO, awaits the ack.
/// </summary>
public static class AgentControlClient
{
    public static async Task<AgentChannel> ConnectAsync(string nonce, int agentPid, TimeSpan timeout, CancellationToken ct)
    {
        var pipeName = AgentControlChannel.PipeNameFor(nonce);
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // The timeout is converted to whole milliseconds for the platform API.
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds, ct).ConfigureAwait(false);
            await AgentFrame.WriteControlAsync(pipe, new ControlMessage("hello", Nonce: nonce, Pid: agentPid), ct).ConfigureAwait(false);
            var ack = await AgentFrame.ReadAsync(pipe, ct).ConfigureAwait(false);
            var reply = ack is null ? null : AgentFrame.AsControl(ack.Value);
            // Any missing, malformed or erroring reply fails the connect, and the pipe is disposed
            // below.
            if (reply is null || reply.Type != "ack" || reply.Error is not null)
                throw new InvalidOperationException("Control handshake rejected: " + (reply?.Error ?? "no-ack"));
            // The agent's own pid is recorded locally; the service side records the pid claimed in
            // the hello.
            return new AgentChannel(pipe, agentPid);
        }
        catch
        {
            // Disposed on every failure path, including timeouts, before the exception propagates.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
