/*
 * Sends and receives frames over a stream, each a one-byte type, a four-byte big-endian length and
 * then the payload, with the same 16 MiB cap on both sides. WriteAsync writes the header, then any
 * payload, then flushes; WriteControlAsync turns a ControlMessage into JSON bytes first. ReadAsync
 * reads exactly five header bytes and then exactly len payload bytes. It returns null if the
 * stream ends before or inside a frame, and throws on a length outside the cap.
 */
#nullable enable
using System.Buffers.Binary;

namespace SyriVan.HostSupervision;

/// <summary>
/// Проволока агент↔хост: кадр <c>[type:u8][len:u32 BE][payload]</c> поверх
/// named pipe. type=Data — сырые байты, type=Control — JSON-команды
/// (<c>ControlMessage</c>).
/// </summary>
internal static class AgentFrame
{
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes; the writer and reader check the same limit, so any
    /// frame written here passes the read check.
    /// </summary>
    internal const int MaxPayloadBytes = 16 * 1024 * 1024;

    internal static async ValueTask WriteAsync(
        Stream s, AgentFrameType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        if (payload.Length > MaxPayloadBytes)
            throw new InvalidOperationException($"frame payload too large: {payload.Length}");

        byte[] header = new byte[5];
        header[0] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), payload.Length);
        await s.WriteAsync(header, ct).ConfigureAwait(false);

        if (payload.Length > 0)
            await s.WriteAsync(payload, ct).ConfigureAwait(false);

        await s.FlushAsync(ct).ConfigureAwait(false);
    }

    internal static ValueTask WriteControlAsync(Stream s, ControlMessage msg, CancellationToken ct)
    {
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(msg, ControlJson.Options);
        return WriteAsync(s, AgentFrameType.Control, bytes, ct);
    }

    internal static async ValueTask<AgentFrameData?> ReadAsync(Stream s, CancellationToken ct)
    {
        byte[] header = new byte[5];
        if (!await ReadExactAsync(s, header, ct).ConfigureAwait(false)) return null;

        var type = (AgentFrameType)header[0];
        int len = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
        // The length is read as a signed Int32, so a header whose high bit is set (0x80000000 and
        // up) comes out negative and is rejected here.
        if (len < 0 || len > MaxPayloadBytes)
            throw new InvalidOperationException($"bad frame length {len}");

        byte[] payload = len == 0 ? [] : new byte[len];
        if (len > 0 && !await ReadExactAsync(s, payload, ct).ConfigureAwait(false)) return null;

        return new AgentFrameData(type, payload);
    }

    internal static ControlMessage? AsControl(in AgentFrameData frame)
    {
        // A Data frame gives null, not an error; a malformed JSON payload makes Deserialize throw.
        if (frame.Type != AgentFrameType.Control) return null;
        return System.Text.Json.JsonSerializer.Deserialize<ControlMessage>(
            frame.Payload.AsSpan(), ControlJson.Options);
    }

    private static async ValueTask<bool> ReadExactAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        int off = 0;
        while (off < buf.Length)
        {
            int n = await s.ReadAsync(buf.AsMemory(off), ct).ConfigureAwait(false);

            // Zero bytes means end of stream, so the partly filled buffer is dropped and the frame
            // is treated as missing.
            if (n == 0) return false;

            off += n;
        }

        return true;
    }
}

internal readonly struct AgentFrameData
{
    public AgentFrameType Type { get; }

    public byte[] Payload { get; }

    public AgentFrameData(AgentFrameType type, byte[] payload)
    {
        Type = type;
        Payload = payload;
    }
}
