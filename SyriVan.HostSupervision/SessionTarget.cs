/*
 * Pairs a session ID with a desktop, using 0xFFFFFFFF to mean no session.
 */
namespace SyriVan.HostSupervision;

public readonly record struct SessionTarget(uint SessionId, AgentDesktop Desktop)
{
    public const uint NoSession = 0xFFFFFFFF;
    public bool HasSession => SessionId != NoSession;
}
