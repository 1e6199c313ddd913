using LiteNetLib.Utils;
using SyriVan.HostSupervision;
using SyriVan.Shared.Messages;
using SyriVan.Shared.Network;
using SyriVan.Shared.Serialization;

namespace SyriVan.Host.AgentTransport;

/// <summary>
/// Сериализация capture↔UI сообщений в полезную нагрузку <see cref="HostMessageKind"/>
/// — через существующие сериализаторы, без изменения формата.
/// </summary>
public static class HostMessageCodec
{
    /// <summary>
    /// Every Encode returns a fresh array from CopyData, so the payload stays valid after the
    /// writer goes out of scope and can wait in the outbound queue.
    /// </summary>
    public static byte[] EncodeTileBatch(WscTileBatchMessage batch)
    {
        var w = new NetDataWriter();
        WscTileBatchSerializer.Serialize(w, batch);
        return w.CopyData();
    }

    /// <summary>
    /// Decode methods have no caller in this transport for capture-bound kinds; they serve the
    /// receiving side of the same format.
    /// </summary>
    public static WscTileBatchMessage DecodeTileBatch(byte[] payload) =>
        WscTileBatchSerializer.Deserialize(new NetDataReader(payload));

    public static byte[] EncodeTileManifest(TileManifestMessage msg)
    {
        var w = new NetDataWriter();
        TileManifestSerializer.Serialize(w, msg);
        return w.CopyData();
    }

    /// <summary>
    /// The reader wraps the array without bounds checks here; a truncated payload fails inside the
    /// serializer.
    /// </summary>
    public static TileManifestMessage DecodeTileManifest(byte[] payload) =>
        TileManifestSerializer.Deserialize(new NetDataReader(payload));

    public static byte[] EncodeFrameComplete(FrameCompleteMessage msg)
    {
        var w = new NetDataWriter();
        FrameCompleteSerializer.Serialize(w, msg);
        return w.CopyData();
    }

    public static FrameCompleteMessage DecodeFrameComplete(byte[] payload) =>
        FrameCompleteSerializer.Deserialize(new NetDataReader(payload));

    public static byte[] EncodeTileGridInfo(TileGridInfoMessage msg)
    {
        var w = new NetDataWriter();
        TileGridInfoSerializer.Serialize(w, msg);
        return w.CopyData();
    }

    public static TileGridInfoMessage DecodeTileGridInfo(byte[] payload) =>
        TileGridInfoSerializer.Deserialize(new NetDataReader(payload));

    public static byte[] EncodeCaptureStatus(CaptureStatusMessage msg)
    {
        var w = new NetDataWriter();
        CaptureStatusSerializer.Serialize(w, msg);
        return w.CopyData();
    }

    public static CaptureStatusMessage DecodeCaptureStatus(byte[] payload) =>
        CaptureStatusSerializer.Deserialize(new NetDataReader(payload));

    /// <summary>
    /// Response uses SerializeResponse, distinct from the request form in FeedbackCodec.
    /// </summary>
    public static byte[] EncodeMonitorListResponse(MonitorListResponseMessage msg)
    {
        var w = new NetDataWriter();
        MonitorSelectorSerializer.SerializeResponse(w, msg);
        return w.CopyData();
    }

    public static MonitorListResponseMessage DecodeMonitorListResponse(byte[] payload) =>
        MonitorSelectorSerializer.DeserializeResponse(new NetDataReader(payload));

    // ---- File transfer: Start / Chunk / Ack / Complete / Cancel — в обе стороны
    // (capture→UI исходящие, UI→capture как feedback).

    public static byte[] EncodeFileTransferStart(FileTransferStartMessage m)
    {
        // File-transfer kinds use these same codecs in both directions: ChannelHostTransport
        // encodes them for SendFileTransfer* and decodes them from feedback.
        var w = new NetDataWriter(); FileTransferSerializers.SerializeStart(w, m); return w.CopyData();
    }
    public static FileTransferStartMessage DecodeFileTransferStart(byte[] p) =>
        FileTransferSerializers.DeserializeStart(new NetDataReader(p));

    public static byte[] EncodeFileTransferChunk(FileTransferChunkMessage m)
    {
        var w = new NetDataWriter(); FileTransferSerializers.SerializeChunk(w, m); return w.CopyData();
    }
    /// <summary>
    /// Must stay paired with SerializeChunk; a change to one side breaks both send and receive.
    /// </summary>
    public static FileTransferChunkMessage DecodeFileTransferChunk(byte[] p) =>
        FileTransferSerializers.DeserializeChunk(new NetDataReader(p));

    public static byte[] EncodeFileTransferAck(FileTransferAckMessage m)
    {
        var w = new NetDataWriter(); FileTransferSerializers.SerializeAck(w, m); return w.CopyData();
    }
    public static FileTransferAckMessage DecodeFileTransferAck(byte[] p) =>
        FileTransferSerializers.DeserializeAck(new NetDataReader(p));

    public static byte[] EncodeFileTransferComplete(FileTransferCompleteMessage m)
    {
        var w = new NetDataWriter(); FileTransferSerializers.SerializeComplete(w, m); return w.CopyData();
    }
    public static FileTransferCompleteMessage DecodeFileTransferComplete(byte[] p) =>
        FileTransferSerializers.DeserializeComplete(new NetDataReader(p));

    public static byte[] EncodeFileTransferCancel(FileTransferCancelMessage m)
    {
        var w = new NetDataWriter(); FileTransferSerializers.SerializeCancel(w, m); return w.CopyData();
    }
    public static FileTransferCancelMessage DecodeFileTransferCancel(byte[] p) =>
        FileTransferSerializers.DeserializeCancel(new NetDataReader(p));

    // ---- Remote RPC: request / response — в обе стороны
    // (capture→UI исходящие, UI→capture как feedback).

    public static byte[] EncodeRemoteRpcRequest(RemoteRpcRequestMessage m)
    {
        // RPC requests and responses are encoded the same way whichever side starts the call.
        var w = new NetDataWriter(); RemoteRpcSerializer.SerializeRequest(w, m); return w.CopyData();
    }
    public static RemoteRpcRequestMessage DecodeRemoteRpcRequest(byte[] p) =>
        RemoteRpcSerializer.DeserializeRequest(new NetDataReader(p));

    public static byte[] EncodeRemoteRpcResponse(RemoteRpcResponseMessage m)
    {
        var w = new NetDataWriter(); RemoteRpcSerializer.SerializeResponse(w, m); return w.CopyData();
    }
    /// <summary>
    /// Decoded on the feedback path in ChannelHostTransport.OnFeedback.
    /// </summary>
    public static RemoteRpcResponseMessage DecodeRemoteRpcResponse(byte[] p) =>
        RemoteRpcSerializer.DeserializeResponse(new NetDataReader(p));
}
