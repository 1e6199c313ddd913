using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyriVan.Core.Ipc;

namespace SyriVan.Host.Service;

/// <summary>
/// Self-update of the SERVICE: reads the release feed manifest, downloads a newer installer,
/// verifies its Authenticode signature and publisher, and runs it in /S form, so LocalSystem
/// installs without UAC and without a user.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class ServiceUpdater
{
    private const string ExpectedPublisher = "elnezo multimedia gmbh";

    /// <summary>
    /// Manifest of the feed. Override via SYRIVAN_SERVICE_UPDATE_FEED.
    /// </summary>
    private static readonly string FeedUrl =
        Environment.GetEnvironmentVariable("SYRIVAN_SERVICE_UPDATE_FEED")
            ?? "https://updates.example/storage/releases/host/tauri/windows-x86_64/latest.json";

    private readonly Action<string> _log;
    private readonly HttpClient _http;
    private string? _attemptedVersion;

    public ServiceUpdater(Action<string> log)
    {
        _log = log;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("SyriVanHostService-Updater");
    }

    /// <summary>
    /// One check + (if newer) download + verify + silent install.
    /// Never throws except on cancellation — updating is never allowed to disturb the service.
    /// </summary>
    public async Task CheckAndApplyAsync(CancellationToken ct)
    {
        try
        {
            var current = CurrentVersion();
            var manifest = await _http.GetStringAsync(FeedUrl, ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(manifest);

            // Tauri manifest shape:
            // { "version": "0.5.46", "platforms": { "windows-x86_64": { "url": "…/…_setup.exe", "signature": "…" } } }
            var feedVersion = doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
            var url = doc.RootElement.TryGetProperty("platforms", out var platforms)
                      && platforms.TryGetProperty("windows-x86_64", out var win)
                      && win.TryGetProperty("url", out var u)
                ? u.GetString()
                : null;

            if (string.IsNullOrWhiteSpace(feedVersion) || string.IsNullOrWhiteSpace(url))
            {
                _log($"check: manifest missing version/url — skipping");
                return;
            }

            if (!IsNewer(feedVersion, current))
            {
                _log($"check: up-to-date (service {current}, feed {feedVersion})");
                return;
            }

            if (_attemptedVersion == feedVersion)
            {
                _log("check: " + feedVersion + " already attempted this run — skipping (install did not take?)");
                return;
            }
            _log($"check: update AVAILABLE {current} -> {feedVersion} — downloading");

            // Staged in the service account's own temp folder (LocalSystem: SystemTemp), under a new
            // name, so no other user can have made the folder or reach the installer before it runs.
            var stagingDir = Path.Combine(Path.GetTempPath(), "SyriVan-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDir);
            // The file name takes the parsed version, so the manifest's text cannot lead out of the folder.
            var installer = Path.Combine(stagingDir, $"SyriVanHost_{Trim(feedVersion)}_setup.exe");

            await DownloadAsync(url, installer, ct).ConfigureAwait(false);
            _log($"download: {new FileInfo(installer).Length} bytes -> {installer}");

            if (!VerifyInstaller(installer, out var sigReason))
            {
                _log($"SIGNATURE CHECK FAILED: {sigReason} — refusing to run, deleting download");
                TryDelete(installer);
                return;
            }
            _log("signature OK — Authenticode valid, publisher 'elnezo multimedia gmbh'");

            _attemptedVersion = feedVersion;

            // Dry run: everything up to the verified installer, but no launch.
            var dryRun = Environment.GetEnvironmentVariable("SYRIVAN_SERVICE_UPDATE_DRYRUN");
            if (string.Equals(dryRun, "1", StringComparison.Ordinal) ||
                string.Equals(dryRun, "true", StringComparison.OrdinalIgnoreCase))
            {
                _log($"DRY-RUN: verified {feedVersion} installer ready at {installer} — NOT launching (SYRIVAN_SERVICE_UPDATE_DRYRUN)");
                return;
            }

            _log("launching installer /S (LocalSystem, no UAC) — service will stop, update and restart");
            Process.Start(new ProcessStartInfo
            {
                FileName = installer,
                Arguments = "/S",
                UseShellExecute = false,
                CreateNoWindow = true
            })?.Dispose();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log($"check failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private async Task DownloadAsync(string url, string dest, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        await using var fs = File.Create(dest);
        await resp.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
    }

    private static string CurrentVersion()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    private static bool IsNewer(string feed, string current)
    {
        return Version.TryParse(Trim(feed), out var f)
               && Version.TryParse(Trim(current), out var c)
               && f > c;
    }

    /// <summary>Drops build metadata (+…) and a pre-release suffix (-…).</summary>
    private static string Trim(string v)
    {
        var plus = v.IndexOf('+');
        if (plus >= 0)
            v = v.Substring(0, plus);
        var dash = v.IndexOf('-');
        if (dash >= 0)
            v = v.Substring(0, dash);
        return v.Trim();
    }

    private bool VerifyInstaller(string path, out string reason)
    {
        var result = WinTrust.VerifyEmbeddedSignature(path);
        if (result != 0)
        {
            reason = $"WinVerifyTrust failed (0x{result:X8}) — untrusted, unsigned or tampered";
            return false;
        }

        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            // The signer's common name must be the publisher itself, not merely contain it somewhere.
            if (!string.Equals(cert.GetNameInfo(X509NameType.SimpleName, false), ExpectedPublisher, StringComparison.OrdinalIgnoreCase))
            {
                reason = "unexpected publisher: " + cert.Subject;
                return false;
            }
        }
        catch (Exception ex)
        {
            reason = "certificate read failed: " + ex.Message;
            return false;
        }

        reason = "ok";
        return true;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
