/*
 * Routes client features to external plugins held by a PluginHost and falls back to built-in
 * implementations registered here. Each external path checks the same per-plugin gate (enabled, no
 * load error, capability switched on in State) before it calls the plugin. Speed tests, node
 * selection and config transforms stop at the first plugin that gives a usable answer. Rules,
 * subscriptions and nodes are collected from every qualifying plugin. Notifications go to every
 * qualifying plugin, and the built-in notifier runs only if none succeeds. Plugin and built-in
 * exceptions are caught and logged through the optional callback, and after DisableExternalAsync
 * clears the shared host every method uses its built-in or empty path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ClashClient.Plugins;

/// <summary>
/// 插件注册表：先找能处理这件事的外部插件，一个都没有才退回内置实现。
/// 所有外部调用都包在这里，插件出问题只记一条日志，绝不往上抛。
/// </summary>
/// <remarks>
/// 老陷阱：RuleProvider 允许多个源同时生效，所以规则插桩必须聚合而不是短路，
/// 别走 TestDelaysAsync 那套找到一个就返的模式
/// </remarks>
public sealed class PluginRegistry
{
    /// <summary>
    /// Null means external plugins are off and every method skips to its built-in or empty result;
    /// after construction only DisableExternalAsync changes it, and only to null.
    /// </summary>
    private PluginHost? _host;
    /// <summary>
    /// Order matters: BuiltIn&lt;T&gt; returns the first registered match, so a later built-in of
    /// the same type is never picked.
    /// </summary>
    private readonly List<IPlugin> _builtIns = new();
    /// <summary>
    /// Every failure path calls this through ?.Invoke, so with a null callback the failures are
    /// dropped silently.
    /// </summary>
    private readonly Action<string>? _log;

    public PluginRegistry(PluginHost? host, Action<string>? log = null)
    {
        _host = host;
        _log = log;
    }

    /// <summary>
    /// 外部插件已被摘掉（host 为空）时为 true
    /// </summary>
    public bool ExternalDisabled => _host is null;

    /// <summary>
    /// 用户在插件管理窗口里的开关和权限都挂在这
    /// </summary>
    public PluginStateStore? State { get; set; }

    /// <summary>
    /// With no State attached, or no entry for this plugin Id, the plugin gets
    /// PluginFeatureSettings.Default.
    /// </summary>
    private PluginFeatureSettings FeaturesOf(LoadedPlugin plugin)
        => State?.Features(plugin.Manifest.Id) ?? PluginFeatureSettings.Default;

    /// <summary>
    /// 插件在设置里打开了这项能力才算可用，各项派发都走这一道
    /// </summary>
    private bool CapabilityEnabled(LoadedPlugin plugin, PluginCapability capability)
        => FeaturesOf(plugin).IsEnabled(capability);

    /// <summary>
    /// 用户主动停用：释放插件宿主，之后 ExternalDisabled 为 true，所有派发都退回内置实现
    /// </summary>
    public async Task DisableExternalAsync()
    {
        if (_host is null)
        {
            return;
        }
        // The field is cleared before the dispose is awaited, so a dispatch that starts while the
        // host is being disposed sees null and falls back instead of calling into the host being
        // torn down.
        var host = _host;
        _host = null;
        await host.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// 内置插件，按注册顺序排好
    /// </summary>
    public IReadOnlyList<IPlugin> BuiltIns => _builtIns;

    /// <summary>
    /// 登记一个内置插件；同一个 Id 重复登记只记日志并忽略
    /// </summary>
    public void Register(IPlugin plugin)
    {
        // The Id comparison is ordinal and case-sensitive, so "Speed" and "speed" would both be
        // registered.
        if (_builtIns.Any(existing => string.Equals(existing.Metadata.Id, plugin.Metadata.Id, StringComparison.Ordinal)))
        {
            _log?.Invoke("内置插件重复注册：" + plugin.Metadata.Id);
            return;
        }
        _builtIns.Add(plugin);
    }

    /// <summary>
    /// 按类型取第一个登记的内置插件
    /// </summary>
    public T? BuiltIn<T>() where T : class, IPlugin
        => _builtIns.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Tries plugins in ByCapability order and returns the first non-empty result list; an empty
    /// list or an exception moves on to the next plugin, and the built-in tester runs only when
    /// none succeeds.
    /// </summary>
    public async Task<IReadOnlyList<SpeedTestResult>> TestDelaysAsync(
        IReadOnlyList<string> nodeNames,
        IProgress<SpeedTestResult>? progress,
        CancellationToken cancellationToken)
    {
        if (_host is not null)
        {
            foreach (var plugin in _host.ByCapability(PluginCapability.SpeedTester))
            {
                // Same gate as the other dispatch methods: the plugin must be enabled, have no
                // load error and have this capability switched on in its settings.
                if (!plugin.Enabled || plugin.LastError is not null || !CapabilityEnabled(plugin, PluginCapability.SpeedTester))
                {
                    continue;
                }
                try
                {
                    // Node names go over as a plain array, e.g. ["HK-1","JP-2"] becomes
                    // {"nodes":["HK-1","JP-2"]}.
                    var args = new JsonArray();
                    foreach (var name in nodeNames)
                    {
                        args.Add(name);
                    }
                    // The 60-second limit is longer than any other call here because one call
                    // covers the whole node list.
                    var reply = await plugin.CallAsync(
                        "test",
                        new JsonObject { ["nodes"] = args },
                        TimeSpan.FromSeconds(60),
                        cancellationToken).ConfigureAwait(false);
                    var results = ReadSpeedResults(reply);
                    if (results.Count == 0)
                    {
                        _log?.Invoke("插件 " + plugin.Manifest.Id + " 没给出任何测速结果，改用内置测速");
                        continue;
                    }
                    // The plugin replies with a whole batch, so progress is reported all at once
                    // after the reply, not one node at a time.
                    foreach (var result in results)
                    {
                        progress?.Report(result);
                    }
                    return results;
                }
                catch (Exception ex)
                {
                    _log?.Invoke("插件 " + plugin.Manifest.Id + " 测速失败：" + ex.Message);
                }
            }
        }
        // With no built-in tester the caller gets an empty list, the same result as a test that
        // covered no nodes.
        if (BuiltIn<ISpeedTester>() is not { } builtIn)
        {
            return Array.Empty<SpeedTestResult>();
        }
        // 内置测速有带进度的重载，进度一个一个回来，和插件那条路的进度粒度对齐
        if (builtIn is BuiltInSpeedTester tester)
        {
            return await tester.TestAsync(nodeNames, progress, cancellationToken).ConfigureAwait(false);
        }
        // Other ISpeedTester implementations take no progress argument, so the progress callback
        // gets no reports on this path.
        return await builtIn.TestAsync(nodeNames, cancellationToken).ConfigureAwait(false);
    }

    private IReadOnlyList<SpeedTestResult> ReadSpeedResults(JsonNode? reply)
    {
        var list = new List<SpeedTestResult>();
        // A null reply or a missing "results" array gives an empty list, which TestDelaysAsync
        // treats as "try the next plugin".
        if (reply?["results"] is not JsonArray array)
        {
            return list;
        }
        foreach (var item in array)
        {
            // Reads "node" first, then "name". GetValue<string> throws on a non-string value, and
            // TestDelaysAsync's catch then discards that plugin's whole reply.
            var name = item?["node"]?.GetValue<string>() ?? item?["name"]?.GetValue<string>();
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }
            // delayMs 缺了按 -1（不通）给
            var delay = item?["delayMs"]?.GetValue<int>() ?? -1;
            var error = item?["error"]?.GetValue<string>();
            list.Add(new SpeedTestResult(name, delay, error));
        }
        return list;
    }

    /// <summary>
    /// Returns the first plugin answer that names a node in the list, compared with ordinal ==; an
    /// empty or unknown name is logged and the next plugin is tried, and after that the built-in
    /// selector runs.
    /// </summary>
    public async Task<string?> SelectNodeAsync(IReadOnlyList<NodeEntry> nodes, CancellationToken cancellationToken = default)
    {
        if (_host is not null)
        {
            foreach (var plugin in _host.ByCapability(PluginCapability.NodeSelector))
            {
                if (!plugin.Enabled || plugin.LastError is not null || !CapabilityEnabled(plugin, PluginCapability.NodeSelector))
                {
                    continue;
                }
                try
                {
                    // Parameters are built from the full node entries and then passed through
                    // PluginRedactor.NamesOnly before sending; the call allows 10 seconds.
                    var reply = await plugin.CallAsync("select", PluginRedactor.NamesOnly(BuildSelectParams(nodes)), TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
                    var name = reply?["name"]?.GetValue<string>();
                    // The check against the list keeps a plugin from choosing a node that doesn't
                    // exist, e.g. "hk-1" when the list holds "HK-1".
                    if (!string.IsNullOrEmpty(name) && nodes.Any(node => node.Name == name))
                    {
                        return name;
                    }
                    _log?.Invoke("插件 " + plugin.Manifest.Id + " 返回了不存在的节点：" + name);
                }
                catch (Exception ex)
                {
                    _log?.Invoke("插件 " + plugin.Manifest.Id + " 选线失败：" + ex.Message);
                }
            }
        }
        // Without a built-in selector the result is null, meaning no node was chosen.
        return BuiltIn<INodeSelector>() is { } builtIn
            ? await builtIn.SelectAsync(nodes, cancellationToken).ConfigureAwait(false)
            : null;
    }

    /// <summary>
    /// Produces {"nodes":[{"name","type","server","port"},...]}; a node's extra fields are not
    /// sent.
    /// </summary>
    private static JsonObject BuildSelectParams(IReadOnlyList<NodeEntry> nodes)
    {
        var array = new JsonArray();
        foreach (var node in nodes)
        {
            array.Add(new JsonObject
            {
                ["name"] = node.Name,
                ["type"] = node.Type,
                ["server"] = node.Server,
                ["port"] = node.Port,
            });
        }
        return new JsonObject { ["nodes"] = array };
    }

    /// <summary>
    /// Concatenates rules from all qualifying plugins in ByCapability order; there is no built-in
    /// fallback, and duplicates across plugins are kept.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetExternalRulesAsync(string existingRules, CancellationToken cancellationToken = default)
    {
        if (_host is null)
        {
            return Array.Empty<string>();
        }
        var list = new List<string>();
        foreach (var plugin in _host.ByCapability(PluginCapability.RuleProvider))
        {
            if (!plugin.Enabled || plugin.LastError is not null || !CapabilityEnabled(plugin, PluginCapability.RuleProvider))
            {
                continue;
            }
            try
            {
                // The current rule text is sent under "existing" so the plugin can see what is
                // already there.
                var reply = await plugin.CallAsync(
                    "getRules",
                    new JsonObject { ["existing"] = existingRules },
                    TimeSpan.FromSeconds(10),
                    cancellationToken).ConfigureAwait(false);
                // A reply without a "rules" array skips this plugin without a log line.
                if (reply?["rules"] is not JsonArray rules)
                {
                    continue;
                }
                foreach (var item in rules)
                {
                    var line = item?.GetValue<string>();
                    // Drops blank lines and comment lines and trims the rest, e.g. ["
                    // DOMAIN,a.com,DIRECT ", "# x", ""] becomes ["DOMAIN,a.com,DIRECT"].
                    if (!string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith('#'))
                    {
                        list.Add(line.Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                _log?.Invoke("插件 " + plugin.Manifest.Id + " 取规则失败：" + ex.Message);
            }
        }
        return list;
    }

    /// <summary>
    /// 外部插件给的订阅，每条带上来源插件的 Id，让用户分得清哪些是插件塞的
    /// </summary>
    public IReadOnlyList<PluginSubscription> GetExternalSubscriptions()
    {
        if (_host is null)
        {
            return Array.Empty<PluginSubscription>();
        }
        var list = new List<PluginSubscription>();
        foreach (var plugin in _host.ByCapability(PluginCapability.SubscriptionSource))
        {
            if (!plugin.Enabled || plugin.LastError is not null || !CapabilityEnabled(plugin, PluginCapability.SubscriptionSource))
            {
                continue;
            }
            try
            {
                // Runs synchronously: GetResult blocks the calling thread for each plugin in turn,
                // with no cancellation token and a 10-second limit per call.
                var reply = plugin.CallAsync(
                    "listSubscriptions",
                    new JsonObject(),
                    TimeSpan.FromSeconds(10),
                    CancellationToken.None).GetAwaiter().GetResult();
                if (reply?["subscriptions"] is not JsonArray array)
                {
                    continue;
                }
                foreach (var item in array)
                {
                    var url = item?["url"]?.GetValue<string>();
                    var name = item?["name"]?.GetValue<string>();
                    // Entries missing a url or a name are skipped without logging.
                    if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }
                    // The type defaults to "clash" when the entry has none.
                    list.Add(new PluginSubscription(
                        plugin.Manifest.Id,
                        name,
                        item?["type"]?.GetValue<string>() ?? "clash",
                        url));
                }
            }
            catch (Exception ex)
            {
                _log?.Invoke("插件 " + plugin.Manifest.Id + " 取订阅失败：" + ex.Message);
            }
        }
        return list;
    }

    /// <summary>
    /// Collects nodes from every qualifying plugin with no built-in fallback; a plugin that throws
    /// loses only its own nodes.
    /// </summary>
    public async Task<IReadOnlyList<NodeEntry>> GetExternalNodesAsync(CancellationToken cancellationToken = default)
    {
        if (_host is null)
        {
            return Array.Empty<NodeEntry>();
        }
        var list = new List<NodeEntry>();
        foreach (var plugin in _host.ByCapability(PluginCapability.NodeSource))
        {
            if (!plugin.Enabled || plugin.LastError is not null || !CapabilityEnabled(plugin, PluginCapability.NodeSource))
            {
                continue;
            }
            try
            {
                var reply = await plugin.CallAsync("getNodes", new JsonObject(), TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
                if (reply?["nodes"] is not JsonArray array)
                {
                    continue;
                }
                foreach (var item in array)
                {
                    var name = item?["name"]?.GetValue<string>();
                    var type = item?["type"]?.GetValue<string>();
                    var server = item?["server"]?.GetValue<string>();
                    // Name, type and server are required. A missing field is logged and the entry
                    // skipped, while a missing port becomes 0.
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(server))
                    {
                        _log?.Invoke("插件 " + plugin.Manifest.Id + " 给的节点缺字段，已跳过：" + name);
                        continue;
                    }
                    // Keys other than the four core ones are kept as strings, e.g.
                    // {"name":"A","type":"ss","server":"h","port":443,"cipher":"aes"} gives port
                    // 443 and extra {"cipher":"aes"}, and a nested object is stored as its JSON
                    // text.
                    var extra = new Dictionary<string, string>();
                    if (item is JsonObject fields)
                    {
                        foreach (var pair in fields)
                        {
                            if (pair.Key is "name" or "type" or "server" or "port")
                            {
                                continue;
                            }
                            extra[pair.Key] = pair.Value?.ToString() ?? string.Empty;
                        }
                    }
                    list.Add(new NodeEntry(name, type, server, item?["port"]?.GetValue<int>() ?? 0, extra));
                }
            }
            catch (Exception ex)
            {
                _log?.Invoke("插件 " + plugin.Manifest.Id + " 取节点失败：" + ex.Message);
            }
        }
        return list;
    }

    /// <summary>
    /// Returns the first plugin output that survives restoration, or the built-in transform, or the
    /// input unchanged; the YAML is redacted before it leaves and restored after it returns.
    /// </summary>
    public async Task<string> TransformConfigAsync(string yaml, CancellationToken cancellationToken = default)
    {
        if (_host is not null)
        {
            foreach (var plugin in _host.ByCapability(PluginCapability.ConfigTransformer))
            {
                if (!plugin.Enabled || plugin.LastError is not null || !CapabilityEnabled(plugin, PluginCapability.ConfigTransformer))
                {
                    continue;
                }
                // Redaction is done fresh for each plugin, and the map from that attempt is the
                // one used to restore that plugin's reply.
                var (redacted, map) = PluginRedactor.Redact(yaml);
                try
                {
                    var reply = await plugin.CallAsync("transform", new JsonObject { ["yaml"] = redacted }, TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
                    var output = reply?["yaml"]?.GetValue<string>();
                    if (!string.IsNullOrWhiteSpace(output))
                    {
                        var restored = PluginRedactor.Restore(output, map);
                        // Placeholders still present after restore mean the output can't be
                        // trusted as a real config; break skips all remaining plugins and goes
                        // straight to the built-in transform.
                        if (PluginRedactor.HasLeftoverTokens(restored, map))
                        {
                            _log?.Invoke("插件 " + plugin.Manifest.Id + " 返回的配置残留脱敏占位符，已改用内置变换");
                            break;
                        }
                        return restored;
                    }
                    // A blank or missing "yaml" moves on to the next plugin.
                    _log?.Invoke("插件 " + plugin.Manifest.Id + " 没返回配置，改用内置转换");
                }
                catch (Exception ex)
                {
                    _log?.Invoke("插件 " + plugin.Manifest.Id + " 改配置失败：" + ex.Message);
                }
            }
        }
        // Without a built-in transformer, or when it throws, the original YAML is returned
        // unchanged.
        if (BuiltIn<IConfigTransformer>() is not { } builtIn)
        {
            return yaml;
        }
        try
        {
            return await builtIn.TransformAsync(yaml, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.Invoke("内置配置转换失败：" + ex.Message);
            return yaml;
        }
    }

    /// <summary>
    /// Unlike the first-success methods, every qualifying plugin is notified. Example: one plugin
    /// throws and another succeeds, so delivered is true and the built-in notifier is skipped.
    /// </summary>
    public async Task NotifyAsync(string title, string body, CancellationToken cancellationToken = default)
    {
        if (_host is not null)
        {
            var delivered = false;
            foreach (var plugin in _host.ByCapability(PluginCapability.Notification))
            {
                if (!plugin.Enabled || plugin.LastError is not null || !CapabilityEnabled(plugin, PluginCapability.Notification))
                {
                    continue;
                }
                try
                {
                    // The reply is ignored and the level is always "info"; only the absence of an
                    // exception counts as delivery.
                    await plugin.CallAsync(
                        "notify",
                        new JsonObject { ["title"] = title, ["body"] = body, ["level"] = "info" },
                        TimeSpan.FromSeconds(5),
                        cancellationToken).ConfigureAwait(false);
                    delivered = true;
                }
                catch (Exception ex)
                {
                    _log?.Invoke("插件 " + plugin.Manifest.Id + " 发通知失败：" + ex.Message);
                }
            }
            if (delivered)
            {
                return;
            }
        }
        // Looks for the concrete BuiltInNotifier type; if none is registered the notification is
        // dropped.
        BuiltIn<BuiltInNotifier>()?.Notify(title, body);
    }

    /// <summary>
    /// 插件的交互功能：启用的插件声明了哪些动作，都摊成一张列表
    /// </summary>
    public IReadOnlyList<PluginActionEntry> GetActions()
    {
        // Filters on Enabled and the Actions setting, and flattens each manifest action spec
        // through ToAction, tagged with the plugin's Id and Name, in host plugin order.
        var list = new List<PluginActionEntry>();
        if (_host is null)
        {
            return list;
        }
        foreach (var plugin in _host.Plugins)
        {
            if (!plugin.Enabled || !CapabilityEnabled(plugin, PluginCapability.Actions))
            {
                continue;
            }
            foreach (var spec in plugin.Manifest.Actions)
            {
                list.Add(new PluginActionEntry(plugin.Manifest.Id, plugin.Manifest.Name, spec.ToAction()));
            }
        }
        return list;
    }

    /// <summary>
    /// 执行插件动作：插件没连上、动作不存在、回出来不是对象都归成状态文案，绝不抛给按钮
    /// </summary>
    public async Task<PluginActionResult> InvokeActionAsync(string pluginId, string actionId, string input, CancellationToken cancellationToken)
    {
        // The checks are ordered so the user sees the first reason that applies; each one returns
        // a Failure instead of throwing.
        if (_host is null)
        {
            return PluginActionResult.Failure("插件功能已经整体停用。");
        }
        // The Id match is ordinal and takes the first plugin with that Id.
        var plugin = _host.Plugins.FirstOrDefault(p => p.Manifest.Id == pluginId);
        if (plugin is null)
        {
            return PluginActionResult.Failure("找不到这个插件，可能已经被卸载。");
        }
        if (!plugin.Enabled)
        {
            return PluginActionResult.Failure("插件「" + plugin.Manifest.Name + "」现在是停用状态。");
        }
        if (plugin.LastError is not null)
        {
            return PluginActionResult.Failure("插件「" + plugin.Manifest.Name + "」加载失败：" + plugin.LastError);
        }
        if (!CapabilityEnabled(plugin, PluginCapability.Actions))
        {
            return PluginActionResult.Failure("「" + PluginCapabilityNames.Label(PluginCapability.Actions) + "」能力在插件设置里是关闭状态，先打开再试。");
        }
        try
        {
            // The host snapshot is taken at call time from HostSnapshotProvider.
            return await InvokeOnPluginAsync(plugin, actionId, input, BuildHostSnapshotObject(), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log?.Invoke($"插件 {pluginId} 执行功能 {actionId} 失败：{ex.Message}");
            return PluginActionResult.Failure("这个功能没有执行成功：" + ex.Message);
        }
    }

    /// <summary>
    /// 直接对一个已加载的插件执行动作，不经过开关检查；调用失败转成状态文案
    /// </summary>
    public static async Task<PluginActionResult> InvokeOnPluginAsync(
        LoadedPlugin plugin,
        string actionId,
        string input,
        JsonObject hostSnapshot,
        CancellationToken cancellationToken)
    {
        // Skips every gate, so a caller that uses it directly must do its own checks; the call
        // allows 30 seconds, and a null input is sent as an empty string.
        try
        {
            var reply = await plugin.CallAsync(
                "invoke",
                new JsonObject
                {
                    ["action"] = actionId,
                    ["input"] = input ?? string.Empty,
                    ["host"] = hostSnapshot,
                },
                TimeSpan.FromSeconds(30),
                cancellationToken).ConfigureAwait(false);
            return ReadActionResult(reply);
        }
        catch (Exception ex)
        {
            return PluginActionResult.Failure("这个功能没有执行成功：" + ex.Message);
        }
    }

    /// <summary>
    /// 插件回的东西统一收成原因字符串，绝不抛给按钮：
    /// 回了但不是对象、ok 不是布尔、失败却没说原因这些都单独归一句，不然按钮就空转没反应
    /// </summary>
    public static PluginActionResult ReadActionResult(JsonNode? result)
    {
        // A null reply passes this check and ends as Success with an empty message. Example:
        // {"ok":false} with no message gives the "no reason given" failure.
        if (result is not null && result is not JsonObject)
        {
            return PluginActionResult.Failure("插件回的 result 不是对象：" + result.ToJsonString());
        }
        var okNode = result?["ok"];
        bool ok;
        if (okNode is null)
        {
            ok = true;
        }
        else
        {
            // The flag must be a real JSON boolean; {"ok":1} fails here with the raw value quoted
            // in the message.
            if (okNode is not JsonValue okValue || !okValue.TryGetValue<bool>(out var okFlag))
            {
                return PluginActionResult.Failure("插件回的 ok 不是布尔值：" + okNode.ToJsonString());
            }
            ok = okFlag;
        }
        var message = string.Empty;
        // A message that isn't a string value is ignored instead of failing the result.
        if (result?["message"] is JsonValue messageValue && messageValue.TryGetValue<string>(out var text))
        {
            message = text.Trim();
        }
        if (!ok)
        {
            return PluginActionResult.Failure(message.Length > 0 ? message : "插件报告执行失败，但没说原因。");
        }
        return PluginActionResult.Success(message);
    }

    /// <summary>
    /// 宿主状态快照转JSON，带在动作、钩子和任务调用里
    /// </summary>
    public static JsonObject BuildHostSnapshotObject(PluginHostSnapshot snapshot)
        => new()
        {
            ["hostVersion"] = snapshot.HostVersion,
            ["connected"] = snapshot.Connected,
            ["selectedNodeName"] = snapshot.SelectedNodeName,
            ["mode"] = snapshot.Mode,
            ["connectionMode"] = snapshot.ConnectionMode,
        };

    /// <summary>
    /// 从 HostSnapshotProvider 取当前宿主状态，没有就用空快照
    /// </summary>
    private JsonObject BuildHostSnapshotObject()
        => BuildHostSnapshotObject(HostSnapshotProvider?.Invoke() ?? new PluginHostSnapshot());

    /// <summary>
    /// 把一个钩子事件广播出去：内置钩子先跑，之后外部插件各调一次
    /// 一个插件超时或报错只记一条日志，不往上抛，互不牵连
    /// </summary>
    public async Task RunHookAsync(PluginHookEvent hook, CancellationToken cancellationToken = default)
    {
        // The wire name is computed once and used for both the hook gate and the payload.
        var eventName = PluginHookNames.ToWire(hook);
        // One snapshot is shared by built-in and external hooks, so all of them see the same state
        // even if it changes during the awaits.
        var snapshot = HostSnapshotProvider?.Invoke() ?? new PluginHostSnapshot();
        // ToList copies the built-ins, so a Register call during an await can't break the
        // enumeration of the live list.
        foreach (var builtIn in _builtIns.OfType<IPluginHooks>().ToList())
        {
            try
            {
                await builtIn.OnHookAsync(hook, snapshot, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log?.Invoke("内置钩子失败：" + ex.Message);
            }
        }
        // Built-in hooks have already run, so they fire even when external plugins are disabled.
        if (_host is null)
        {
            return;
        }
        foreach (var plugin in _host.ByCapability(PluginCapability.Hooks))
        {
            // The gate here uses IsHookEnabled with the event name and manifest instead of
            // CapabilityEnabled, so hooks can be switched per event.
            if (!plugin.Enabled || plugin.LastError is not null || !FeaturesOf(plugin).IsHookEnabled(eventName, plugin.Manifest))
            {
                continue;
            }
            try
            {
                // Plugins are called one after another and replies are ignored, so a slow plugin
                // delays every plugin after it.
                await plugin.CallAsync(
                    "hook",
                    new JsonObject { ["event"] = eventName, ["host"] = BuildHostSnapshotObject(snapshot) },
                    TimeSpan.FromSeconds(5),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log?.Invoke($"插件 {plugin.Manifest.Id} 钩子 {eventName} 失败：{ex.Message}");
            }
        }
    }

    /// <summary>
    /// 插件的定时任务：只收打开了 tasks 能力的插件，到了间隔由调用方的计时循环去跑
    /// </summary>
    public IReadOnlyList<PluginTaskEntry> GetTaskSchedule()
    {
        // Lists every task spec of each plugin whose Tasks setting is on; running them is left to
        // the caller's timer.
        var list = new List<PluginTaskEntry>();
        if (_host is null)
        {
            return list;
        }
        foreach (var plugin in _host.ByCapability(PluginCapability.Tasks))
        {
            if (!CapabilityEnabled(plugin, PluginCapability.Tasks))
            {
                continue;
            }
            foreach (var spec in plugin.Manifest.Tasks)
            {
                list.Add(new PluginTaskEntry(plugin.Manifest.Id, plugin.Manifest.Name, spec));
            }
        }
        return list;
    }

    /// <summary>
    /// 单个定时任务调一次，失败转状态文案绝不抛：计时循环不能因为一个插件坏掉自己停摆
    /// </summary>
    public async Task<PluginActionResult> RunTaskAsync(string pluginId, string taskId, CancellationToken cancellationToken)
    {
        // All outcomes come back as results, never as exceptions, so a caller's loop keeps running
        // past a broken plugin.
        if (_host is null)
        {
            return PluginActionResult.Failure("插件功能已停用。");
        }
        // An unknown Id and a disabled plugin share one message that carries the Id.
        var plugin = _host.Plugins.FirstOrDefault(p => p.Manifest.Id == pluginId);
        if (plugin is null || !plugin.Enabled)
        {
            return PluginActionResult.Failure("插件不可用：" + pluginId);
        }
        if (!CapabilityEnabled(plugin, PluginCapability.Tasks))
        {
            return PluginActionResult.Failure("定时任务在插件设置里是关闭状态。");
        }
        try
        {
            var reply = await plugin.CallAsync(
                "task",
                new JsonObject { ["id"] = taskId, ["host"] = BuildHostSnapshotObject() },
                TimeSpan.FromSeconds(30),
                cancellationToken).ConfigureAwait(false);
            // A missing message gives Success with empty text. A non-string message makes GetValue
            // throw, and the catch turns that into a Failure.
            return PluginActionResult.Success(reply?["message"]?.GetValue<string>() ?? string.Empty);
        }
        catch (Exception ex)
        {
            return PluginActionResult.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Read on each action and task call and once per hook broadcast; when it is unset an empty
    /// PluginHostSnapshot is used.
    /// </summary>
    public Func<PluginHostSnapshot>? HostSnapshotProvider { get; set; }
}

/// <summary>
/// 插件声明的一个动作，带上所属插件的 Id 和名称
/// </summary>
public sealed record PluginActionEntry(string PluginId, string PluginName, PluginAction Action);
