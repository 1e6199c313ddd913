using System;
using System.Threading;
using System.Threading.Tasks;
using SyriVan.Core.Abstractions;
using SyriVan.Shared.Models;
using SyriVan.Shared.Services;

namespace SyriVan.Host.Daemon;

/// <summary>
/// Machine-scope self-enrolment: enrols the *system-account* (Service Mode)
/// identity of this host — a machine-fingerprint-bound device token — so the
/// service can host a connection with NO user logged on.
///
/// The flow:
///   1. Attest a machine-scope key through the caller-supplied
///      <see cref="IUnattendedAttestor"/>.
///   2. Compute the machine hardware fingerprint through the caller-supplied
///      <see cref="IHardwareFingerprint"/>; it must be the same provider the
///      user-scope host uses so both enrolments collate to the same device.
///   3. Send one enrol-by-device request with the fingerprint, device name,
///      public key, key storage, attestation method and attestation blob.
///   4. Persist the returned device token to the caller-supplied
///      <see cref="IDeviceTokenStore"/> (a machine-scope store under SYSTEM).
/// </summary>
internal static class MachineEnrolment
{
    /// <summary>
    /// Single-call SYSTEM-account enrolment via
    /// <c>POST /api/v1/unattended/enrol-by-device</c>. The <paramref name="api"/>
    /// client must already carry the borrowed attended device token.
    /// </summary>
    /// <param name="machineAttestor">
    /// The attestation key for the SYSTEM identity. Target-resolved by the caller.
    /// </param>
    /// <param name="machineStore">
    /// Machine-scope store — the SYSTEM service reads this back on boot.
    /// </param>
    /// <param name="deviceTokenKey">Key the device token is saved under.</param>
    public static async Task<Result> EnrolAsync(
        SyriVanApiClient api,
        IUnattendedAttestor machineAttestor,
        IHardwareFingerprint fingerprint,
        IDeviceTokenStore machineStore,
        string deviceTokenKey,
        string? deviceName = null,
        CancellationToken ct = default)
    {
        // ── 1. Attest the MACHINE-scope key ──
        AttestResult attestation;
        try
        {
            attestation = await machineAttestor.AttestAsync(
                "SyriVan Service-Mode (machine-bound).", ct);
        }
        catch (Exception ex)
        {
            // Attestation exceptions become a failed Result so RunAsync maps them to exit code 1
            // instead of crashing.
            return new Result(false, "attestation-error", ex.Message);
        }
        // A success outcome without a public key is treated as failure, since the request cannot
        // be built without it.
        if (attestation.Outcome != AttestOutcome.Succeeded ||
            string.IsNullOrEmpty(attestation.PublicKeyPem))
        {
            return new Result(false, "attestation-failed",
                attestation.ErrorMessage ?? "Attestation failed.");
        }

        // ── 2. Compute the machine fingerprint (matches the user-scope one
        //      so the SYSTEM device collates onto the existing logical device). ──
        var hwFingerprint = fingerprint.GetMachineFingerprint();
        // Fingerprints shorter than 32 characters are rejected as not stable enough to collate
        // onto the user-scope device.
        if (string.IsNullOrEmpty(hwFingerprint) || hwFingerprint.Length < 32)
        {
            return new Result(false, "hardware-fingerprint-missing",
                "Could not derive a stable machine fingerprint.");
        }

        // ── 3. ONE call: pair-by-identity + enrol with machine proof. ──
        var request = new UnattendedEnrolRequest
        {
            HardwareFingerprint = hwFingerprint,
            DeviceName = deviceName ?? Environment.MachineName,
            PublicKeyPem = attestation.PublicKeyPem,
            PublicKeyAlgorithm = "ECDSA-P256",
            KeyStorage = MapKeyStorage(attestation.KeyStorage),
            AttestationMethod = MapAttestMethod(attestation.Method),
            AttestationBlob = attestation.AttestationBlob,
        };

        UnattendedEnrolResponse response;
        try
        {
            response = await api.EnrolUnattendedByDeviceAsync(request);
        }
        catch (Exception ex)
        {
            // Any transport exception is reported as backend-unreachable, including ones unrelated
            // to connectivity.
            return new Result(false, "backend-unreachable", ex.Message);
        }

        // A success response without a token is still a failure, since nothing could be persisted.
        if (!response.Success || string.IsNullOrEmpty(response.DeviceToken))
        {
            // Backend reason is passed through when present; message falls back Error, then
            // Message, then a fixed text.
            return new Result(false, response.Reason ?? "backend-error",
                response.Error ?? response.Message ?? "Enrol rejected.");
        }

        // ── 4. Persist the MACHINE-scope device token. ──
        try
        {
            // Saving under the same key overwrites any previous machine token.
            machineStore.SaveDeviceToken(deviceTokenKey, response.DeviceToken);
        }
        catch (Exception ex)
        {
            return new Result(false, "token-store-failed", ex.Message);
        }

        // Pairing id may be null, which leaves the number empty in the message.
        return new Result(
            Success: true,
            Reason: null,
            Message: $"Enroled (pairing #{response.Pairing?.Id}, " +
                     $"storage {attestation.KeyStorage}).");
    }

    /// <summary>
    /// Unknown storage kinds are reported as dpapi-fallback rather than failing.
    /// </summary>
    private static string MapKeyStorage(AttestKeyStorage s) => s switch
    {
        AttestKeyStorage.Tpm => "tpm",
        AttestKeyStorage.SecureEnclave => "secure-enclave",
        AttestKeyStorage.DpapiFallback => "dpapi-fallback",
        AttestKeyStorage.KeychainFallback => "keychain-fallback",
        _ => "dpapi-fallback",
    };

    /// <summary>
    /// Unknown attestation methods are reported as hardware-key.
    /// </summary>
    private static string MapAttestMethod(AttestMethod m) => m switch
    {
        AttestMethod.WindowsHello => "windows-hello",
        AttestMethod.TouchId => "touch-id",
        AttestMethod.MacOsPin => "macos-pin",
        AttestMethod.HardwareKey => "hardware-key",
        AttestMethod.WindowsTpmMachine => "windows-tpm-machine",
        _ => "hardware-key",
    };

    public sealed record Result(bool Success, string? Reason, string Message);
}
