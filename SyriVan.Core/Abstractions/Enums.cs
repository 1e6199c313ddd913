namespace SyriVan.Core.Abstractions;

public enum AppTheme { Light, Dark }

/// <summary>
/// Only Succeeded means the attestation passed. Each other value names why it did not.
/// </summary>
public enum AttestOutcome
{
    Succeeded,
    UserCancelled,
    BiometricUnavailable,
    HardwareKeyStoreFailed,
    UnsupportedPlatform,
}

public enum AttestKeyStorage
{
    Tpm,

    SecureEnclave,

    DpapiFallback,

    KeychainFallback,
}

/// <summary>
/// How the user or machine vouched for the unattended key.
/// </summary>
public enum AttestMethod
{
    WindowsHello,
    TouchId,
    MacOsPin,
    HardwareKey,
    WindowsTpmMachine,
}
