/*
 * Stages of a file transfer as seen by the sender or the receiver, plus the Delivered, Cancelled
 * and Failed outcomes.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace SyriVan.Core.Services;

/// <summary>
/// 文件传输状态。
/// </summary>
public enum FileTransferState
{
    SenderStarted,
    SenderProgress,
    ReceiverStarted,
    ReceiverProgress,
    Delivered,
    Cancelled,
    Failed,
}
