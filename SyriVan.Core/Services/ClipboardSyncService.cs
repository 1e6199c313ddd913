using System.Security.Cryptography;
using System.Text;
using SyriVan.Core.Abstractions;
using SyriVan.Shared.Messages;

namespace SyriVan.Core.Services;

/// <summary>
/// Keeps the text clipboard in sync over the wire:
///   local → remote: the local clipboard is polled and each new text is sent
///                   as a ClipboardEventMessage
///   remote → local: received ClipboardEventMessages are written to the local
///                   clipboard, with echo suppression so they are not sent back.
/// Text-only wire format (OriginId/Timestamp/Text/ContentHash).
/// </summary>
public sealed class ClipboardSyncService : IDisposable
{
    private const int PollIntervalMs = 500;
    private const int DedupWindowSeconds = 5;
    /// <summary>Hard cap on text payloads accepted on the wire (applies to both
    /// sent and received events).</summary>
    private const int MaxTextBytes = 1_048_576;

    private readonly IClipboardProvider _provider;
    private readonly Action<ClipboardEventMessage> _sendOverWire;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _cts = new();
    private readonly Dictionary<string, DateTime> _recentlyApplied = new();
    private readonly object _appliedLock = new();

    private Task? _loop;
    private bool _disposed;
    private string? _lastSeenHash;    // hash of the newest clipboard content seen or applied

    public string OriginId { get; }
    /// <summary>Mirrors the platform clipboard-sync toggle; when false, received
    /// events are dropped and no local events are sent.</summary>
    public bool Enabled { get; set; } = true;

    public ClipboardSyncService(
        IClipboardProvider provider,
        Action<ClipboardEventMessage> sendOverWire,
        Action<string> log)
    {
        _provider = provider;
        _sendOverWire = sendOverWire;
        _log = log;
        // OriginId is new for each instance, so events from this instance are recognised as echoes
        // only by this same instance.
        OriginId = Guid.NewGuid().ToString("N");
        _provider.OnLog += _log;
    }

    public void Start()
    {
        if (_loop != null) return;
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>Called by AgentRuntime when a ClipboardEventMessage arrives.
    /// Replaces the local clipboard with the remote text.</summary>
    public void HandleRemoteEvent(ClipboardEventMessage? message)
    {
        if (!Enabled || message == null) return;
        if (message.Text == null) return;
        // The cap counts UTF-8 bytes, not characters. For example, 600,000 two-byte characters
        // make 1,200,000 B and are dropped.
        int byteLen = Encoding.UTF8.GetByteCount(message.Text);
        if (byteLen > MaxTextBytes)
        {
            _log.Invoke($"[clipboard] remote event dropped: payload {byteLen} B exceeds {MaxTextBytes} B cap");
            return;
        }
        // Echo suppression: the event originated on our own machine.
        if (!string.IsNullOrEmpty(message.OriginId) && message.OriginId == OriginId) return;

        // Age sanity: tolerate fairly large clock skew across hosts.
        long ageSec = (DateTime.UtcNow.Ticks - message.Timestamp) / TimeSpan.TicksPerSecond;
        // Age is truncated to whole seconds, so an event 30.9 s old counts as 30 and is kept. A
        // negative age means the sender's clock is ahead.
        if (Math.Abs(ageSec) > 30)
        {
            _log.Invoke($"[clipboard] remote event dropped: age={ageSec}s out of tolerance");
            return;
        }

        try
        {
            // Remember we apply this content before writing it, so a local poll that reads it
            // right after the write doesn't echo it back. A failed write forgets it again.
            lock (_appliedLock)
            {
                _recentlyApplied[message.ContentHash ?? ""] = DateTime.UtcNow.AddSeconds(DedupWindowSeconds);
                PruneExpiredLocked();
            }
            if (_provider.Write(message.Text))
            {
                // Setting this to the remote ContentHash makes the next poll stop at the hash
                // comparison. That only works when the sender hashes the same way ComputeHash does
                // (SHA-256 of UTF-8, lowercase hex).
                _lastSeenHash = message.ContentHash;
                _log.Invoke($"[clipboard] applied remote event ({byteLen} B, hash={Trunc(message.ContentHash)})");
            }
            else lock (_appliedLock) _recentlyApplied.Remove(message.ContentHash ?? "");
        }
        catch (Exception ex)
        {
            _log.Invoke("[clipboard] applying remote event failed: " + ex.Message);
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Clipboard can be locked briefly when other apps just wrote — first poll
        // shortly after connect to capture any startup state.
        try { await Task.Delay(2000, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (Enabled)
                {
                    PollOnce();
                }
            }
            catch (Exception ex)
            {
                _log.Invoke("[clipboard] poll loop threw: " + ex.Message);
            }
            try { await Task.Delay(PollIntervalMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Reads the local clipboard once and sends its text when it
    /// changed and was not just applied from a remote event.</summary>
    private void PollOnce()
    {
        string text = _provider.Read();
        // An empty clipboard is never sent and leaves the last-seen hash unchanged.
        if (string.IsNullOrEmpty(text)) return;
        int byteLen = Encoding.UTF8.GetByteCount(text);
        if (byteLen > MaxTextBytes)
        {
            // Log once per oversized content, not on every poll.
            string oversizedHash = ComputeHash(text);
            // The oversized hash is stored as last seen, so the same oversized text logs only
            // once. Any later change still gets through.
            if (oversizedHash != _lastSeenHash)
            {
                _log.Invoke($"[clipboard] local clipboard {byteLen} B exceeds {MaxTextBytes} B cap — not syncing");
                _lastSeenHash = oversizedHash;
            }
            return;
        }

        string hash = ComputeHash(text);
        if (hash == _lastSeenHash) return;

        bool recentlyApplied;
        lock (_appliedLock)
        {
            // Expired entries are pruned first. An entry suppresses echoes for 5 s, about ten
            // polls at 500 ms.
            PruneExpiredLocked();
            recentlyApplied = _recentlyApplied.ContainsKey(hash);
        }
        if (recentlyApplied)
        {
            // Content came from a remote event — don't echo it back.
            _lastSeenHash = hash;
            return;
        }

        // This is set before sending, so a failed send is not retried on the next poll. The text
        // goes out again only after the clipboard changes.
        _lastSeenHash = hash;
        var evt = new ClipboardEventMessage
        {
            OriginId = OriginId,
            Timestamp = DateTime.UtcNow.Ticks,
            Text = text,
            ContentHash = hash,
        };
        try
        {
            _sendOverWire(evt);
            _log.Invoke($"[clipboard] sent local event ({byteLen} B, hash={Trunc(hash)})");
        }
        catch (Exception ex)
        {
            _log.Invoke("[clipboard] send failed: " + ex.Message);
        }
    }

    private static string ComputeHash(string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        byte[] hash = SHA256.HashData(bytes);
        // Produces 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string Trunc(string? s)
        => string.IsNullOrEmpty(s) ? "" : (s.Length > 8 ? s[..8] : s);

    /// <summary>
    /// The caller must hold _appliedLock.
    /// </summary>
    private void PruneExpiredLocked()
    {
        DateTime now = DateTime.UtcNow;
        var dead = _recentlyApplied.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList();
        foreach (string k in dead) _recentlyApplied.Remove(k);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _provider.OnLog -= _log;
        try { _cts.Cancel(); } catch { }
        // Waits at most 2 s. Cancellation ends the pending delay, so the loop normally exits
        // within one poll.
        try { _loop?.Wait(2000); } catch { }
        _cts.Dispose();
    }
}
