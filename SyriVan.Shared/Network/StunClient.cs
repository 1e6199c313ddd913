using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>Outcome of <see cref="StunClient.DiscoverWithFallbackAsync"/>.</summary>
public sealed record StunDiscoveryResult(
    bool Success,
    IPAddress? PublicIp,
    int PublicPort,
    string? ServerUsed,
    IReadOnlyList<string> ServersTried);

/// <summary>
/// STUN (RFC 5389) binding requests over UDP: learns the public endpoint a NAT maps a local port to, and
/// classifies the NAT by comparing the mappings two servers see. Servers are "host[:port]" (default port
/// 3478); <see cref="ServersEnvVar"/> replaces the default public list with a comma-separated one.
/// </summary>
public static class StunClient
{
    public const string ServersEnvVar = "SYRIVAN_STUN_SERVERS";

    private static readonly string[] DefaultServers =
    {
        "stun.l.google.com:19302",
    };

    private const int DefaultPort = 3478;
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingSuccess = 0x0101;
    private const uint MagicCookie = 0x2112A442;
    private const ushort AttrMappedAddress = 0x0001;
    private const ushort AttrXorMappedAddress = 0x0020;
    // A request is sent again once if the first goes unanswered, as UDP may lose either datagram.
    private static readonly int[] AttemptTimeoutsMs = { 500, 1000 };

    /// <summary>The servers in the order they are tried.</summary>
    public static IReadOnlyList<string> Servers
    {
        get
        {
            var custom = Environment.GetEnvironmentVariable(ServersEnvVar);
            if (string.IsNullOrWhiteSpace(custom)) return DefaultServers;
            return custom.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }

    /// <summary>Result of <see cref="ProbeSymmetricDeltaAsync"/>.</summary>
    public readonly record struct SymmetricProbeResult(bool IsSymmetric, int Delta);

    /// <summary>Asks each server in turn, from <paramref name="localPort"/> (0 = any), until one answers.</summary>
    public static async Task<StunDiscoveryResult> DiscoverWithFallbackAsync(int localPort = 0)
    {
        var tried = new List<string>();
        using var socket = Bind(localPort);
        foreach (var server in Servers)
        {
            tried.Add(server);
            var mapped = await QueryAsync(socket, server).ConfigureAwait(false);
            if (mapped != null)
                return new StunDiscoveryResult(true, mapped.Address, mapped.Port, server, tried);
        }
        return new StunDiscoveryResult(false, null, 0, null, tried);
    }

    /// <summary>
    /// Classifies the NAT in front of <paramref name="localPort"/>: no answer gives Unknown; a mapping equal to
    /// the local endpoint gives OpenInternet; otherwise a second server decides between Cone (same mapping)
    /// and Symmetric (a new port per destination).
    /// </summary>
    public static async Task<NatType> DetectNatTypeAsync(int localPort = 0, string? server = null)
    {
        var servers = Servers;
        server ??= servers.FirstOrDefault();
        if (server == null) return NatType.Unknown;

        using var socket = Bind(localPort);
        var first = await QueryAsync(socket, server).ConfigureAwait(false);
        if (first == null) return NatType.Unknown;

        var local = (IPEndPoint)socket.LocalEndPoint!;
        if (first.Port == local.Port && IsLocalAddress(first.Address)) return NatType.OpenInternet;

        foreach (var other in servers.Where(s => !string.Equals(s, server, StringComparison.OrdinalIgnoreCase)))
        {
            var second = await QueryAsync(socket, other).ConfigureAwait(false);
            if (second != null) return second.Equals(first) ? NatType.Cone : NatType.Symmetric;
        }
        // One server alone shows a NAT but not how it maps other destinations.
        return NatType.Cone;
    }

    /// <summary>
    /// Maps one fresh socket through two servers. A symmetric NAT gives the second destination a new port;
    /// the difference is the allocation step a peer can use to predict the next one.
    /// </summary>
    public static async Task<SymmetricProbeResult> ProbeSymmetricDeltaAsync()
    {
        using var socket = Bind(0);
        IPEndPoint? first = null;
        foreach (var server in Servers)
        {
            var mapped = await QueryAsync(socket, server).ConfigureAwait(false);
            if (mapped == null) continue;
            if (first == null) { first = mapped; continue; }
            return mapped.Port == first.Port
                ? new SymmetricProbeResult(false, 0)
                : new SymmetricProbeResult(true, mapped.Port - first.Port);
        }
        return new SymmetricProbeResult(false, 0);
    }

    private static Socket Bind(int localPort)
    {
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
        return socket;
    }

    /// <summary>One binding request; the mapped endpoint, or null when the server cannot be resolved or is silent.</summary>
    private static async Task<IPEndPoint?> QueryAsync(Socket socket, string server)
    {
        var target = await ResolveAsync(server).ConfigureAwait(false);
        if (target == null) return null;

        var request = new byte[20];
        BinaryPrimitives.WriteUInt16BigEndian(request, BindingRequest);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
        RandomNumberGenerator.Fill(request.AsSpan(8, 12));
        var buffer = new byte[1024];

        foreach (var timeoutMs in AttemptTimeoutsMs)
        {
            try { await socket.SendToAsync(request, SocketFlags.None, target).ConfigureAwait(false); }
            catch (SocketException) { return null; }

            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                while (true)
                {
                    var received = await socket.ReceiveFromAsync(buffer, SocketFlags.None,
                        new IPEndPoint(IPAddress.Any, 0), cts.Token).ConfigureAwait(false);
                    var mapped = ParseResponse(buffer.AsSpan(0, received.ReceivedBytes), request.AsSpan(8, 12));
                    if (mapped != null) return mapped;
                }
            }
            catch (OperationCanceledException) { }
            catch (SocketException) { }
        }
        return null;
    }

    private static async Task<IPEndPoint?> ResolveAsync(string server)
    {
        string host = server;
        int port = DefaultPort;
        int colon = server.LastIndexOf(':');
        if (colon > 0 && int.TryParse(server.AsSpan(colon + 1), out var p))
        {
            host = server[..colon];
            port = p;
        }
        if (IPAddress.TryParse(host, out var literal)) return new IPEndPoint(literal, port);
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            var v4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return v4 == null ? null : new IPEndPoint(v4, port);
        }
        catch (SocketException)
        {
            return null;
        }
    }

    /// <summary>The mapped address of a binding success response to our transaction, else null.</summary>
    private static IPEndPoint? ParseResponse(ReadOnlySpan<byte> msg, ReadOnlySpan<byte> transactionId)
    {
        if (msg.Length < 20
            || BinaryPrimitives.ReadUInt16BigEndian(msg) != BindingSuccess
            || BinaryPrimitives.ReadUInt32BigEndian(msg[4..]) != MagicCookie
            || !msg.Slice(8, 12).SequenceEqual(transactionId))
            return null;

        int end = Math.Min(msg.Length, 20 + BinaryPrimitives.ReadUInt16BigEndian(msg[2..]));
        IPEndPoint? plain = null;
        for (int pos = 20; pos + 4 <= end;)
        {
            ushort type = BinaryPrimitives.ReadUInt16BigEndian(msg[pos..]);
            int length = BinaryPrimitives.ReadUInt16BigEndian(msg[(pos + 2)..]);
            var value = msg.Slice(pos + 4, Math.Min(length, end - pos - 4));
            // Only IPv4 (family 1) values are taken; the sockets here are IPv4.
            if (value.Length >= 8 && value[1] == 0x01)
            {
                int port = BinaryPrimitives.ReadUInt16BigEndian(value[2..]);
                var address = value.Slice(4, 4).ToArray();
                if (type == AttrXorMappedAddress)
                {
                    port ^= (int)(MagicCookie >> 16);
                    for (int i = 0; i < 4; i++) address[i] ^= (byte)(MagicCookie >> (24 - 8 * i));
                    return new IPEndPoint(new IPAddress(address), port);
                }
                if (type == AttrMappedAddress) plain = new IPEndPoint(new IPAddress(address), port);
            }
            // Attribute values are padded to a multiple of four bytes.
            pos += 4 + ((length + 3) & ~3);
        }
        return plain;
    }

    private static bool IsLocalAddress(IPAddress address)
    {
        if (IPAddress.IsLoopback(address)) return true;
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(u => u.Address.Equals(address));
        }
        catch (NetworkInformationException)
        {
            return false;
        }
    }
}
