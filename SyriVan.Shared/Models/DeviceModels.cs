namespace SyriVan.Shared.Models;

/// <summary>The account's attended hosts: machines that registered a session or sent heartbeats.</summary>
public class HostsListResponse : ApiResponse
{
    /// <summary>
    /// null when the server omits the list, so callers must check before enumerating.
    /// </summary>
    public HostInfo[]? Hosts { get; set; }
}

public class HostInfo
{
    public int Id { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public string? Hostname { get; set; }
    public bool IsOnline { get; set; }
    /// <summary>
    /// Kept as the server's string and not parsed here.
    /// </summary>
    public string? LastSeenAt { get; set; }
    public string? OsVersion { get; set; }
    /// <summary>
    /// null when the server sends no folder.
    /// </summary>
    public int? FolderId { get; set; }
    public string? ColorTag { get; set; }
    public bool IsFavorite { get; set; }
}

public class UnattendedPairingsListResponse : ApiResponse
{
    public UnattendedPairingInfo[]? Pairings { get; set; }
}

/// <summary>One unattended pairing; revoked ones stay listed with IsActive false.</summary>
public class UnattendedPairingInfo
{
    public int Id { get; set; }
    public bool IsActive { get; set; }
    public string? DeviceName { get; set; }
    public bool IsOnline { get; set; }
    public string? LastSeenAt { get; set; }
    public int? FolderId { get; set; }
    public string? ColorTag { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsPrivate { get; set; }
    public bool IsOwner { get; set; }
    public int? OrganizationId { get; set; }
    public string? EnrolledByName { get; set; }
    public string? EnrolledByEmail { get; set; }
    public string? CreatedAt { get; set; }
    /// <summary>
    /// A free-form string from the server, separate from IsActive.
    /// </summary>
    public string? PairingStatus { get; set; }
}

public class HostFolderInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Color { get; set; }
    /// <summary>
    /// Null when the server sends no parent.
    /// </summary>
    public int? ParentId { get; set; }
}

public class HostFoldersResponse : ApiResponse
{
    public HostFolderInfo[]? Folders { get; set; }
}

/// <summary>Answer to a folder create; Folder is the folder as stored.</summary>
public class HostFolderResponse : ApiResponse
{
    public HostFolderInfo? Folder { get; set; }
}

public class UnattendedFavoriteResponse : ApiResponse
{
    public bool IsFavorite { get; set; }
    public string? FavoritedAt { get; set; }
}
