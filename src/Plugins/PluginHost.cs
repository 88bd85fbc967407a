/*
 * Finds plugin folders under a root directory and builds a LoadedPlugin for each readable
 * manifest. The enabled, error-free ones are then started in parallel, and the whole list is kept
 * for callers. ScanAsync and DisposeAsync take the same one-slot semaphore, so a rescan never
 * overlaps another scan or a shutdown. Each of them first stops what the previous scan started.
 * Every LoadedPlugin receives the host itself and the log callback. Plugins that are duplicates,
 * need a newer host or start too slowly stay in the list, marked failed, rather than being
 * dropped.
 */
using System.Text.Json.Nodes;

namespace ClashClient.Plugins;

/// <summary>
/// 外部插件的宿主：扫描插件目录（每个插件一个文件夹，里面有 plugin.json），启动开着的插件，
/// 插件发来的 <c>host.*</c> 请求经 <see cref="CallHandler"/> 交给 PluginBroker。
/// </summary>
public sealed class PluginHost(string pluginRoot, Action<string> log, Func<string, bool>? isEnabled) : IAsyncDisposable
{
    /// <summary>
    /// Lets only one of ScanAsync and DisposeAsync run at a time, so one stop-and-restart sequence
    /// never interleaves with another.
    /// </summary>
    private readonly SemaphoreSlim _scanGate = new(1, 1);
    /// <summary>
    /// The list is replaced as a whole, never changed in place. StopAllAsync swaps in an empty list
    /// before stopping, and ScanAsync assigns the new list only after the startup wait. A reader
    /// therefore sees the old list, an empty one or the finished new one.
    /// </summary>
    private IReadOnlyList<LoadedPlugin> _plugins = [];

    /// <summary>上次扫描发现的全部插件，停用的、加载失败的也在里面。</summary>
    public IReadOnlyList<LoadedPlugin> Plugins => _plugins;

    /// <summary>插件请求 <c>host.&lt;x&gt;</c> 时调用：(x, params, 取消) → 结果。</summary>
    public Func<string, JsonObject?, CancellationToken, Task<JsonNode>>? CallHandler { get; set; }

    /// <summary>
    /// Filters only on what the manifest requires, so disabled and failed plugins are included too.
    /// </summary>
    public IEnumerable<LoadedPlugin> ByCapability(PluginCapability capability)
        => Plugins.Where(plugin => plugin.Manifest.Requires(capability));

    /// <summary>
    /// 停掉正在跑的插件，重新扫描插件目录并启动开着的插件。启动超过 timeout 还没好的记为启动超时。
    /// 返回成功加载（开着且没出错）的个数。
    /// </summary>
    public async Task<int> ScanAsync(TimeSpan timeout)
    {
        await _scanGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Stops the plugins from the last scan before new LoadedPlugin instances are created
            // for the same folders.
            await StopAllAsync().ConfigureAwait(false);
            var found = new List<LoadedPlugin>();
            var folders = Directory.Exists(pluginRoot) ? Directory.GetDirectories(pluginRoot) : [];
            // Ordinal sorting fixes the discovery order, and that order decides duplicate ids: the
            // folder that sorts first keeps the id.
            foreach (var folder in folders.Order(StringComparer.Ordinal))
            {
                var manifestPath = Path.Combine(folder, "plugin.json");
                // Dot folders are the installer's staging area.
                if (Path.GetFileName(folder).StartsWith('.') || !File.Exists(manifestPath))
                {
                    continue;
                }
                PluginManifest manifest;
                try
                {
                    manifest = PluginManifest.Parse(await File.ReadAllTextAsync(manifestPath).ConfigureAwait(false));
                }
                catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
                {
                    log($"插件目录 {Path.GetFileName(folder)} 的 plugin.json 无效：{ex.Message}");
                    continue;
                }
                // With no isEnabled callback, every plugin counts as enabled.
                var plugin = new LoadedPlugin(manifest, folder, isEnabled?.Invoke(manifest.Id) ?? true, this, log);
                // A duplicate is still added below, marked failed, so it shows up in Plugins with
                // its error instead of vanishing.
                if (found.Any(other => other.Manifest.Id == manifest.Id))
                {
                    plugin.Fail("插件 id 重复，已由另一个目录加载");
                }
                else if (BuildInfo.Version.Length > 0 && PluginUpdateChecker.IsNewer(manifest.MinHostVersion, BuildInfo.Version))
                {
                    // Reached when the manifest's minimum host version is newer than this build's;
                    // the check is skipped when BuildInfo.Version is empty.
                    plugin.Fail($"需要客户端 {manifest.MinHostVersion} 或更新版本");
                }
                found.Add(plugin);
            }
            var starting = found.Where(plugin => plugin.Enabled && plugin.LastError is null).ToList();
            // Each Start runs on the thread pool, so one blocking start holds up neither the
            // others nor this method.
            var all = Task.WhenAll(starting.Select(plugin => Task.Run(() => plugin.Start(pluginRoot))));
            // Waits for all starts or for the timeout, whichever comes first; starts still running
            // are not awaited further. With a 5 s timeout and one hanging plugin, the scan returns
            // after about 5 s with that plugin marked as timed out.
            await Task.WhenAny(all, Task.Delay(timeout)).ConfigureAwait(false);
            foreach (var plugin in starting.Where(plugin => !plugin.Running))
            {
                plugin.Fail("启动超时");
            }
            // Published only after the start wait, so Plugins stays empty, as StopAllAsync left
            // it, for the whole scan.
            _plugins = found;
            // Counted after the timeouts were marked, so plugins that started late are not
            // included.
            return found.Count(plugin => plugin.Enabled && plugin.LastError is null);
        }
        finally
        {
            _scanGate.Release();
        }
    }

    /// <summary>停掉全部插件进程。</summary>
    public async ValueTask DisposeAsync()
    {
        await _scanGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopAllAsync().ConfigureAwait(false);
        }
        finally
        {
            _scanGate.Release();
        }
    }

    private async Task StopAllAsync()
    {
        var previous = _plugins;
        // Cleared before the stops are awaited, so Plugins no longer hands out plugins that are
        // being shut down.
        _plugins = [];
        // The stops run concurrently; if any StopAsync throws, WhenAll rethrows only after all of
        // them have finished.
        await Task.WhenAll(previous.Select(plugin => plugin.StopAsync())).ConfigureAwait(false);
    }
}
