/// <summary>
/// Process-lifetime cache of the hardware fingerprint.
/// </summary>
internal static class FingerprintCache
{
    /// <summary>
    /// Process-wide and unsynchronised; nothing here sets or reads it, so whoever writes it owns
    /// when it is filled.
    /// </summary>
    public static string? Cached;
}
