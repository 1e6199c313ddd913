using System;

namespace SyriVan.Core.Configuration
{
    /// <summary>
    /// Centralised URL configuration for the SyriVan Core services. Defaults point
    /// at production; set the corresponding environment variable to override
    /// (development, staging, on-prem deployments).
    /// </summary>
    public static class BackendConfig
    {
        /// <summary>
        /// HTTP(S) base URL of the SyriVan API. No trailing slash.
        /// </summary>
        public static string ApiBaseUrl =>
            Environment.GetEnvironmentVariable("SYRIVAN_API_BASE_URL") ?? "https://app.backend.example";

        /// <summary>
        /// WebSocket URL of the signaling relay.
        /// </summary>
        public static string SignalingUrl =>
            Environment.GetEnvironmentVariable("SYRIVAN_SIGNALING_URL") ?? "wss://relay.backend.example/ws";
    }
}
