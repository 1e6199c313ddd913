/*
 * Returns the machine fingerprint from the first of three sources that has one: an in-memory
 * value, the copy stored in TokenPersistence, or the wrapped fingerprint source. A fresh non-empty
 * value is stored and remembered. Machine name and OS description are passed straight to the inner
 * source and never cached.
 */
using SyriVan.Core.Abstractions;
using SyriVan.Core.Auth;

namespace SyriVan.Core.Hardware
{
    /// <summary>
    /// Decorator that caches the inner machine fingerprint in memory and in the
    /// encrypted token persistence.
    /// </summary>
    public sealed class CachedHardwareFingerprint : IHardwareFingerprint
    {
        private const string CacheScope = "hardware-fingerprint";
        private readonly IHardwareFingerprint _inner;
        private readonly TokenPersistence _persistence;
        private string? _memo;

        public CachedHardwareFingerprint(IHardwareFingerprint inner, TokenPersistence persistence)
        {
            _inner = inner;
            _persistence = persistence;
        }

        public string GetMachineFingerprint()
        {
            if (!string.IsNullOrEmpty(_memo)) return _memo;

            var fromDisk = _persistence.Load(CacheScope);
            if (!string.IsNullOrEmpty(fromDisk))
            {
                _memo = fromDisk!;
                return fromDisk!;
            }

            // An empty or null result is returned but not cached, so the inner source is asked
            // again on the next call.
            var fresh = _inner.GetMachineFingerprint();
            if (!string.IsNullOrEmpty(fresh))
            {
                // A failed save is ignored. The value is still remembered for this instance, so
                // only the next process recomputes it.
                try { _persistence.Save(CacheScope, fresh, rememberMe: true); } catch { }
                _memo = fresh;
            }
            return fresh;
        }

        public string GetMachineName() => _inner.GetMachineName();
        public string GetOsDescription() => _inner.GetOsDescription();
    }
}
