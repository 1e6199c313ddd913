// Stands in for the product's backend API and signaling relay, which are not in the repository.
// Session tokens: HS256 JWTs bound to one session id, PIN and role, issued by the REST side and
// checked by the relay with the same per-process key.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SyriVan.Backend.Stub;

public sealed record SessionClaims(string Sid, string Pin, string Role, long Exp);

public static class SessionJwt
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string Header = Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8);

    public static string Issue(byte[] key, SessionClaims claims)
    {
        var body = Header + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims, Json));
        return body + "." + Sign(key, body);
    }

    /// <summary>Null for a malformed, forged or expired token.</summary>
    public static SessionClaims? Validate(byte[] key, string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3 || parts[0] != Header) return null;
        var expected = Encoding.ASCII.GetBytes(Sign(key, parts[0] + "." + parts[1]));
        if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(parts[2]))) return null;
        var claims = JsonSerializer.Deserialize<SessionClaims>(Base64Url.DecodeFromChars(parts[1]), Json);
        return claims is not null && claims.Exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? claims : null;
    }

    private static string Sign(byte[] key, string body) =>
        Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(body)));
}
