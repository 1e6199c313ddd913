namespace SyriVan.HostSupervision;

/// <summary>
/// Сторона агента: подключается к control-pipe хоста с его per-launch nonce и
/// собственным PID (<c>agentPid</c>), затем ведёт канал до его завершения.
/// </summary>
public static class AgentControlLink
{
    // Подключение ограничено ConnectTimeout; ошибка подключения возвращается как
    // результат, отмена — как штатная остановка.
    public static async Task<AgentLinkResult> RunAsync(
        string nonce,
        int agentPid,
        SupervisionOptions? options = null,
        CancellationToken ct = default,
        Action<AgentChannel>? onConnected = null)
    {
        // Connection failures are returned as Failed; only caller cancellation maps to Stopped.
        options ??= SupervisionOptions.Default;
        AgentChannel chan;
        try
        {
            chan = await AgentControlClient
                .ConnectAsync(nonce, agentPid, options.ConnectTimeout, ct)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return AgentLinkResult.Stopped;
        }
        catch (Exception ex)
        {
            return AgentLinkResult.Failed(ex.Message);
        }
        await using (chan)
        {
            // Callback errors are swallowed so they cannot end the channel run.
            try { onConnected?.Invoke(chan); } catch { }
            return await chan.RunAsync(ct).ConfigureAwait(false);
        }
    }
}
