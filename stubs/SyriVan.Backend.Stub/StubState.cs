// Stands in for the product's backend API and signaling relay, which are not in the repository.
// Settings (the seed) and the in-memory state the REST side and the relay share.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OtpNet;

namespace SyriVan.Backend.Stub;

/// <summary>
/// The seed: a JSON file in snake_case (see seed.json beside this file). Every account is on the
/// free tier.
/// </summary>
public sealed class StubSettings
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>Session time a free-tier account (an anonymous caller: its fingerprint) has in all.</summary>
    public int FreeSessionSeconds { get; set; } = 3600;
    public int HeartbeatIntervalSeconds { get; set; } = 30;
    /// <summary>A host or pairing counts as online this long after its last session or heartbeat.</summary>
    public int HostOnlineSeconds { get; set; } = 90;
    public List<StubAccount> Accounts { get; set; } = new();
    public List<StubMessage> Messages { get; set; } = new();

    public static StubSettings Load(string path) =>
        JsonSerializer.Deserialize<StubSettings>(File.ReadAllText(path), Json) ?? new();
}

public sealed class StubAccount
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string? Name { get; set; }
    /// <summary>Base32 TOTP secret; set = the login asks for a 2FA code.</summary>
    public string? TotpSecret { get; set; }
    /// <summary>Whether the account has a passkey for the pairing step-up (else the step-up is TOTP).</summary>
    public bool Passkey { get; set; }
}

/// <summary>A message with an Email goes to that account's inbox; one without is a broadcast.</summary>
public sealed class StubMessage
{
    public int Id { get; set; }
    /// <summary>"client", "host" or "all".</summary>
    public string Audience { get; set; } = "all";
    public string? Locale { get; set; }
    public string? Email { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
}

public sealed class Account(int id, StubAccount seed)
{
    public int Id { get; } = id;
    public StubAccount Seed { get; } = seed;
    public string Tier => "free";
    public object User => new { id = Id, name = Seed.Name, email = Seed.Email, license_tier = Tier };
}

public sealed class QrLogin
{
    public string SecretHash = "", DeviceName = "", Status = "pending";
    public DateTimeOffset ExpiresAt;
    public Account? Account;
    public string? Token;
}

public sealed class StepUp
{
    public required Account Account;
    public DateTimeOffset ExpiresAt;
    public bool Completed, Used;
}

public sealed class Folder
{
    public int Id;
    public required Account Owner;
    public string Name = "";
    public string? Color;
    public int? ParentId;
    public object Json => new { id = Id, name = Name, color = Color, parent_id = ParentId };
}

public sealed class HostRecord
{
    public int Id;
    public string Fingerprint = "";
    public Account? Owner;
    public string? SessionId, Pin;
    public DateTimeOffset LastSeen;
    public int? FolderId;
    public bool IsFavorite;
}

public sealed class Pairing
{
    public int Id;
    public required Account Owner;
    public string DeviceName = "", Fingerprint = "", KeyStorage = "", DeviceToken = "";
    /// <summary>The key heartbeats are checked with: from the enrol, else the first beat that offers one.</summary>
    public string? SigningKeyPem;
    public DateTimeOffset CreatedAt;
    public DateTimeOffset? LastSeen, FavoritedAt;
    public bool Revoked, IsFavorite;
    public int? FolderId;
}

public sealed record ClientSession(string Fingerprint, Account? Account, DateTimeOffset Started);
public sealed record MessageEvent(int MessageId, string Kind, string? Value, string? Email);
public sealed record FeedbackEntry(string? Email, string Category, string Message, string Platform, string? ClientVersion);

/// <summary>All state; every access holds <see cref="Gate"/>.</summary>
public sealed class StubState
{
    public readonly object Gate = new();
    public readonly StubSettings Settings;
    public readonly byte[] JwtKey = RandomNumberGenerator.GetBytes(32);
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Account> Tokens = new(), TempTokens = new();
    public readonly Dictionary<string, QrLogin> QrLogins = new();
    public readonly Dictionary<string, StepUp> StepUps = new();
    public readonly List<Folder> Folders = new();
    public readonly List<HostRecord> Hosts = new();
    public readonly List<Pairing> Pairings = new();
    /// <summary>Registered host sessions: session id → (PIN, host fingerprint).</summary>
    public readonly Dictionary<string, (string Pin, string Fingerprint)> Sessions = new();
    /// <summary>Authorized client sessions by session id.</summary>
    public readonly Dictionary<string, ClientSession> ClientSessions = new();
    public readonly List<MessageEvent> MessageEvents = new();
    public readonly List<FeedbackEntry> Feedback = new();
    /// <summary>Seconds of ended client sessions, by account or anonymous fingerprint.</summary>
    public readonly Dictionary<string, double> UsedSeconds = new();
    private int _nextId;

    public StubState(StubSettings settings)
    {
        Settings = settings;
        foreach (var a in settings.Accounts) Accounts[a.Email] = new Account(NextId(), a);
    }

    public int NextId() => ++_nextId;

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static string Sha256Hex(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    public string IssueToken(Account a)
    {
        var t = NewToken();
        Tokens[t] = a;
        return t;
    }

    public Account? UserOf(string? token) => token is not null && Tokens.TryGetValue(token, out var a) ? a : null;

    public static bool VerifyTotp(Account a, string? code) =>
        a.Seed.TotpSecret is { } secret && !string.IsNullOrEmpty(code)
        && new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code, out _, VerificationWindow.RfcSpecifiedNetworkDelay);

    public bool IsOnline(DateTimeOffset? lastSeen) =>
        lastSeen is { } t && DateTimeOffset.UtcNow - t < TimeSpan.FromSeconds(Settings.HostOnlineSeconds);

    private static string QuotaKey(ClientSession cs) => cs.Account is { } a ? "account:" + a.Id : "fingerprint:" + cs.Fingerprint;

    /// <summary>What is left of the free time before this session: ≤ 0 once it is spent.</summary>
    public int TimeLimit(ClientSession cs) => Settings.FreeSessionSeconds - (int)UsedSeconds.GetValueOrDefault(QuotaKey(cs));

    /// <summary>Ends the client session under this id, if any, counting its time.</summary>
    public void EndClientSession(string sessionId)
    {
        if (!ClientSessions.Remove(sessionId, out var cs)) return;
        UsedSeconds[QuotaKey(cs)] = UsedSeconds.GetValueOrDefault(QuotaKey(cs)) + (DateTimeOffset.UtcNow - cs.Started).TotalSeconds;
    }
}
