/*
 * Positional record pairing a required type string with optional nonce, pid, error and token
 * values, each defaulting to null.
 */
using System;

namespace SyriVan.HostSupervision
{
    public sealed record ControlMessage(
        string Type,
        string? Nonce = null,
        int? Pid = null,
        string? Error = null,
        string? Token = null);
}
