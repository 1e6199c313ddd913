using System.Text.Json.Serialization;

namespace SyriVan.Shared.Models;

/// <summary>
/// Enrols an attested host for unattended access. PublicKeyPem is the attested key;
/// SigningPublicKeyPem is the key the host signs its heartbeats with.
/// </summary>
public class UnattendedEnrolRequest
{
    public string HardwareFingerprint { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string PublicKeyPem { get; set; } = string.Empty;
    public string PublicKeyAlgorithm { get; set; } = string.Empty;
    public string KeyStorage { get; set; } = string.Empty;
    public string AttestationMethod { get; set; } = string.Empty;
    public string? AttestationBlob { get; set; }
    public string? PasskeyStepupToken { get; set; }
    public string? MfaCode { get; set; }
    public string? MfaRecoveryCode { get; set; }
    public string? SigningPublicKeyPem { get; set; }
}

public class UnattendedEnrolResponse : ApiResponse
{
    public string DeviceToken { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public EnrolledPairing? Pairing { get; set; }
}

public class EnrolledPairing
{
    public int Id { get; set; }
    public string? DeviceName { get; set; }
    public string? KeyStorage { get; set; }
}

/// <summary>SessionId and Pin are those of the relay session the paired host has registered.</summary>
public class UnattendedConnectResponse : ApiResponse
{
    public bool HostOnline { get; set; }
    public string? SessionId { get; set; }
    public string? Pin { get; set; }
    public string? DeviceName { get; set; }
    public string? Reason { get; set; }
}

/// <summary>HttpStatus is the status of the answer, not a field of its body.</summary>
public class PairingStepUpInitResponse : ApiResponse
{
    public bool NoPasskey { get; set; }

    [JsonIgnore]
    public int HttpStatus { get; set; }

    public string? ConfirmToken { get; set; }
    public string? ConfirmUrl { get; set; }
    public string? ExpiresAt { get; set; }
}

public class PairingStepUpStatusResponse : ApiResponse
{
    public bool Completed { get; set; }
}

public class UnattendedHeartbeatResponse : ApiResponse
{
    public string? Reason { get; set; }
    public HeartbeatPairingInfo? Pairing { get; set; }
}

public class HeartbeatPairingInfo
{
    public string? Status { get; set; }
    public bool Revoked { get; set; }
}
