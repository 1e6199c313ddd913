namespace SyriVan.HostSupervision;

/// <summary>
/// The outcome of one host↔agent link supervision attempt, classified so the caller can decide
/// "healthy" (a clean stop) versus "this attempt failed, retry with backoff" without
/// matching on exception message strings.
/// </summary>
public sealed record AgentLinkResult(AgentLinkOutcome Outcome, string? Detail = null)
{
    /// <summary>Clean stop — the healthy exit.</summary>
    public static readonly AgentLinkResult Stopped = new(AgentLinkOutcome.Stopped);

    /// <summary>The bounded accept timeout fired.</summary>
    public static AgentLinkResult AcceptTimedOut(string? detail = null) =>
        new(AgentLinkOutcome.AcceptTimeout, detail);

    /// <summary>The launched agent process exited before it connected — surfaced distinctly, never success.</summary>
    public static AgentLinkResult Failed(string detail) =>
        new(AgentLinkOutcome.ConnectFailed, detail);

    /// <summary>
    /// The link dropped mid-session. Distinct from <see cref="AcceptTimedOut"/> so the caller can
    /// surface the abnormal session end instead of framing it as a launch/accept failure.
    /// </summary>
    public static AgentLinkResult Drop(string detail) =>
        new(AgentLinkOutcome.Dropped, detail);

    /// <summary>True when this attempt ended because the host genuinely stopped (reset the backoff).</summary>
    public bool IsHealthyExit => Outcome == AgentLinkOutcome.Stopped;
}
