/*
 * Runs plugin-declared timed tasks on a background loop. Start launches LoopAsync, which wakes
 * every 15 seconds, asks the registry for the current schedule and fires RunAsync for each task
 * whose interval has elapsed. Run results and exceptions are only logged. DisposeAsync cancels the
 * shared token and waits for the loop.
 */
namespace ClashClient.Plugins;

/// <summary>
/// 插件任务项：所属插件与任务定义。
/// </summary>
/// <param name="PluginId">插件唯一标识。</param>
/// <param name="PluginName">插件名称，仅用于界面展示。</param>
/// <param name="Task">插件声明的定时任务。</param>
public sealed record PluginTaskEntry(string PluginId, string PluginName, PluginTaskSpec Task);

/// <summary>
/// 负责按插件清单声明的定时任务间隔执行插件动作。
/// </summary>
public sealed class PluginTaskScheduler : IAsyncDisposable
{
    private readonly PluginRegistry _registry;
    private readonly Action<string>? _log;
    private Task? _loop;
    private readonly CancellationTokenSource _cancellation = new();

    /// <summary>
    /// 初始化插件任务调度器。
    /// </summary>
    /// <param name="registry">插件注册表。</param>
    /// <param name="log">日志输出回调。</param>
    public PluginTaskScheduler(PluginRegistry registry, Action<string>? log = null)
    {
        _registry = registry;
        _log = log;
    }

    /// <summary>
    /// 启动后台调度循环。
    /// </summary>
    public void Start()
    {
        // A second call to Start leaves the running loop alone.
        if (_loop is not null) return;
        _loop = Task.Run(() => LoopAsync(_cancellation.Token));
    }

    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        // Keys are the plugin id and task id joined with "/". This map is local to the loop, so
        // nothing survives a restart, and every task runs on the first tick, 15 seconds after
        // Start.
        Dictionary<string, DateTime> lastRun = new(StringComparer.Ordinal);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            IReadOnlyList<PluginTaskEntry> tasks = _registry.GetTaskSchedule();
            foreach (PluginTaskEntry entry in tasks)
            {
                string key = entry.PluginId + "/" + entry.Task.Id;
                // Due tasks are checked only on 15-second ticks, which rounds intervals up to a
                // multiple of 15. With EverySeconds 20, a task runs at 15 s, is skipped at 30 s
                // (15 elapsed), and runs again at 45 s.
                if (!lastRun.TryGetValue(key, out DateTime last) ||
                    (DateTime.UtcNow - last).TotalSeconds >= entry.Task.EverySeconds)
                {
                    lastRun[key] = DateTime.UtcNow;
                    // The run is not awaited, so a slow task does not hold up the loop, and its
                    // next run can start while the previous one is still going.
                    _ = RunAsync(entry, cancellationToken);
                }
            }
        }
    }

    private async Task RunAsync(PluginTaskEntry entry, CancellationToken cancellationToken)
    {
        try
        {
            PluginActionResult result = await _registry.RunTaskAsync(
                entry.PluginId,
                entry.Task.Id,
                cancellationToken).ConfigureAwait(false);
            if (!result.Ok)
            {
                _log?.Invoke($"插件任务 {entry.PluginId}/{entry.Task.Id} 失败：{result.Message}");
            }
        }
        catch (Exception ex)
        {
            _log?.Invoke($"插件任务 {entry.PluginId}/{entry.Task.Id} 异常：{ex.Message}");
        }
    }

    /// <summary>
    /// 停止调度循环并释放资源。
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _cancellation.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
        {
            // Only the loop is awaited. Task runs already started get the cancelled token but are
            // not waited for.
            try { await _loop.ConfigureAwait(false); }
            catch { /* 忽略 */ }
        }
        _cancellation.Dispose();
    }
}
