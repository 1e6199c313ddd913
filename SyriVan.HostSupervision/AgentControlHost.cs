namespace SyriVan.HostSupervision;

/// <summary>
/// Sidecar-режим: хост поднимает control-pipe с per-launch nonce, ждёт подключения
/// агента, затем ведёт канал и проверяет его живость ping-ами. Ошибка одного
/// консьюмера возвращается как результат и не роняет хост.
/// </summary>
public static class AgentControlHost
{
    /// <summary>
    /// Waits for one agent connection, then runs the channel and a ping loop side by side; any
    /// outcome, including failure, comes back as a result rather than an exception.
    /// </summary>
    public static async Task<AgentLinkResult> AcceptAndMonitorAsync(
        string nonce,
        SupervisionOptions? options = null,
        Action<AgentChannel>? onConnected = null,
        IReadOnlyList<string>? extraAllowedSids = null,
        CancellationToken ct = default)
    {
        options ??= SupervisionOptions.Default;

        AgentControlServer? srv = null;
        try
        {
            // Built inside the try so the finally disposes the server even when acceptance fails
            // or times out.
            srv = new AgentControlServer(nonce, extraAllowedSids);
            AgentChannel channel;
            try
            {
                // Linked so that caller cancellation still wins, while CancelAfter only bounds the
                // accept phase.
                using var acceptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                acceptCts.CancelAfter(options.AcceptTimeout);
                channel = await srv.AcceptAsync(acceptCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return AgentLinkResult.Stopped;
            }
            catch (OperationCanceledException)
            {
                // Reached only when the caller did not cancel, so the cancellation came from
                // AcceptTimeout.
                return AgentLinkResult.AcceptTimedOut(
                    $"agent did not connect within {options.AcceptTimeout.TotalSeconds:0}s");
            }
            catch (Exception ex)
            {
                return AgentLinkResult.Failed(ex.Message);
            }
            await using (channel)
            {
                // A throwing callback must not tear down a link that is already established.
                try { onConnected?.Invoke(channel); } catch { }
                // A separate linked source lets the winner of WhenAny stop the loser without
                // cancelling the caller's token.
                using var runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var runTask = channel.RunAsync(runCts.Token);
                var pingTask = RunLivenessLoopAsync(channel, options, runCts.Token);
                // Первая завершившаяся сторона отменяет вторую; затем дожидаемся обеих,
                // чтобы проигравшая задача не осталась висеть на канале.
                await Task.WhenAny(runTask, pingTask).ConfigureAwait(false);
                runCts.Cancel();
                var runResult = await runTask.ConfigureAwait(false);
                var pingResult = await pingTask.ConfigureAwait(false);
                // A drop reported by either side takes precedence; cancellation on both sides is
                // reported as a normal stop.
                return runResult.Outcome == AgentLinkOutcome.Dropped ? runResult
                    : pingResult.Outcome == AgentLinkOutcome.Dropped ? pingResult
                    : AgentLinkResult.Stopped;
            }
        }
        finally
        {
            // Disposed after the channel's await using block, so the channel closes before the
            // server.
            if (srv is not null) await srv.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns Drop only on a faulted or unanswered ping; any cancellation yields Stopped.
    /// </summary>
    static async Task<AgentLinkResult> RunLivenessLoopAsync(
        AgentChannel channel, SupervisionOptions opt, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Интервал пинга (отмена — штатная остановка).
            try { await Task.Delay(opt.PingInterval, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return AgentLinkResult.Stopped;
            }
            bool alive;
            // Caller cancellation is filtered first, so only a non-cancellation fault counts as a
            // drop.
            try { alive = await channel.PingAsync(opt.PingTimeout, ct).ConfigureAwait(false); }
            // Отмена посреди ping-а — штатная остановка, а не разрыв канала.
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return AgentLinkResult.Stopped;
            }
            catch
            {
                return AgentLinkResult.Drop("liveness ping faulted");
            }
            // PingAsync also answers false when the caller cancelled mid-ping: that is a stop.
            if (!alive) return ct.IsCancellationRequested ? AgentLinkResult.Stopped : AgentLinkResult.Drop("agent did not answer ping");
        }
        return AgentLinkResult.Stopped;
    }
}
