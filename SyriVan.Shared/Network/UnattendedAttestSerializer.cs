/*
 * Converts three unattended-pairing messages to and from binary: the attest request, the attest
 * response and the pair-completed notice. Requests and pair-completed messages write null strings
 * as empty, so those strings come back empty rather than null. The response instead prefixes each
 * string with a presence byte through WriteOptionalString and ReadOptionalString, which preserves
 * null. Its last field is read only if bytes remain.
 */
using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network;

public static class UnattendedAttestSerializer
{
    public static void SerializeRequest(NetDataWriter w, UnattendedAttestRequestMessage m)
    {
        w.Put(m.RequestId);
        w.Put(m.RequestedByEmail ?? string.Empty);
        w.Put(m.DeviceName ?? string.Empty);
        w.Put(m.Timestamp);
    }

    public static UnattendedAttestRequestMessage DeserializeRequest(NetDataReader r)
    {
        return new UnattendedAttestRequestMessage
        {
            RequestId = r.GetInt(),
            RequestedByEmail = r.GetString(),
            DeviceName = r.GetString(),
            Timestamp = r.GetLong()
        };
    }

    public static void SerializeResponse(NetDataWriter w, UnattendedAttestResponseMessage m)
    {
        w.Put(m.RequestId);
        w.Put(m.Success);
        WriteOptionalString(w, m.Reason);
        WriteOptionalString(w, m.Message);
        WriteOptionalString(w, m.HardwareFingerprint);
        WriteOptionalString(w, m.PublicKeyPem);
        WriteOptionalString(w, m.AttestationBlob);
        WriteOptionalString(w, m.KeyStorage);
        WriteOptionalString(w, m.AttestationMethod);
        WriteOptionalString(w, m.DeviceName);
        WriteOptionalString(w, m.SigningPublicKeyPem);
    }

    public static UnattendedAttestResponseMessage DeserializeResponse(NetDataReader r)
    {
        // SigningPublicKeyPem is read only when bytes remain, so a response that ends after
        // DeviceName decodes with a null signing key instead of failing.
        return new UnattendedAttestResponseMessage
        {
            RequestId = r.GetInt(),
            Success = r.GetBool(),
            Reason = ReadOptionalString(r),
            Message = ReadOptionalString(r),
            HardwareFingerprint = ReadOptionalString(r),
            PublicKeyPem = ReadOptionalString(r),
            AttestationBlob = ReadOptionalString(r),
            KeyStorage = ReadOptionalString(r),
            AttestationMethod = ReadOptionalString(r),
            DeviceName = ReadOptionalString(r),
            SigningPublicKeyPem = r.AvailableBytes > 0 ? ReadOptionalString(r) : null
        };
    }

    public static void SerializePairCompleted(NetDataWriter w, UnattendedPairCompletedMessage m)
    {
        w.Put(m.RequestId);
        w.Put(m.PairingId);
        w.Put(m.DeviceToken ?? string.Empty);
    }

    public static UnattendedPairCompletedMessage DeserializePairCompleted(NetDataReader r)
    {
        return new UnattendedPairCompletedMessage
        {
            RequestId = r.GetInt(),
            PairingId = r.GetInt(),
            DeviceToken = r.GetString()
        };
    }

    /// <summary>
    /// Writes a 0 byte for null, or a 1 byte followed by the string. For example, "abc" becomes 1
    /// and then the encoded string, while null becomes a single 0.
    /// </summary>
    private static void WriteOptionalString(NetDataWriter w, string? s)
    {
        if (s == null)
        {
            w.Put((byte)0);
        }
        else
        {
            w.Put((byte)1);
            w.Put(s);
        }
    }

    private static string? ReadOptionalString(NetDataReader r)
    {
        // Any nonzero marker byte is treated as present.
        byte present = r.GetByte();
        return present == 0 ? null : r.GetString();
    }
}
