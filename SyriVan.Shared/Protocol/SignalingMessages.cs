using System;
using System.Text.Json.Serialization;

namespace SyriVan.Shared.Protocol
{
    /// <summary>
    /// Type defaults to "offer" and the answer class to "answer", so callers normally leave it
    /// unchanged.
    /// </summary>
    public class SdpOfferMessage : SignalingMessageBase
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "offer";

        [JsonPropertyName("sdp")]
        public string Sdp { get; set; } = string.Empty;
    }

    public class SdpAnswerMessage : SignalingMessageBase
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "answer";

        [JsonPropertyName("sdp")]
        public string Sdp { get; set; } = string.Empty;
    }

    public class IceCandidateMessage : SignalingMessageBase
    {
        [JsonPropertyName("sdpMid")]
        public string? SdpMid { get; set; }

        /// <summary>
        /// Always serialized as an int; there is no null form for this field.
        /// </summary>
        [JsonPropertyName("sdpMLineIndex")]
        public int SdpMLineIndex { get; set; }

        [JsonPropertyName("usernameFragment")]
        public string? UsernameFragment { get; set; }

        /// <summary>
        /// Defaults to an empty string so serialization never emits a null candidate.
        /// </summary>
        [JsonPropertyName("candidate")]
        public string Candidate { get; set; } = string.Empty;
    }
}
