using System.Text.Json.Serialization;

namespace SyriVan.Shared.Protocol
{
    /// <summary>
    /// Keyboard event message for keyboard input transmission
    /// </summary>
    public class KeyboardEventMessage
    {
        /// <summary>
        /// The JSON names below are the wire contract, so renaming a C# property is harmless but
        /// changing a string breaks the other side.
        /// </summary>
        [JsonPropertyName("eventType")]
        public KeyboardEventType EventType { get; set; }
        
        [JsonPropertyName("key")]
        public int Key { get; set; }
        
        [JsonPropertyName("scanCode")]
        public int ScanCode { get; set; }
        
        [JsonPropertyName("isExtendedKey")]
        public bool IsExtendedKey { get; set; }
    }
}
