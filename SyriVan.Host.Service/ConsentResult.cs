namespace SyriVan.Host.Service;

/// <summary>
/// How a consent request ended; each value names one way it can end.
/// </summary>
internal enum ConsentResult
{
    Yes,
    No,
    TimedOut,
    NoSession,
    Failed,
}
