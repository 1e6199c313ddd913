using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SyriVan.Shared.Messages;

namespace SyriVan.Core.Services;

/// <summary>
/// Per-file chunked transfer playing both roles:
///
///  SENDER side:
///    <see cref="SendFile"/> kicks off an async task that streams the
///    local file in 256 KiB chunks without waiting for per-chunk ACKs.
///    Cancellation rides on the per-transfer CTS.
///
///  RECEIVER side:
///    <see cref="HandleStart"/> opens a temp file in the work dir
///    plus an <see cref="IncrementalHash"/> for SHA-256 verification.
///    <see cref="HandleChunk"/> appends to the temp file and feeds the
///    hash; on the last chunk it finalises: flush, dispose, compare hash,
///    move to <c>%UserProfile%\Downloads\&lt;file&gt;</c> with conflict
///    resolution (or to the drop staging folder when the sender gave a
///    drop target). <see cref="HandleCancel"/> drops the temp file and
///    aborts the stream.
///
/// Caller (CoreHost) supplies delegates to publish each message and
/// route inbound messages here; the service is transport-agnostic.
/// </summary>
public sealed class FileTransferService : IDisposable
{
    private readonly Action<string?, FileTransferStartMessage> _sendStart;
    private readonly Action<string?, FileTransferChunkMessage> _sendChunk;
    private readonly Action<string?, FileTransferCompleteMessage> _sendComplete;
    private readonly Action<string?, FileTransferCancelMessage> _sendCancel;

    private readonly ConcurrentDictionary<string, ReceiverState> _receivers = new();
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _senders = new();
    // Per-transfer session tag so cancel/progress can target the right
    // peer in multi-controller fan-out. Null means "broadcast" (host-to-EP).
    private readonly ConcurrentDictionary<string, string?> _senderTags = new();
    private readonly string? _dropStagingRoot;

    public string OriginId { get; }
    public string ReceiveDir { get; set; }
    public string WorkDir { get; }
    public bool Enabled { get; set; } = true;
    public long MaxFileBytes { get; set; } = 10L * 1024 * 1024 * 1024; // 10 GiB
    public int ChunkSize { get; set; } = 256 * 1024;

    public event Action<FileTransferProgress>? OnProgress;
    private readonly Action<string> _log;

    public FileTransferService(
        Action<string?, FileTransferStartMessage> sendStart,
        Action<string?, FileTransferChunkMessage> sendChunk,
        Action<string?, FileTransferCompleteMessage> sendComplete,
        Action<string?, FileTransferCancelMessage> sendCancel,
        Action<string> log,
        string? receiveDir = null,
        string? dropStagingRoot = null)
    {
        _sendStart = sendStart;
        _sendChunk = sendChunk;
        _sendComplete = sendComplete;
        _sendCancel = sendCancel;
        _log = log;
        OriginId = Guid.NewGuid().ToString("N");
        _dropStagingRoot = dropStagingRoot;

        // ReceiveDir defaults to %UserProfile%\Downloads. Caller may
        // override (e.g. EP runs under SYSTEM and must publish to the
        // console user's profile instead).
        var downloadsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Downloads");
        ReceiveDir = receiveDir ?? downloadsDir;

        WorkDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SyriVan", "file-transfers");
        try { Directory.CreateDirectory(WorkDir); } catch { /* best-effort */ }
        try { Directory.CreateDirectory(ReceiveDir); } catch { /* may not have permission */ }
    }

    public string? GetSessionTag(string transferId)
    {
        if (_senderTags.TryGetValue(transferId, out var t)) return t;
        if (_receivers.TryGetValue(transferId, out var r)) return r.SessionTag;
        return null;
    }

    // ------------------------------------------------------------------
    //  Sender side
    // ------------------------------------------------------------------

    /// <param name="sessionTag">
    /// Optional fan-out target. When non-null, all OUTBOUND messages from
    /// this transfer (start, chunk, complete, cancel) are routed by
    /// CoreHost to that session only. When null, the host's own
    /// _onMessage broadcasts to every connected EP.
    ///
    /// Multi-controller host scenario: each tray UI sends a local
    /// user_files_dropped with its own session tag, so we never end up
    /// pushing one file to every controller in the bus accidentally.
    /// EP-side drops pass null (every controller desires every file).
    /// </param>
    /// <param name="dropTargetX">Drop position X on the receiver, or -1 for none.</param>
    /// <param name="dropTargetY">Drop position Y on the receiver, or -1 for none.</param>
    public string? SendFile(string localPath, string? sessionTag = null, string? overrideFileName = null,
                            int dropTargetX = -1, int dropTargetY = -1)
    {
        if (!Enabled) { _log("[file-xfer] send refused: feature disabled"); return null; }
        if (!File.Exists(localPath)) { _log($"[file-xfer] send refused: file not found '{localPath}'"); return null; }
        var info = new FileInfo(localPath);
        if (info.Length > MaxFileBytes)
        {
            _log($"[file-xfer] send refused: file size {info.Length} exceeds cap {MaxFileBytes}");
            return null;
        }
        var transferId = Guid.NewGuid().ToString("N");
        var fileName = SanitizeFileName(overrideFileName ?? info.Name);
        var cts = new CancellationTokenSource();
        _senders[transferId] = cts;
        _senderTags[transferId] = sessionTag;

        _ = Task.Run(() => SendLoopAsync(transferId, localPath, fileName, info.Length, cts.Token, sessionTag,
                                         dropTargetX, dropTargetY));
        return transferId;
    }

    private async Task SendLoopAsync(string transferId, string localPath, string fileName, long size,
                                     CancellationToken ct, string? sessionTag,
                                     int dropTargetX = -1, int dropTargetY = -1)
    {
        try
        {
            // Pre-hash the whole file so the receiver can verify completion.
            string hashHex;
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(localPath))
            {
                var digest = await sha.ComputeHashAsync(fs, ct).ConfigureAwait(false);
                hashHex = Convert.ToHexString(digest).ToLowerInvariant();
            }
            var startMsg = new FileTransferStartMessage
            {
                TransferId = transferId,
                OriginId = OriginId,
                FileName = fileName,
                FileSize = size,
                ContentHash = hashHex,
                MimeType = GuessMime(fileName),
                Timestamp = DateTime.UtcNow.Ticks,
                DropTargetX = dropTargetX,
                DropTargetY = dropTargetY,
            };
            _sendStart(sessionTag, startMsg);
            FireProgress(transferId, fileName, size, 0, FileTransferState.SenderStarted);

            // Open the source once and reuse the read buffer. No ACK
            // round-trip — sender streams as fast as the disk can read;
            // receiver appends blindly. SHA-256 + IsLast let the receiver
            // verify at the end.
            using var stream = File.OpenRead(localPath);
            var buffer = new byte[ChunkSize];
            long offset = 0;

            while (offset < size)
            {
                ct.ThrowIfCancellationRequested();
                int read = await stream.ReadAsync(buffer.AsMemory(0, ChunkSize), ct).ConfigureAwait(false);
                if (read <= 0) break;
                bool isLast = offset + read >= size;

                var data = read == buffer.Length ? buffer : buffer[..read];
                // Copy full reads too so the reused buffer is never handed
                // to a message that may still be queued.
                if (read == buffer.Length) { data = new byte[read]; Buffer.BlockCopy(buffer, 0, data, 0, read); }

                _sendChunk(sessionTag, new FileTransferChunkMessage
                {
                    TransferId = transferId,
                    Offset = offset,
                    Data = data,
                    IsLast = isLast,
                });
                offset += read;
                FireProgress(transferId, fileName, size, offset, FileTransferState.SenderProgress);
                // Cooperative yield every 16 chunks (4 MiB by default) so a
                // large transfer doesn't monopolise the write loop and starve
                // other bus traffic (input events, clipboard).
                if (offset % (16 * ChunkSize) == 0) await Task.Delay(1, ct).ConfigureAwait(false);
            }

            _log($"[file-xfer] sent transfer={transferId} {size} B in {(size + ChunkSize - 1) / ChunkSize} chunks");
        }
        catch (OperationCanceledException)
        {
            _log($"[file-xfer] send cancelled transfer={transferId}");
            try { _sendCancel(sessionTag, new FileTransferCancelMessage { TransferId = transferId, Reason = "user-cancel" }); }
            catch { /* shutting down */ }
            FireProgress(transferId, "", 0, 0, FileTransferState.Cancelled);
        }
        catch (Exception ex)
        {
            _log($"[file-xfer] send failed transfer={transferId}: {ex.Message}");
            try { _sendCancel(sessionTag, new FileTransferCancelMessage { TransferId = transferId, Reason = "io-error" }); }
            catch { /* ignore */ }
            FireProgress(transferId, "", 0, 0, FileTransferState.Failed, ex.Message);
        }
        finally
        {
            _senders.TryRemove(transferId, out var c);
            c?.Dispose();
            _senderTags.TryRemove(transferId, out _);
        }
    }

    // ------------------------------------------------------------------
    //  Receiver side
    // ------------------------------------------------------------------

    private sealed class ReceiverState
    {
        public string TransferId { get; set; } = "";
        public long ExpectedSize { get; set; }
        public string ExpectedHash { get; set; } = "";
        public string FileName { get; set; } = "";
        public required FileStream Stream { get; init; }
        public required IncrementalHash Hasher { get; init; }
        public DateTime StartedAt { get; set; }
        public long WrittenBytes { get; set; }
        public string PartPath { get; set; } = "";
        public string? SessionTag { get; set; }
        public int DropTargetX { get; set; } = -1;
        public int DropTargetY { get; set; } = -1;
    }

    public void HandleStart(FileTransferStartMessage m, string? sessionTag = null)
    {
        if (!Enabled) { _sendCancel(sessionTag, new FileTransferCancelMessage { TransferId = m.TransferId, Reason = "denied" }); return; }
        if (m.OriginId == OriginId) return;     // our own echo, ignore
        if (!IsValidTransferId(m.TransferId))
        {
            _log("[file-xfer] receive refused: malformed transfer id");
            _sendCancel(sessionTag, new FileTransferCancelMessage { TransferId = m.TransferId, Reason = "denied" });
            return;
        }
        if (m.FileSize > MaxFileBytes)
        {
            _sendCancel(sessionTag, new FileTransferCancelMessage { TransferId = m.TransferId, Reason = "size-exceeded" });
            return;
        }
        var safeName = SanitizeFileName(m.FileName);
        var partPath = Path.Combine(WorkDir, $"transfer-{m.TransferId}.part");
        try
        {
            var stream = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None);
            var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var state = new ReceiverState
            {
                TransferId = m.TransferId,
                ExpectedSize = m.FileSize,
                ExpectedHash = m.ContentHash,
                FileName = safeName,
                Stream = stream,
                Hasher = hasher,
                StartedAt = DateTime.UtcNow,
                PartPath = partPath,
                SessionTag = sessionTag,
                DropTargetX = m.DropTargetX,
                DropTargetY = m.DropTargetY,
            };
            _receivers[m.TransferId] = state;
            _log($"[file-xfer] receiving transfer={m.TransferId} name={safeName} size={m.FileSize} session={sessionTag ?? "<none>"}");
            FireProgress(m.TransferId, safeName, m.FileSize, 0, FileTransferState.ReceiverStarted);
        }
        catch (Exception ex)
        {
            _log($"[file-xfer] receive setup failed transfer={m.TransferId}: {ex.Message}");
            _sendCancel(sessionTag, new FileTransferCancelMessage { TransferId = m.TransferId, Reason = "io-error" });
        }
    }

    public void HandleChunk(FileTransferChunkMessage m, string? sessionTag = null)
    {
        if (!_receivers.TryGetValue(m.TransferId, out var state)) return;
        try
        {
            if (m.Data.Length > 0)
            {
                state.Stream.Write(m.Data, 0, m.Data.Length);
                state.Hasher.AppendData(m.Data);
                state.WrittenBytes += m.Data.Length;
            }
            FireProgress(m.TransferId, state.FileName, state.ExpectedSize, state.WrittenBytes,
                         FileTransferState.ReceiverProgress);
            if (m.IsLast) FinaliseReceiver(state);
        }
        catch (Exception ex)
        {
            _log($"[file-xfer] chunk write failed transfer={m.TransferId}: {ex.Message}");
            _receivers.TryRemove(m.TransferId, out _);
            CleanupReceiver(state, success: false, error: ex.Message);
            _sendCancel(state.SessionTag, new FileTransferCancelMessage { TransferId = m.TransferId, Reason = "io-error" });
        }
    }

    /// <summary>
    /// Sender side: per-chunk acks are not used (sender streams
    /// straight without waiting). Method kept so ack traffic
    /// gracefully no-ops.
    /// </summary>
    public void HandleAck(FileTransferAckMessage m, string? sessionTag = null)
    {
        // Intentionally a no-op; sender pumps without ACK round-trips.
    }

    public void HandleComplete(FileTransferCompleteMessage m, string? sessionTag = null)
        => FireProgress(m.TransferId, "", 0, 0, m.Success ? FileTransferState.Delivered : FileTransferState.Failed, m.Error);

    public void HandleCancel(FileTransferCancelMessage m, string? sessionTag = null)
    {
        if (_senders.TryRemove(m.TransferId, out var sendCts))
        {
            try { sendCts.Cancel(); } catch { /* already cancelled */ }
            sendCts.Dispose();
        }
        if (_receivers.TryRemove(m.TransferId, out var recv))
        {
            CleanupReceiver(recv, success: false, error: $"cancelled: {m.Reason}");
        }
        FireProgress(m.TransferId, "", 0, 0, FileTransferState.Cancelled, m.Reason);
    }

    private void FinaliseReceiver(ReceiverState state)
    {
        try
        {
            state.Stream.Flush();
            state.Stream.Dispose();

            var actualHash = Convert.ToHexString(state.Hasher.GetHashAndReset()).ToLowerInvariant();
            if (!string.IsNullOrEmpty(state.ExpectedHash) &&
                !string.Equals(actualHash, state.ExpectedHash, StringComparison.OrdinalIgnoreCase))
            {
                _log($"[file-xfer] hash mismatch transfer={state.TransferId}: expected {state.ExpectedHash} got {actualHash}");
                CleanupReceiver(state, success: false, error: "hash-mismatch");
                _sendComplete(state.SessionTag, new FileTransferCompleteMessage
                {
                    TransferId = state.TransferId,
                    Success = false,
                    Error = "hash-mismatch",
                });
                return;
            }

            string finalPath;
            if (state.DropTargetX >= 0 && !string.IsNullOrEmpty(_dropStagingRoot))
            {
                // Dropped at a screen position: stage in a per-transfer
                // folder so the original file name is kept as-is.
                var stagingDir = Path.Combine(_dropStagingRoot, "SyriVanDrop", state.TransferId);
                Directory.CreateDirectory(stagingDir);
                finalPath = Path.Combine(stagingDir, state.FileName);
                File.Move(state.PartPath, finalPath, overwrite: true);
                TryCleanupOldDropStaging();
            }
            else
            {
                // Move into Downloads (with conflict-resolution rename)
                finalPath = ResolveConflict(Path.Combine(ReceiveDir, state.FileName));
                File.Move(state.PartPath, finalPath, overwrite: false);
            }
            _log($"[file-xfer] finalised transfer={state.TransferId} → {finalPath}" +
                 (state.DropTargetX >= 0 ? $" dropTarget=({state.DropTargetX},{state.DropTargetY})" : ""));
            FireProgress(state.TransferId, Path.GetFileName(finalPath), state.ExpectedSize, state.WrittenBytes,
                         FileTransferState.Delivered, deliveredPath: finalPath,
                         dropX: state.DropTargetX, dropY: state.DropTargetY);
            _sendComplete(state.SessionTag, new FileTransferCompleteMessage
            {
                TransferId = state.TransferId,
                Success = true,
                DeliveredPath = finalPath,
            });
        }
        catch (Exception ex)
        {
            _log($"[file-xfer] finalise failed transfer={state.TransferId}: {ex.Message}");
            CleanupReceiver(state, success: false, error: ex.Message);
            _sendComplete(state.SessionTag, new FileTransferCompleteMessage
            {
                TransferId = state.TransferId,
                Success = false,
                Error = ex.Message,
            });
        }
        finally
        {
            _receivers.TryRemove(state.TransferId, out _);
            state.Hasher.Dispose();
        }
    }

    /// <summary>
    /// Removes drop staging folders older than 10 minutes.
    /// </summary>
    private void TryCleanupOldDropStaging()
    {
        try
        {
            if (string.IsNullOrEmpty(_dropStagingRoot)) return;
            var stagingRoot = Path.Combine(_dropStagingRoot, "SyriVanDrop");
            if (!Directory.Exists(stagingRoot)) return;
            var cutoff = DateTime.UtcNow.AddMinutes(-10);
            foreach (var dir in Directory.EnumerateDirectories(stagingRoot))
            {
                try
                {
                    if (Directory.GetLastWriteTimeUtc(dir) < cutoff) Directory.Delete(dir, recursive: true);
                }
                catch { /* in use, skip */ }
            }
        }
        catch { /* best-effort */ }
    }

    private void CleanupReceiver(ReceiverState state, bool success, string? error)
    {
        try { state.Stream?.Dispose(); } catch { /* ignore */ }
        state.Hasher.Dispose();
        try { if (File.Exists(state.PartPath)) File.Delete(state.PartPath); }
        catch { /* ignore */ }
        FireProgress(state.TransferId, state.FileName, state.ExpectedSize, state.WrittenBytes,
                     success ? FileTransferState.Delivered : FileTransferState.Failed, error);
    }

    // ------------------------------------------------------------------
    //  Helpers
    // ------------------------------------------------------------------

    private static string SanitizeFileName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return $"unnamed-{DateTime.UtcNow.Ticks}";
        // Strip any directory components — never trust a remote path
        var basename = Path.GetFileName(raw);
        // Strip Windows-illegal characters and control chars
        var sb = new System.Text.StringBuilder(basename.Length);
        foreach (var c in basename)
        {
            if (Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c < 32) continue;
            sb.Append(c);
        }
        var cleaned = sb.ToString().Trim().Trim('.');
        return string.IsNullOrEmpty(cleaned) ? $"unnamed-{DateTime.UtcNow.Ticks}" : cleaned;
    }

    // Transfer ids become a single path segment (part file name and
    // per-transfer staging folder), so they must not carry separators.
    private static bool IsValidTransferId(string? id)
    {
        if (string.IsNullOrEmpty(id) || id == "." || id == "..") return false;
        if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        if (id.IndexOf('/') >= 0 || id.IndexOf('\\') >= 0 || id.IndexOf(':') >= 0) return false;
        return true;
    }

    private static string ResolveConflict(string target)
    {
        if (!File.Exists(target)) return target;
        var dir = Path.GetDirectoryName(target) ?? "";
        var name = Path.GetFileNameWithoutExtension(target);
        var ext  = Path.GetExtension(target);
        // Windows-style: "report (1).pdf", "report (2).pdf", ...
        for (int i = 1; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        // Out of options — defensive fallback
        return Path.Combine(dir, $"{name}-{DateTime.UtcNow.Ticks}{ext}");
    }

    private static string GuessMime(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext switch
        {
            ".txt" => "text/plain",
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".zip" => "application/zip",
            ".doc" or ".docx" => "application/msword",
            ".xls" or ".xlsx" => "application/vnd.ms-excel",
            ".mp4" => "video/mp4",
            _ => "application/octet-stream",
        };
    }

    private void FireProgress(string id, string name, long total, long written,
                              FileTransferState state, string? error = null, string? deliveredPath = null,
                              int dropX = -1, int dropY = -1)
    {
        try
        {
            OnProgress?.Invoke(new FileTransferProgress
            {
                TransferId = id,
                FileName = name,
                TotalBytes = total,
                BytesProgressed = written,
                State = state,
                Error = error,
                DeliveredPath = deliveredPath,
                DropTargetX = dropX,
                DropTargetY = dropY,
            });
        }
        catch { /* swallow handler exceptions */ }
    }

    public void Dispose()
    {
        foreach (var cts in _senders.Values)
        {
            try { cts.Cancel(); } catch { }
            try { cts.Dispose(); } catch { }
        }
        _senders.Clear();
        foreach (var r in _receivers.Values)
        {
            try { r.Stream?.Dispose(); } catch { }
            r.Hasher.Dispose();
            try { if (File.Exists(r.PartPath)) File.Delete(r.PartPath); } catch { }
        }
        _receivers.Clear();
    }
}
