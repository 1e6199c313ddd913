namespace SyriVan.Core.Abstractions;

/// <summary>
/// What an <see cref="IUnattendedAttestor"/> produced: on Succeeded, the public half of the key it holds and how
/// it is held; otherwise the reason in ErrorMessage.
/// </summary>
public sealed record AttestResult
{
    public AttestOutcome Outcome { get; init; }
    public string? PublicKeyPem { get; init; }
    public string? AttestationBlob { get; init; }
    public string? ErrorMessage { get; init; }
    public AttestKeyStorage KeyStorage { get; init; }
    public AttestMethod Method { get; init; }
}

/// <summary>One output a <see cref="ITileFrameSource"/> can capture.</summary>
public sealed record MonitorDescriptor(int Index, string Name, int Width, int Height, bool IsPrimary);
