using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Serialization;

/// <summary>
/// Serializer for one Opus audio frame. The type byte is written by the caller. An Opus packet is at most
/// 1275 bytes, so the payload's 16-bit length prefix always fits.
/// </summary>
public static class AudioFrameSerializer
{
    public static void Serialize(NetDataWriter writer, AudioFrameMessage frame)
    {
        writer.Put(frame.SequenceNumber);
        writer.Put(frame.CaptureTimestampTicks);
        writer.Put(frame.SampleRate);
        writer.Put(frame.Channels);
        writer.Put(frame.SamplesPerChannel);
        writer.PutBytesWithLength(frame.OpusPayload ?? Array.Empty<byte>());
    }

    public static AudioFrameMessage Deserialize(NetDataReader reader) => new()
    {
        SequenceNumber = reader.GetInt(),
        CaptureTimestampTicks = reader.GetLong(),
        SampleRate = reader.GetInt(),
        Channels = reader.GetByte(),
        SamplesPerChannel = reader.GetUShort(),
        OpusPayload = reader.GetBytesWithLength(),
    };
}
