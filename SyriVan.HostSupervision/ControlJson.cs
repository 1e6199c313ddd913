using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyriVan.HostSupervision;

/// <summary>Shared serialization options for the control frames (camelCase; unknown fields tolerated).</summary>
internal static class ControlJson
{
    /// <summary>
    /// Null properties are omitted when writing, so optional fields such as Error are absent rather
    /// than null.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
