/*
 * Numeric codes for JSON-RPC 2.0 error replies: the spec's reserved values, plus one
 * server-defined code for rejecting unauthorized calls.
 */
using System.Text.Json;

namespace SyriVan.Core.Ipc;

/// <summary>
/// JSON-RPC 2.0 错误码常量。
/// </summary>
public static class JsonRpcErrorCodes
{
    public const int ParseError = -32700;
    public const int InvalidRequest = -32600;
    public const int MethodNotFound = -32601;
    public const int InvalidParams = -32602;
    public const int InternalError = -32603;

    // Server-defined range
    public const int Unauthorized = -32000;
}
