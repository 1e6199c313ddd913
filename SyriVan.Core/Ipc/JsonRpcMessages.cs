using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriVan.Core.Ipc;

/// <summary>
/// One JSON-RPC 2.0 call. A request without an id is a notification and gets no response.
/// </summary>
public sealed class JsonRpcRequest
{
    [JsonPropertyName("method")]
    public string? Method { get; set; }

    [JsonPropertyName("params")]
    public JsonElement? Params { get; set; }

    /// <summary>Number or string, echoed back unchanged in the response.</summary>
    [JsonPropertyName("id")]
    public JsonElement? Id { get; set; }
}

/// <summary>
/// JSON-RPC 2.0 response: carries either result or error, and always the id (null when the
/// request could not be read).
/// </summary>
public sealed class JsonRpcResponse
{
    [JsonPropertyName("jsonrpc")]
    public string JsonRpc => "2.0";

    [JsonPropertyName("id")]
    public JsonElement? Id { get; init; }

    [JsonPropertyName("result")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonElement? Result { get; init; }

    [JsonPropertyName("error")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonRpcError? Error { get; init; }

    public static JsonRpcResponse Ok(JsonElement? id, JsonElement result) => new() { Id = id, Result = result };

    public static JsonRpcResponse Fail(JsonElement? id, int code, string message) =>
        new() { Id = id, Error = new JsonRpcError(code, message) };
}

public sealed record JsonRpcError(
    [property: JsonPropertyName("code")] int Code,
    [property: JsonPropertyName("message")] string Message);
