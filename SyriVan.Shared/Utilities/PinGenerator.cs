using System.Security.Cryptography;
using System.Linq;

namespace SyriVan.Shared.Utilities;

/// <summary>
/// Erstellt kryptografisch starke PINs für die Local-Network- und Remote-Relay-Authentifizierung.
/// Zufallswerte stammen aus <see cref="RandomNumberGenerator"/> (vgl. CWE-330 / CWE-331).
/// </summary>
public static class PinGenerator
{
    /// <summary>
    /// Alphabet aus Kleinbuchstaben und Ziffern 2-9, ohne 0/o, 1/l/i.
    /// 31 Zeichen → ~4.95 Bits/Zeichen Entropie.
    /// </summary>
    private const string NoConfusionAlphabet = "23456789abcdefghjkmnpqrstuvwxyz";

    /// <summary>
    /// Mindestlänge für numerische PINs. CWE-330-Eigenentropie: log2(10^8) ≈ 26.5 Bits.
    /// </summary>
    public const int MinNumericLength = 8;

    /// <summary>
    /// Mindestlänge für alphanumerische Pins (31er-Alphabet).
    /// 6 Zeichen × 4.95 Bits ≈ 29.7 Bits.
    /// </summary>
    public const int MinAlphanumericLength = 6;

    /// <summary>
    /// Erstellt einen sicheren PIN mit über <see cref="RandomNumberGenerator"/> generierten
    /// zufälligen Werten — pro Zeichen sample one of N.
    /// </summary>
    /// <param name="length">PIN-Länge. Index-Range: 8..32 für Numeric, 6..32 für AlphanumericNoConfusion.
    /// Default 8.</param>
    /// <param name="format">Zeichensatz: Numeric (0-9) oder AlphanumericNoConfusion (31 Zeichen).</param>
    /// <returns>PIN als String.</returns>
    public static string Generate(int length = MinNumericLength, PinFormat format = PinFormat.Numeric)
    {
        // The minimum length depends on the format: 8 for numeric PINs and 6 for the 31-character
        // alphabet.
        int minLen = format switch
        {
            PinFormat.Numeric => MinNumericLength,
            PinFormat.AlphanumericNoConfusion => MinAlphanumericLength,
            _ => MinAlphanumericLength
        };

        if (length < minLen)
        {
            throw new ArgumentException(
                $"PIN-Länge {length} unterschreitet Sicherheits-Mindestmass {minLen} für Format {format}.",
                nameof(length));
        }
        // Accepted lengths run from the format minimum up to 32 inclusive.
        if (length > 32)
        {
            throw new ArgumentException("PIN-Länge ist auf 32 begrenzt.", nameof(length));
        }

        // An undefined format passes the length check against the alphanumeric minimum and then
        // throws ArgumentOutOfRangeException here.
        return format switch
        {
            PinFormat.Numeric => GenerateNumeric(length),
            PinFormat.AlphanumericNoConfusion => GenerateFromAlphabet(NoConfusionAlphabet, length),
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
    }

    /// <summary>
    /// Validiert eine eingegebene PIN vor dem Kodieren. Akzeptiert sowohl numeric als auch
    /// alphanumeric-no-confusion Format (Groß-/Kleinschreibung egal).
    /// </summary>
    public static bool IsValid(string? pin)
    {
        // Null, empty and whitespace-only input is rejected before any other check.
        if (string.IsNullOrWhiteSpace(pin))
        {
            return false;
        }
        // The bounds 6..32 cover both formats. The numeric minimum of 8 is checked further down.
        if (pin.Length < 6 || pin.Length > 32)
        {
            return false;
        }

        // Nur Ziffern: numerisches Format
        bool allDigits = pin.All(char.IsDigit);
        // A PIN made only of digits is treated as numeric, so a 6- or 7-digit entry is rejected.
        if (allDigits)
        {
            return pin.Length >= MinNumericLength;
        }

        // Sonst muss jedes Zeichen (case-insensitive) im NoConfusionAlphabet enthalten sein.
        var lower = pin.ToLowerInvariant();
        // Mixed input is checked after lowercasing, so uppercase letters pass. Digits 0 and 1 and
        // the letters o, l and i are rejected.
        foreach (var c in lower)
        {
            if (!NoConfusionAlphabet.Contains(c))
            {
                return false;
            }
        }
        // Always true at this point, because lengths below 6 were already rejected.
        return pin.Length >= MinAlphanumericLength;
    }

    private static string GenerateNumeric(int length)
    {
        int[] digits = new int[length];
        for (int i = 0; i < length; i++)
        {
            // GetInt32's upper bound is exclusive, so each digit is drawn uniformly from 0 to 9.
            digits[i] = RandomNumberGenerator.GetInt32(0, 10);
        }
        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            // Adding the digit value to '0' gives its character.
            chars[i] = (char)('0' + digits[i]);
        }
        return new string(chars);
    }

    private static string GenerateFromAlphabet(string alphabet, int length)
    {
        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            // Each character is a uniform pick from the alphabet, using the exclusive upper bound
            // alphabet.Length.
            chars[i] = alphabet[RandomNumberGenerator.GetInt32(0, alphabet.Length)];
        }
        return new string(chars);
    }

    public enum PinFormat
    {
        /// <summary>0-9 nur. Min 8 Stellen → ~26.5 Bits Entropie. Standardformat.</summary>
        Numeric = 0,

        /// <summary>Kleinbuchstaben + 2-9 ohne 0/o/1/l/i. 31 Zeichen → ~4.95 Bits/Zeichen.</summary>
        AlphanumericNoConfusion = 1
    }
}
