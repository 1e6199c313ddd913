using System;

namespace SyriVan.Shared.Protocol
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Reconnecting
    }

    /// <summary>
    /// Connection status information
    /// </summary>
    public class ConnectionStatus
    {
        public ConnectionState State { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Read as milliseconds; ToString divides it by 1000 and drops the remainder.
        /// </summary>
        public int NextRetryIn { get; set; } // Milliseconds until next retry
        public int Attempt { get; set; }
        public string? ErrorMessage { get; set; }

        public override string ToString()
        {
            // NextRetryIn is shown in whole seconds by integer division, so 2500 ms prints as "2s"
            // and anything under 1000 ms prints as "0s".
            return State switch
            {
                ConnectionState.Disconnected => $"Disconnected{(ErrorMessage != null ? $": {ErrorMessage}" : "")}",
                ConnectionState.Connecting => $"Connecting (attempt {Attempt})",
                ConnectionState.Connected => "Connected",
                ConnectionState.Reconnecting => $"Reconnecting in {NextRetryIn / 1000}s (attempt {Attempt})",
                _ => State.ToString()
            };
        }
    }
}
