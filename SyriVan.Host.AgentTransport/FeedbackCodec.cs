using LiteNetLib.Utils;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Network;
using SyriVan.Shared.Serialization;

namespace SyriVan.Host.AgentTransport;

/// <summary>
/// Кодеки полезной нагрузки feedback-сообщений (QualitySettings/NetworkProfile/
/// E2ELatencyFeedback/TileRequest/MonitorListRequest/MonitorSelect).
/// </summary>
public static class FeedbackCodec
{
    /// <summary>QualitySettings: targetFps(4) + tileSize(4) + adaptive(1).</summary>
    public static byte[] EncodeQualitySettings(int targetFps, int tileSize, bool useAdaptiveTiles)
    {
        // Field order here must match DecodeQualitySettings: int, int, bool.
        var w = new NetDataWriter();
        w.Put(targetFps);
        w.Put(tileSize);
        w.Put(useAdaptiveTiles);
        return w.CopyData();
    }

    /// <summary>
    /// Reads in encode order; a payload shorter than 9 bytes fails in the reader.
    /// </summary>
    public static (int FPS, int TileSize, bool UseAdaptive) DecodeQualitySettings(byte[] payload)
    {
        var r = new NetDataReader(payload);
        return (r.GetInt(), r.GetInt(), r.GetBool());
    }

    /// <summary>NetworkProfile: nat(string) + initialRtt(int) + localIpv4(string).</summary>
    public static byte[] EncodeNetworkProfile(string natType, int initialRttMs, string localIpv4)
    {
        var w = new NetDataWriter();
        // Null strings are written as empty, so the decoder returns "" rather than null for them.
        w.Put(natType ?? string.Empty);
        w.Put(initialRttMs);
        w.Put(localIpv4 ?? string.Empty);
        return w.CopyData();
    }

    /// <summary>
    /// Order nat, rtt, ipv4 must match EncodeNetworkProfile exactly.
    /// </summary>
    public static (string NatType, int InitialRttMs, string LocalIpv4) DecodeNetworkProfile(byte[] payload)
    {
        var r = new NetDataReader(payload);
        return (r.GetString(), r.GetInt(), r.GetString());
    }

    /// <summary>
    /// Wire format belongs to the shared serializer; the agent and the client must use the same
    /// one.
    /// </summary>
    public static byte[] EncodeE2ELatency(E2ELatencyFeedbackMessage msg)
    {
        var w = new NetDataWriter();
        E2ELatencyFeedbackSerializer.Serialize(w, msg);
        return w.CopyData();
    }

    public static E2ELatencyFeedbackMessage DecodeE2ELatency(byte[] payload) =>
        E2ELatencyFeedbackSerializer.Deserialize(new NetDataReader(payload));

    public static byte[] EncodeTileRequest(TileRequestMessage msg)
    {
        var w = new NetDataWriter();
        TileRequestSerializer.Serialize(w, msg);
        return w.CopyData();
    }

    public static TileRequestMessage DecodeTileRequest(byte[] payload) =>
        TileRequestSerializer.Deserialize(new NetDataReader(payload));

    public static byte[] EncodeMonitorListRequest(MonitorListRequestMessage msg)
    {
        var w = new NetDataWriter();
        // Request and select share one serializer class but use distinct methods; pairing the
        // wrong Serialize/Deserialize would misread the payload.
        MonitorSelectorSerializer.SerializeRequest(w, msg);
        return w.CopyData();
    }

    public static MonitorListRequestMessage DecodeMonitorListRequest(byte[] payload) =>
        MonitorSelectorSerializer.DeserializeRequest(new NetDataReader(payload));

    public static byte[] EncodeMonitorSelect(MonitorSelectMessage msg)
    {
        var w = new NetDataWriter();
        MonitorSelectorSerializer.SerializeSelect(w, msg);
        return w.CopyData();
    }

    public static MonitorSelectMessage DecodeMonitorSelect(byte[] payload) =>
        MonitorSelectorSerializer.DeserializeSelect(new NetDataReader(payload));
}
