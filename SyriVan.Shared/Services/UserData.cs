namespace SyriVan.Shared.Services;

/// <summary>
/// The signed-in account as the backend returns it with a login, a 2FA verify, a QR-login poll and
/// the current-user call.
/// </summary>
public class UserData
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? LicenseTier { get; set; }
}
