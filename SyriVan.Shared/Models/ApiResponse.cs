/*
 * Defines the JSON bodies returned by an API: a base with a success flag plus optional error and
 * message text, and a pairing reply that adds token, URL, challenge and expiry strings.
 */
using System.Text.Json.Serialization;

namespace SyriVan.Shared.Models;

public class ApiResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

public class PairingRequestResponse : ApiResponse
{
    [JsonPropertyName("pairing_token")]
    public string PairingToken { get; set; } = string.Empty;

    [JsonPropertyName("pairing_url")]
    public string PairingUrl { get; set; } = string.Empty;

    /// <summary>
    /// ExpiresAt stays raw text and is never parsed into a date here.
    /// </summary>
    [JsonPropertyName("challenge")]
    public string Challenge { get; set; } = string.Empty;

    [JsonPropertyName("expires_at")]
    public string ExpiresAt { get; set; } = string.Empty;
}
