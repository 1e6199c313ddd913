/*
 * Declares Tmds.DBus proxies for the desktop portal's ScreenCast interface and its Request
 * objects. Each ScreenCast call except OpenPipeWireRemoteAsync returns a request object path, and
 * its outcome arrives later as a Response signal watched through IPortalRequest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Tmds.DBus;

namespace SyriVan.Platform.Linux.Capture.Portal {
  [DBusInterface("org.freedesktop.portal.Request")]
  public interface IPortalRequest : IDBusObject {
    Task<IDisposable> WatchResponseAsync(Action<(uint response, IDictionary<string, object> results)> handler,
                                         Action<Exception> onError = null);
  }

  [DBusInterface("org.freedesktop.portal.ScreenCast")]
  public interface IScreenCastPortal : IDBusObject {
    Task<ObjectPath> CreateSessionAsync(IDictionary<string, object> options);
    Task<ObjectPath> SelectSourcesAsync(ObjectPath sessionHandle, IDictionary<string, object> options);
    Task<ObjectPath> StartAsync(ObjectPath sessionHandle, string parentWindow, IDictionary<string, object> options);
    /// <summary>
    /// Yields the PipeWire socket descriptor for a session that has already been started.
    /// </summary>
    Task<CloseSafeHandle> OpenPipeWireRemoteAsync(ObjectPath sessionHandle, IDictionary<string, object> options);
  }
}
