using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SyriVan.Core.Ipc;

/// <summary>
/// IPC 角色。
/// </summary>
public enum DaemonRole
{
    Host,
    Client,
}

/// <summary>
/// JSON-RPC 2.0 handler delegate — handles one method.
/// </summary>
public delegate Task<System.Text.Json.JsonElement> RpcHandler(
    JsonElement? @params,
    CancellationToken ct);
