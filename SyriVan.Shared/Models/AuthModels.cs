using System.Text.Json;
using System.Text.Json.Serialization;
using SyriVan.Shared.Services;

namespace SyriVan.Shared.Models;

/// <summary>
/// Answer to a password login and to a 2FA verify. With 2FA on, the login answers Requires2FA and a
/// TempToken instead of the Token.
/// </summary>
public class LoginResponse : ApiResponse
{
    [JsonPropertyName("requires_2fa")]
    public bool? Requires2FA { get; set; }
    public string? TempToken { get; set; }
    public string? Token { get; set; }
    public UserData? User { get; set; }
}

public class CurrentUserResponse : ApiResponse
{
    public UserData? User { get; set; }

    /// <summary>Passed on to the UI as the backend sent it.</summary>
    public JsonElement? License { get; set; }
}

/// <summary>A QR login just created: the page the phone opens and the token the device polls with.</summary>
public class ClientLoginCreateResponse : ApiResponse
{
    public string? LoginToken { get; set; }
    public string? LoginUrl { get; set; }
    public string? ExpiresAt { get; set; }
}

/// <summary>Status is pending, approved (then Token and User are set), expired, rejected or claimed.</summary>
public class ClientLoginPollResponse : ApiResponse
{
    public string? Status { get; set; }
    public string? Token { get; set; }
    public UserData? User { get; set; }
}
