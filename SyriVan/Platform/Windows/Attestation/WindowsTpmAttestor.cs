using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SyriVan.Core.Abstractions;
using SyriVan.Core.Auth;
using SyriVan.Platform.Windows.Storage;

namespace SyriVan.Platform.Windows.Attestation;

/// <summary>
/// Windows unattended attestor: a persisted, non-exportable P-256 key in the Microsoft Platform
/// Crypto Provider (TPM), in the machine key store when machine-wide (the SYSTEM service's
/// identity) and in the user's otherwise. Where the TPM cannot hold the key, a software P-256 key
/// sealed by DPAPI takes its place and KeyStorage says so.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsTpmAttestor : IUnattendedAttestor
{
    private const string KeyName = "SyriVan-Unattended-Attest-v1";
    /// <summary>Device-token-store key under which the DPAPI fallback keeps its private key.</summary>
    private const string FallbackKeyKey = "unattended-attest-key";

    private readonly bool _machineWide;

    public WindowsTpmAttestor(bool machineWide)
    {
        _machineWide = machineWide;
    }

    /// <summary>
    /// Opens or creates the key and returns its public half. The same key comes back on every
    /// call, so a later enrolment presents the identity an earlier one registered.
    /// </summary>
    public Task<AttestResult> AttestAsync(string reasonForUser, CancellationToken ct = default) =>
        Task.Run(Attest, ct);

    private AttestResult Attest()
    {
        var method = _machineWide ? AttestMethod.WindowsTpmMachine : AttestMethod.HardwareKey;
        string publicKeyPem;
        AttestKeyStorage storage;
        try
        {
            publicKeyPem = TpmPublicKeyPem();
            storage = AttestKeyStorage.Tpm;
        }
        catch (Exception tpmEx)
        {
            try
            {
                publicKeyPem = FallbackPublicKeyPem();
                storage = AttestKeyStorage.DpapiFallback;
            }
            catch (Exception ex)
            {
                return new AttestResult
                {
                    Outcome = AttestOutcome.HardwareKeyStoreFailed,
                    ErrorMessage = $"TPM: {tpmEx.Message}; DPAPI: {ex.Message}",
                    Method = method,
                };
            }
        }
        return new AttestResult
        {
            Outcome = AttestOutcome.Succeeded,
            PublicKeyPem = publicKeyPem,
            KeyStorage = storage,
            Method = method,
        };
    }

    private string TpmPublicKeyPem()
    {
        var provider = CngProvider.MicrosoftPlatformCryptoProvider;
        var openOptions = _machineWide ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;
        using var key = CngKey.Exists(KeyName, provider, openOptions)
            ? CngKey.Open(KeyName, provider, openOptions)
            : CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters
            {
                Provider = provider,
                KeyUsage = CngKeyUsages.Signing,
                ExportPolicy = CngExportPolicies.None,
                KeyCreationOptions = _machineWide ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None,
            });
        using var ecdsa = new ECDsaCng(key);
        return ecdsa.ExportSubjectPublicKeyInfoPem();
    }

    /// <summary>
    /// The software key lives as PKCS#8 PEM in a DPAPI store: LocalMachine scope under the
    /// service's token folder when machine-wide, the user's own store otherwise.
    /// </summary>
    private string FallbackPublicKeyPem()
    {
        IDeviceTokenStore store = _machineWide
            ? new MachineDeviceTokenStore(new MachineDpapiTokenStore())
            : new DpapiDeviceTokenStore();
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var stored = store.LoadDeviceToken(FallbackKeyKey);
        if (stored is not null)
            ecdsa.ImportFromPem(stored);
        else
            store.SaveDeviceToken(FallbackKeyKey, ecdsa.ExportPkcs8PrivateKeyPem());
        return ecdsa.ExportSubjectPublicKeyInfoPem();
    }
}
