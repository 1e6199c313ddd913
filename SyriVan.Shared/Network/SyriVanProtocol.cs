using System.Net.Sockets;
using LiteNetLib;

namespace SyriVan.Shared.Network;

/// <summary>
/// Channel-based protocol constants for SyriVan LiteNetLib communication.
/// Defines channels, delivery methods, and protocol parameters.
/// </summary>
public static class SyriVanProtocol
{
    // Protocol version for compatibility checking
    public const string PROTOCOL_VERSION = "1.1.0";

    // Default ports
    public const int DEFAULT_HOST_PORT = 9050;
    /// <summary>
    /// The channel numbers must stay below CHANNEL_COUNT and match on both peers, since each
    /// channel is paired with its delivery method below.
    /// </summary>
    public const int DEFAULT_SIGNALING_PORT = 8080;

    // Channel definitions (0-5 for control, video, frame, file, audio, input)
    public const byte CONTROL_CHANNEL = 0;      // Control: ReliableOrdered
    public const byte VIDEO_CHANNEL = 1;        // Video: Unreliable
    public const byte FRAME_CHANNEL = 2;        // Frame: ReliableOrdered
    public const byte FILE_CHANNEL = 3;         // File: ReliableOrdered
    public const byte AUDIO_CHANNEL = 4;        // Audio: Sequenced
    public const byte INPUT_CHANNEL = 5;        // Input: ReliableUnordered

    public const int CHANNEL_COUNT = 6;

    // Delivery methods
    public const DeliveryMethod CONTROL_DELIVERY = DeliveryMethod.ReliableOrdered;
    public const DeliveryMethod VIDEO_DELIVERY = DeliveryMethod.Unreliable;
    public const DeliveryMethod FRAME_DELIVERY = DeliveryMethod.ReliableOrdered;
    public const DeliveryMethod FILE_DELIVERY = DeliveryMethod.ReliableOrdered;
    public const DeliveryMethod AUDIO_DELIVERY = DeliveryMethod.Sequenced;
    public const DeliveryMethod INPUT_DELIVERY = DeliveryMethod.ReliableUnordered;

    // Connection parameters
    public const int CONNECTION_TIMEOUT = 10000; // 10 seconds
    public const int PING_INTERVAL = 1000; // 1 second
    public const int RECONNECT_DELAY = 2000; // 2 seconds
    public const int MAX_RECONNECT_ATTEMPTS = 5;

    // Packet size limits
    public const int MTU_SIZE = 1200;
    /// <summary>
    /// This is the per-message budget that is kept below MTU_SIZE; at 1000 bytes,
    /// CalculateMaxPayload gives 987 bytes of tile data per fragment.
    /// </summary>
    public const int MAX_PACKET_SIZE = 1000;
    public const int RECEIVE_BUFFER_SIZE = 10000000;  // 10MB
    public const int SEND_BUFFER_SIZE = 10000000;     // 10MB

    // LiteNetLib statistics logging
    public const int LITENET_STATS_INTERVAL_MS = 2000;

    // WSC - Performance optimized for static UI elements
    public const int WSC_MAX_BATCH_BYTES = 5000000;  // 5MB per batch
    public const int WSC_BATCH_SIZE = 100;

    // Socket buffer fallback cascade: try max -> descending until OS accepts
    public static readonly int[] BUFFER_SIZE_FALLBACKS = new[]
    {
        10000000,  // 10MB
        4000000,   // 4MB
        2000000,   // 2MB
        1000000,   // 1MB
        512000,    // 512KB
    };

    /// <summary>
    /// Checks protocol version compatibility between host and client.
    /// Versions must match on major.minor (patch differences are tolerated).
    /// </summary>
    public static bool IsCompatibleVersion(string remoteVersion)
    {
        // Null, empty and whitespace-only versions are rejected before any parsing.
        if (string.IsNullOrWhiteSpace(remoteVersion))
            return false;

        // Parse major.minor from both versions
        if (!TryParseMajorMinor(remoteVersion, out int remoteMajor, out int remoteMinor))
            return false;
        if (!TryParseMajorMinor(PROTOCOL_VERSION, out int localMajor, out int localMinor))
            return false;

        // Must match on major and minor
        return remoteMajor == localMajor && remoteMinor == localMinor;
    }

    private static bool TryParseMajorMinor(string version, out int major, out int minor)
    {
        major = minor = 0;
        // Only the first two dot-separated parts are compared, so "1.1.7" and "1.1" are both
        // compatible with "1.1.0".
        string[] parts = version.Split('.');
        if (parts.Length < 2) return false;
        return int.TryParse(parts[0], out major) && int.TryParse(parts[1], out minor);
    }

    /// <summary>
    /// Apply socket buffers with fallback cascade.
    /// Tries 10MB → 4MB → 2MB → 1MB → 512KB,
    /// stopping at the first size the OS accepts.
    /// </summary>
    public static (int actualSend, int actualRecv) ApplySocketBuffersWithFallback(Socket socket)
    {
        // The starting values are the socket's current sizes, so the cascade never shrinks a
        // buffer that is already larger.
        int actualSend = socket.SendBufferSize;
        int actualRecv = socket.ReceiveBufferSize;

        foreach (int size in BUFFER_SIZE_FALLBACKS)
        {
            // The list is in descending order, so once a size is no larger than the current
            // buffer, every remaining size is smaller too.
            if (size <= actualSend) break;
            try
            {
                // The requested size being accepted without an exception is taken as success; the
                // OS may still apply a different effective size.
                socket.SendBufferSize = size;
                actualSend = size;
                break;
            }
            catch
            {
                // A rejected size falls through to the next smaller one; if every size fails, the
                // original value is returned.
                continue;
            }
        }

        // The send and receive buffers are tuned independently, so each may land on a different
        // fallback size.
        foreach (int size in BUFFER_SIZE_FALLBACKS)
        {
            if (size <= actualRecv) break;
            try
            {
                socket.ReceiveBufferSize = size;
                actualRecv = size;
                break;
            }
            catch
            {
                continue;
            }
        }

        return (actualSend, actualRecv);
    }

    /// <summary>
    /// When true, informational net diagnostics (e.g. buffer sizing) are logged.
    /// </summary>
    public static bool VERBOSE_NET_LOGS = false;
}
