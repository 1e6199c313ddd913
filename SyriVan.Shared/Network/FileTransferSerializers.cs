using System;
using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network
{
    /// <summary>
    /// File transfer message serializers. The chunk message carries binary
    /// file data with a length prefix.
    /// </summary>
    public static class FileTransferSerializers
    {
        public static void SerializeStart(NetDataWriter w, FileTransferStartMessage m)
        {
            w.Put(m.TransferId ?? string.Empty);
            w.Put(m.OriginId ?? string.Empty);
            w.Put(m.FileName ?? string.Empty);
            w.Put(m.FileSize);
            w.Put(m.ContentHash ?? string.Empty);
            // A missing MIME type is sent as the generic binary type, so receivers always get a
            // value.
            w.Put(m.MimeType ?? "application/octet-stream");
            w.Put(m.Timestamp);
            // The drop coordinates go last so older readers that stop after Timestamp still parse
            // the start message.
            w.Put(m.DropTargetX);
            w.Put(m.DropTargetY);
        }

        public static FileTransferStartMessage DeserializeStart(NetDataReader r)
        {
            var m = new FileTransferStartMessage
            {
                TransferId = r.GetString(),
                OriginId = r.GetString(),
                FileName = r.GetString(),
                FileSize = r.GetLong(),
                ContentHash = r.GetString(),
                MimeType = r.GetString(),
                Timestamp = r.GetLong()
            };
            // Drop coords are optional - older senders omit them and the
            // remaining bytes in the packet will simply not be there.
            if (r.AvailableBytes >= 2 * sizeof(int))
            {
                m.DropTargetX = r.GetInt();
                m.DropTargetY = r.GetInt();
            }
            return m;
        }

        public static void SerializeChunk(NetDataWriter w, FileTransferChunkMessage m)
        {
            w.Put(m.TransferId ?? string.Empty);
            w.Put(m.Offset);
            w.Put(m.IsLast);
            var bytes = m.Data ?? Array.Empty<byte>();
            // The length is always written, even for zero, so the reader can tell an empty chunk
            // from a truncated one.
            w.Put(bytes.Length);
            // Writing the array is skipped when empty; the zero length alone describes it.
            if (bytes.Length > 0)
                w.Put(bytes);
        }

        public static FileTransferChunkMessage DeserializeChunk(NetDataReader r)
        {
            var m = new FileTransferChunkMessage
            {
                TransferId = r.GetString(),
                Offset = r.GetLong(),
                IsLast = r.GetBool()
            };
            var len = r.GetInt();
            // A negative length or one larger than the remaining bytes is treated as empty data
            // rather than reading past the packet, so callers cannot tell a corrupt chunk from an
            // empty one.
            if (len < 0 || len > r.AvailableBytes)
            {
                m.Data = Array.Empty<byte>();
                return m;
            }
            // Exactly len bytes are copied, so the array is sized to the announced length.
            m.Data = new byte[len];
            r.GetBytes(m.Data, len);
            return m;
        }

        public static void SerializeAck(NetDataWriter w, FileTransferAckMessage m)
        {
            w.Put(m.TransferId ?? string.Empty);
            w.Put(m.ConfirmedOffset);
        }

        public static FileTransferAckMessage DeserializeAck(NetDataReader r)
        {
            return new FileTransferAckMessage
            {
                TransferId = r.GetString(),
                ConfirmedOffset = r.GetLong()
            };
        }

        public static void SerializeComplete(NetDataWriter w, FileTransferCompleteMessage m)
        {
            w.Put(m.TransferId ?? string.Empty);
            w.Put(m.Success);
            w.Put(m.Error ?? string.Empty);
            w.Put(m.DeliveredPath ?? string.Empty);
        }

        public static FileTransferCompleteMessage DeserializeComplete(NetDataReader r)
        {
            return new FileTransferCompleteMessage
            {
                TransferId = r.GetString(),
                Success = r.GetBool(),
                Error = r.GetString(),
                DeliveredPath = r.GetString()
            };
        }

        public static void SerializeCancel(NetDataWriter w, FileTransferCancelMessage m)
        {
            w.Put(m.TransferId ?? string.Empty);
            w.Put(m.Reason ?? string.Empty);
        }

        public static FileTransferCancelMessage DeserializeCancel(NetDataReader r)
        {
            return new FileTransferCancelMessage
            {
                TransferId = r.GetString(),
                Reason = r.GetString()
            };
        }
    }
}
