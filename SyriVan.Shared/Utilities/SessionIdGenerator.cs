/*
 * Produces random nine-digit session IDs as decimal strings from the cryptographic random number
 * generator.
 */
using System.Security.Cryptography;

namespace SyriVan.Shared.Utilities;

public static class SessionIdGenerator
{
    /// <summary>
    /// The upper bound is exclusive, so IDs range from 100000000 to 999999998 and never start with
    /// zero.
    /// </summary>
    public static string Generate()
    {
        // Generate 9-digit session ID
        return RandomNumberGenerator.GetInt32(100000000, 999999999).ToString();
    }
}
