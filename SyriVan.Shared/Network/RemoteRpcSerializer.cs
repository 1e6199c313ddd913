using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

/// <summary>
/// Custom binary serializers for the RPC pair. Bypasses LiteNetLib's
/// reflection-based <c>Put(T)</c>/<c>Get&lt;T&gt;</c> path on purpose:
/// LiteNetLib doesn't support <c>Nullable&lt;bool&gt;</c>.
///
/// Manual serializer = no reflection on the per-message hot path.
/// Each field is a single explicit call.
///
/// Wire format mirrors <see cref="RemoteRpcRequestMessage"/> /
/// <see cref="RemoteRpcResponseMessage"/> field by field; if a
/// field is added later, both sides must be updated together.
/// </summary>
public static class RemoteRpcSerializer
{
    /// <summary>
    /// Null strings are written as empty strings, so the receiver can never tell null from empty.
    /// </summary>
    public static void SerializeRequest(NetDataWriter w, RemoteRpcRequestMessage m)
    {
        w.Put(m.RequestId ?? string.Empty);
        w.Put(m.Method ?? string.Empty);
        w.Put(m.ParamsJson ?? string.Empty);
    }

    /// <summary>
    /// Fields are read in the exact order SerializeRequest writes them: RequestId, Method,
    /// ParamsJson.
    /// </summary>
    public static RemoteRpcRequestMessage DeserializeRequest(NetDataReader r) => new()
    {
        RequestId = r.GetString(),
        Method = r.GetString(),
        ParamsJson = r.GetString(),
    };

    public static void SerializeResponse(NetDataWriter w, RemoteRpcResponseMessage m)
    {
        w.Put(m.RequestId ?? string.Empty);
        // Success sits between RequestId and ResultJson on the wire. Both sides must keep this
        // position.
        w.Put(m.Success);
        w.Put(m.ResultJson ?? string.Empty);
        w.Put(m.ErrorCode ?? string.Empty);
        w.Put(m.ErrorMessage ?? string.Empty);
    }

    public static RemoteRpcResponseMessage DeserializeResponse(NetDataReader r) => new()
    {
        RequestId = r.GetString(),
        Success = r.GetBool(),
        ResultJson = r.GetString(),
        ErrorCode = r.GetString(),
        ErrorMessage = r.GetString(),
    };
}
