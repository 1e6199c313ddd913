/*
 * Encodes and decodes the monitor-list request, the monitor-list response and the monitor-select
 * message as flat LiteNetLib fields. Each Deserialize method has to read its fields in exactly the
 * order its Serialize counterpart writes them.
 */
using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

public static class MonitorSelectorSerializer
{
    public static void SerializeRequest(NetDataWriter w, MonitorListRequestMessage msg)
    {
        w.Put(msg.RequestId);
    }

    public static MonitorListRequestMessage DeserializeRequest(NetDataReader r) => new()
    {
        RequestId = r.GetInt(),
    };

    public static void SerializeResponse(NetDataWriter w, MonitorListResponseMessage msg)
    {
        w.Put(msg.RequestId);
        w.Put(msg.CurrentIndex);
        // The count goes before the entries so the reader knows how many five-field records
        // follow.
        w.Put(msg.Monitors.Count);
        foreach (var mon in msg.Monitors)
        {
            w.Put(mon.Index);
            // A null name is written as an empty string, so a round trip turns null into an empty
            // name.
            w.Put(mon.Name ?? string.Empty);
            w.Put(mon.Width);
            w.Put(mon.Height);
            w.Put(mon.IsPrimary);
        }
    }

    public static MonitorListResponseMessage DeserializeResponse(NetDataReader r)
    {
        var msg = new MonitorListResponseMessage
        {
            RequestId = r.GetInt(),
            CurrentIndex = r.GetInt(),
        };
        // If the count is out of range, such as 65, the message keeps its RequestId and
        // CurrentIndex but has an empty Monitors list.
        var count = r.GetInt();
        // Sanity guard: a malformed/hostile peer could otherwise claim
        // int.MaxValue entries here and make us allocate a huge List.
        if (count < 0 || count > 64) return msg;
        for (var i = 0; i < count; i++)
        {
            msg.Monitors.Add(new MonitorInfo
            {
                Index = r.GetInt(),
                Name = r.GetString(),
                Width = r.GetInt(),
                Height = r.GetInt(),
                IsPrimary = r.GetBool(),
            });
        }
        return msg;
    }

    public static void SerializeSelect(NetDataWriter w, MonitorSelectMessage msg)
    {
        w.Put(msg.MonitorIndex);
    }

    public static MonitorSelectMessage DeserializeSelect(NetDataReader r) => new()
    {
        MonitorIndex = r.GetInt(),
    };
}
