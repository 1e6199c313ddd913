/*
 * Answers 'hosts.list' by starting two backend lookups at once, one for pinned hosts and one for
 * unattended pairings, and waiting on each for up to twelve seconds. Whatever arrives is merged
 * into one flat list of anonymous row objects. Pinned hosts keep their positive id. Active
 * pairings get the negated id plus ownership fields, and inactive pairings are dropped. Rows are
 * sorted online first, then by name. A source that times out or throws is logged to the console
 * and counts as failed.
 */
using System.Net.Http;
using System.Text.Json;
using SyriVan.Core.Ipc;
using SyriVan.Shared.Models;
using SyriVan.Shared.Services;

namespace SyriVan.Client.Daemon;

/// <summary>
/// 'hosts.list' — lädt angepinnte Geräte
/// (<see cref="SyriVanApiClient.GetHostsAsync"/>) UND unbeaufsichtigte
/// Pairings (<see cref="SyriVanApiClient.GetUnattendedPairingsAsync"/>)
/// parallel, führt beide Listen zusammen (nur aktive Pairings), sortiert
/// Online-Geräte nach oben und gibt eine vereinheitlichte Liste zurück.
/// Negative IDs markieren Einträge aus der unbeaufsichtigten Quelle.
/// </summary>
public sealed class HostsRpc
{
    private readonly SyriVanApiClient _api;

    public HostsRpc(SyriVanApiClient api)
    {
        _api = api;
    }

    public void Register(LoopbackWsServer server)
    {
        server.Register("hosts.list", ListAsync);
    }

    private async Task<JsonElement> ListAsync(JsonElement? _, CancellationToken ct)
    {
        try
        {
            // Both calls start before either is awaited, so they run concurrently.
            var attendedTask = _api.GetHostsAsync();
            var unattendedTask = _api.GetUnattendedPairingsAsync();
            // hosts.list soll sich nie blockieren, selbst bei haengendem
            // Backend. Partial success: was rechtzeitig da ist, wird gemergt;
            // bei Timeout/Fehler zaehlt die jeweilige Quelle als fehlgeschlagen.
            var perCall = TimeSpan.FromSeconds(12);
            HostsListResponse attended;
            UnattendedPairingsListResponse unattended;
            // WaitAsync stops waiting after perCall or on cancellation but does not cancel the
            // request itself. The catch treats timeouts, cancellation of ct and backend errors
            // alike as Success=false.
            try { attended = await attendedTask.WaitAsync(perCall, ct); }
            catch (Exception exWait)
            {
                Console.WriteLine("[hosts] attended list slow/failed: " + exWait.GetType().Name);
                attended = new HostsListResponse { Success = false };
            }
            // The second wait starts only after the first ends, so the worst case is about 24
            // seconds in total.
            try { unattended = await unattendedTask.WaitAsync(perCall, ct); }
            catch (Exception exWait)
            {
                Console.WriteLine("[hosts] unattended list slow/failed: " + exWait.GetType().Name);
                unattended = new UnattendedPairingsListResponse { Success = false };
            }

            var rows = new List<object>();
            // The display name falls back from DeviceName to Hostname, then to a fixed
            // placeholder.
            if (attended.Success && attended.Hosts is not null)
            {
                foreach (var host in attended.Hosts)
                {
                    rows.Add(new
                    {
                        id = host.Id, // positiv = angepinnter Host
                        deviceId = host.DeviceId,
                        deviceName = !string.IsNullOrEmpty(host.DeviceName)
                            ? host.DeviceName
                            : (host.Hostname ?? "Unbenanntes Gerät"),
                        isOnline = host.IsOnline,
                        lastSeenAt = host.LastSeenAt,
                        osVersion = host.OsVersion,
                        isUnattended = false,
                        folderId = host.FolderId,
                        colorTag = host.ColorTag,
                        isFavorite = host.IsFavorite,
                    });
                }
            }

            if (unattended.Success && unattended.Pairings is not null)
            {
                foreach (var p in unattended.Pairings)
                {
                    // Inactive pairings are skipped entirely and never appear in the result.
                    if (!p.IsActive) continue;

                    // The negated id keeps pairing rows apart from pinned rows in the same list;
                    // for example, pairing 7 becomes -7. pairingStatus defaults to 'active' when
                    // the backend sends none.
                    rows.Add(new
                    {
                        id = -p.Id, // negativ = unbeaufsichtigtes Pairing
                        deviceId = (string?)null,
                        deviceName = p.DeviceName ?? "Unbenanntes Gerät",
                        isOnline = (bool?)p.IsOnline,
                        lastSeenAt = p.LastSeenAt,
                        osVersion = (string?)null,
                        isUnattended = true,
                        folderId = p.FolderId,
                        colorTag = p.ColorTag,
                        isFavorite = p.IsFavorite,
                        isPrivate = p.IsPrivate,
                        isOwner = p.IsOwner,
                        organizationId = p.OrganizationId,
                        enrolledByName = p.EnrolledByName,
                        enrolledByEmail = p.EnrolledByEmail,
                        createdAt = p.CreatedAt,
                        pairingStatus = p.PairingStatus ?? "active",
                    });
                }
            }

            // Online zuerst, dann alphabetisch (ohne Gross-/Kleinschreibung)
            rows.Sort((a, b) =>
            {
                // The rows are anonymous types of two different shapes, so the comparer reads
                // properties by reflection. A null isOnline counts as offline.
                var aOnline = (bool?)a.GetType().GetProperty("isOnline")?.GetValue(a) ?? false;
                var bOnline = (bool?)b.GetType().GetProperty("isOnline")?.GetValue(b) ?? false;
                if (aOnline != bOnline) return aOnline ? -1 : 1;
                var aName = (string?)a.GetType().GetProperty("deviceName")?.GetValue(a) ?? "";
                var bName = (string?)b.GetType().GetProperty("deviceName")?.GetValue(b) ?? "";
                // The comparison is ordinal and case-insensitive, not culture-aware. A null name
                // sorts as the empty string, ahead of every other name.
                return string.Compare(aName, bName, StringComparison.OrdinalIgnoreCase);
            });

            // ok is true if either source succeeded, even when the list is empty. Both failing
            // gives ok=false with an empty hosts array.
            return JsonSerializer.SerializeToElement(new
            {
                ok = attended.Success || unattended.Success,
                hosts = rows,
            });
        }
        catch (HttpRequestException ex)
        {
            // The inner catches absorb failures that happen while waiting. These handlers cover
            // exceptions thrown when the calls are started or during merging; other exception
            // types propagate.
            return JsonSerializer.SerializeToElement(new
            {
                ok = false,
                message = $"Backend nicht erreichbar: {ex.Message}",
            });
        }
        catch (InvalidOperationException ex)
        {
            return JsonSerializer.SerializeToElement(new
            {
                ok = false,
                message = ex.Message,
            });
        }
    }
}
