using LiteNetLib.Utils;
using SyriVan.Shared.Messages;

namespace SyriVan.Shared.Network
{
    /// <summary>
    /// Serializers for handshake and NAT messages
    /// </summary>
    public static class HandshakeSerializer
    {
        public static void Serialize(NetDataWriter writer, HandshakeRequestMessage message)
        {
            writer.Put(message.ProtocolVersion);
            writer.Put((uint)message.Capabilities);
            writer.Put(message.EncryptionEnabled);
            // The presence flag comes before the key because a null array cannot be written with a
            // length; the reader checks this bool before reading bytes.
            if (message.PublicKey != null)
            {
                writer.Put(true);
                writer.PutBytesWithLength(message.PublicKey);
            }
            else
            {
                writer.Put(false);
            }
            // A null session ID is sent as an empty string, and the reader turns an empty string
            // back into null.
            writer.Put(message.SessionId ?? string.Empty);
        }

        public static HandshakeRequestMessage DeserializeHandshakeRequest(NetDataReader reader)
        {
            var message = new HandshakeRequestMessage
            {
                ProtocolVersion = reader.GetString(),
                Capabilities = (ClientCapabilities)reader.GetUInt(),
                EncryptionEnabled = reader.GetBool()
            };
            
            if (reader.GetBool())
            {
                message.PublicKey = reader.GetBytesWithLength();
            }
            
            message.SessionId = reader.GetString();
            // Handle empty string as null for optional session ID
            if (string.IsNullOrEmpty(message.SessionId))
            {
                message.SessionId = null;
            }
            
            return message;
        }

        public static void Serialize(NetDataWriter writer, HandshakeResponseMessage message)
        {
            // Field order here differs from the request, with Accepted first, so the two message
            // types need their own deserializers.
            writer.Put(message.Accepted);
            writer.Put(message.ProtocolVersion);
            writer.Put((uint)message.Capabilities);
            writer.Put(message.EncryptionEnabled);
            if (message.PublicKey != null)
            {
                writer.Put(true);
                writer.PutBytesWithLength(message.PublicKey);
            }
            else
            {
                writer.Put(false);
            }
            // SessionId is written without a null fallback, unlike the request.
            writer.Put(message.SessionId);
            writer.Put(message.ErrorMessage ?? string.Empty);
        }

        public static HandshakeResponseMessage DeserializeHandshakeResponse(NetDataReader reader)
        {
            var message = new HandshakeResponseMessage
            {
                Accepted = reader.GetBool(),
                ProtocolVersion = reader.GetString(),
                Capabilities = (ServerCapabilities)reader.GetUInt(),
                EncryptionEnabled = reader.GetBool()
            };
            
            if (reader.GetBool())
            {
                message.PublicKey = reader.GetBytesWithLength();
            }
            
            message.SessionId = reader.GetString();
            var errorMessage = reader.GetString();
            // An empty error string is sent for "no error" and leaves ErrorMessage unset on the
            // receiving side.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                message.ErrorMessage = errorMessage;
            }
            
            return message;
        }

        public static void Serialize(NetDataWriter writer, NatInfoMessage message)
        {
            if (message.PublicIp != null)
            {
                writer.Put(true);
                var ipBytes = message.PublicIp.GetAddressBytes();
                // The address length is sent as one byte so both 4-byte IPv4 and 16-byte IPv6
                // addresses can be carried.
                writer.Put((byte)ipBytes.Length);
                writer.Put(ipBytes);
            }
            else
            {
                writer.Put(false);
            }
            // The port is written whether or not an address was present, so the reader must always
            // read it after the optional address.
            writer.Put(message.PublicPort);
            
            if (message.PrivateIp != null)
            {
                writer.Put(true);
                var ipBytes = message.PrivateIp.GetAddressBytes();
                writer.Put((byte)ipBytes.Length);
                writer.Put(ipBytes);
            }
            else
            {
                writer.Put(false);
            }
            writer.Put(message.PrivatePort);
            // NatType is narrowed to one byte, so its values must fit in 0 to 255.
            writer.Put((byte)message.NatType);
            writer.Put(message.Timestamp);
        }

        public static NatInfoMessage DeserializeNatInfo(NetDataReader reader)
        {
            var message = new NatInfoMessage();
            
            if (reader.GetBool())
            {
                var publicIpLen = reader.GetByte();
                var publicIpBytes = new byte[publicIpLen];
                reader.GetBytes(publicIpBytes, publicIpLen);
                // The IPAddress constructor decides the family from the byte count: 4 bytes give
                // IPv4, 16 bytes give IPv6.
                message.PublicIp = new System.Net.IPAddress(publicIpBytes);
            }
            message.PublicPort = reader.GetInt();
            
            if (reader.GetBool())
            {
                var privateIpLen = reader.GetByte();
                var privateIpBytes = new byte[privateIpLen];
                reader.GetBytes(privateIpBytes, privateIpLen);
                message.PrivateIp = new System.Net.IPAddress(privateIpBytes);
            }
            message.PrivatePort = reader.GetInt();
            message.NatType = (NatType)reader.GetByte();
            message.Timestamp = reader.GetLong();
            
            return message;
        }
    }
}
