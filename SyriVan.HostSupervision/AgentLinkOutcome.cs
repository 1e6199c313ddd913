namespace SyriVan.HostSupervision;

/// <summary>
/// Classifies how one host↔agent link attempt / session ended. Lets the restart policy decide
/// "this run was healthy" (<see cref="Stopped"/>) versus "back off and retry".
/// </summary>
public enum AgentLinkOutcome
{
    /// <summary>The link was stopped cleanly — the healthy exit.</summary>
    Stopped,

    /// <summary>No agent connected within the bounded wait.</summary>
    AcceptTimeout,

    /// <summary>
    /// A launched agent process died on startup before it connected — a startup failure distinct
    /// from <see cref="AcceptTimeout"/>, never reported as success.
    /// </summary>
    ConnectFailed,

    /// <summary>A live session was torn down abnormally.</summary>
    Dropped,
}
