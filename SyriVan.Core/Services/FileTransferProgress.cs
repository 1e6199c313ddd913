namespace SyriVan.Core.Services;

/// <summary>
/// One progress report of a transfer, raised by <see cref="FileTransferService.OnProgress"/>.
/// DropTargetX/Y are -1 when the sender named no drop point.
/// </summary>
public sealed class FileTransferProgress
{
    public string TransferId { get; init; } = "";
    public string FileName { get; init; } = "";
    public long TotalBytes { get; init; }
    public long BytesProgressed { get; init; }
    public FileTransferState State { get; init; }
    public string? Error { get; init; }
    public string? DeliveredPath { get; init; }
    public int DropTargetX { get; init; } = -1;
    public int DropTargetY { get; init; } = -1;
}
