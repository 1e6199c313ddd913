using System.Text.Json;

namespace SyriVan.HostSupervision;

/// <summary>Envelope commands accepted on the inbound service pipe (§4.1).</summary>
public sealed record ServiceCommand(string Cmd, JsonElement? Args);
