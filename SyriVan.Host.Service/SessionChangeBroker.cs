using System;
using SyriVan.HostSupervision;

namespace SyriVan.Host.Service
{
    /// <summary>
    /// Fans a Windows session-change notification out to in-process subscribers.
    /// Deliberately free of listener/actuation references: publishing only notifies.
    /// </summary>
    internal sealed class SessionChangeBroker
    {
        /// <summary>
        /// Raised once per published session change with its kind and the affected session id.
        /// </summary>
        public event Action<SessionChangeKind, uint>? Changed;

        /// <summary>
        /// Publish a session event to all subscribers.
        /// </summary>
        public void Raise(SessionChangeKind kind, uint sessionId)
        {
            foreach (var handler in Changed?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    ((Action<SessionChangeKind, uint>)handler)(kind, sessionId);
                }
                catch
                {
                    // Swallowed by design: a faulting subscriber must not break the notification path
                    // nor keep the change from the subscribers after it.
                }
            }
        }
    }
}
