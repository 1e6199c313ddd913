using SyriVan.Shared.Protocol;
namespace SyriVan.Shared.Services;
public class ConnectionManager : IDisposable
{
    /// <summary>
    /// Connection status changed event
    /// </summary>
    public event Action<ConnectionStatus>? OnStatusChanged;
    /// <summary>
    /// Log message event
    /// </summary>
    public event Action<string>? OnLog;
    /// <summary>
    /// Number of reconnection attempts
    /// </summary>
    private int _reconnectAttempts = 0;
    /// <summary>
    /// Maximum reconnection delay in milliseconds
    /// </summary>
    private const int MAX_RECONNECT_DELAY = 30000; // 30 seconds
    /// <summary>
    /// Initial reconnection delay in milliseconds
    /// </summary>
    private const int INITIAL_RECONNECT_DELAY = 1000; // 1 second
    /// <summary>
    /// Whether the manager is disposed
    /// </summary>
    private bool _isDisposed = false;
    /// <summary>
    /// Attempt to connect with exponential backoff retry
    /// </summary>
    public async Task<bool> ConnectWithRetryAsync(
        Func<Task> connectAction,
        CancellationToken cancellationToken = default)
    {
        // Each call starts counting from one, so the first attempt reports Connecting and later
        // ones Reconnecting.
        _reconnectAttempts = 0;
        // A token already cancelled on entry returns false without any attempt or status event.
        while (!cancellationToken.IsCancellationRequested)
        {
            _reconnectAttempts++;
            try
            {
                // Update status to connecting
                OnStatusChanged?.Invoke(new ConnectionStatus
                {
                    State = _reconnectAttempts == 1 ? ConnectionState.Connecting : ConnectionState.Reconnecting,
                    Attempt = _reconnectAttempts,
                    NextRetryIn = 0
                });
                OnLog?.Invoke($"Connection attempt {_reconnectAttempts}...");
                // Attempt connection
                await connectAction();
                // Success!
                _reconnectAttempts = 0;
                OnStatusChanged?.Invoke(new ConnectionStatus
                {
                    State = ConnectionState.Connected,
                    Attempt = 0
                });
                OnLog?.Invoke("✅ Connected successfully!");
                return true;
            }
            catch (Exception ex)
            {
                OnLog?.Invoke($"❌ Connection attempt {_reconnectAttempts} failed: {ex.Message}");
                // Calculate backoff delay
                var delay = CalculateBackoff();
                OnStatusChanged?.Invoke(new ConnectionStatus
                {
                    State = ConnectionState.Reconnecting,
                    Attempt = _reconnectAttempts,
                    NextRetryIn = delay,
                    ErrorMessage = ex.Message
                });
                OnLog?.Invoke($"🔄 Retrying in {delay / 1000} seconds... (attempt {_reconnectAttempts})");
                // Wait before retry
                try
                {
                    // Cancellation during the wait reports Disconnected; cancellation inside
                    // connectAction counts as a failed attempt and is retried.
                    await Task.Delay(delay, cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    OnLog?.Invoke("Connection attempts cancelled");
                    OnStatusChanged?.Invoke(new ConnectionStatus
                    {
                        State = ConnectionState.Disconnected,
                        ErrorMessage = "Cancelled"
                    });
                    return false;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Calculate exponential backoff delay
    /// </summary>
    private int CalculateBackoff()
    {
        // Exponential backoff: delay = initial * 2^(attempt - 1), capped at MAX_RECONNECT_DELAY
        var exponent = Math.Min(_reconnectAttempts - 1, 5); // Cap exponent at 5 (32x initial)
        var delay = INITIAL_RECONNECT_DELAY * (int)Math.Pow(2, exponent);
        return Math.Min(delay, MAX_RECONNECT_DELAY);
    }
    /// <summary>
    /// Reset reconnection attempts counter
    /// </summary>
    public void ResetAttempts()
    {
        _reconnectAttempts = 0;
        OnLog?.Invoke("Reconnection counter reset");
    }
    /// <summary>
    /// Get current attempt count
    /// </summary>
    public int GetAttemptCount()
    {
        return _reconnectAttempts;
    }
    /// <summary>
    /// Dispose of the connection manager
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed) return;
        _isDisposed = true;
        GC.SuppressFinalize(this);
    }
}
