/*
 * Wraps host-supplied delegates, each passed in through a primary constructor, as plugins: a node
 * source, a config transformer, a tray notifier, a speed tester and a node selector. Each class
 * pairs a fixed metadata record with one working method that hands its arguments straight to the
 * stored delegate, so all real behaviour lives with whoever builds the instance. Initialization
 * and shutdown are no-ops in every class, so the delegate is the only state and no call order is
 * required.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ClashClient.DomainContracts;
using ClashClient.Services;

namespace ClashClient.Plugins;

/// <summary>面板下发的节点列表。包这一层的意义在于：节点的"来源"可以被替换（比如换成别的面板）。</summary>
public sealed class BuiltInNodeSource(Func<CancellationToken, Task<IReadOnlyList<NodeEntry>>> get) : INodeSource
{
    /// <summary>
    /// Built once per instance and returned on every read; the single capability listed matches the
    /// interface this class implements.
    /// </summary>
    public PluginMetadata Metadata { get; } = new()
    {
        Id = "builtin.panel-nodes",
        Name = "站内节点",
        Version = "1.0.0",
        Description = "面板下发的节点列表",
        Capabilities = [PluginCapability.NodeSource],
    };

    /// <summary>
    /// Nothing to set up: the delegate is ready from construction, so the context is ignored.
    /// </summary>
    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// No await or try wraps the call, so the delegate's task, including a fault or a cancellation,
    /// reaches the caller unchanged.
    /// </summary>
    public Task<IReadOnlyList<NodeEntry>> GetNodesAsync(CancellationToken cancellationToken) => get(cancellationToken);
}

/// <summary>外源订阅的节点合并。</summary>
public sealed class BuiltInConfigTransformer(Func<string, CancellationToken, Task<string>> transform) : IConfigTransformer
{
    /// <summary>
    /// The capability ConfigTransformer mirrors the implemented interface, as each class here does
    /// with its own kind.
    /// </summary>
    public PluginMetadata Metadata { get; } = new()
    {
        Id = "builtin.external-subscription-merge",
        Name = "外源订阅合并",
        Version = "1.0.0",
        Description = "把启用的外源订阅节点并进面板下发的配置",
        Capabilities = [PluginCapability.ConfigTransformer],
    };

    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// The YAML text is neither checked nor copied here; the result is exactly the string the
    /// delegate produces.
    /// </summary>
    public Task<string> TransformAsync(string yaml, CancellationToken cancellationToken)
        => transform(yaml, cancellationToken);
}

/// <summary>连接/断开时的托盘气泡。</summary>
public sealed class BuiltInNotifier(Action<string, string> notify) : IPlugin
{
    /// <summary>
    /// This class implements only IPlugin, so the Notification capability is the sole marker of its
    /// role.
    /// </summary>
    public PluginMetadata Metadata { get; } = new()
    {
        Id = "builtin.tray-notify",
        Name = "托盘提示",
        Version = "1.0.0",
        Description = "连接/断开时在托盘弹一个气泡",
        Capabilities = [PluginCapability.Notification],
    };

    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Synchronous: returns once the delegate returns, and any exception it throws surfaces to the
    /// caller.
    /// </summary>
    public void Notify(string title, string body) => notify(title, body);
}

/// <summary>内核测速（并发探测各节点时延）。</summary>
public sealed class BuiltInSpeedTester(
    Func<IReadOnlyList<string>, IProgress<SpeedTestResult>, CancellationToken, Task<IReadOnlyList<SpeedTestResult>>> measure) : ISpeedTester
{
    /// <summary>
    /// The Id is a fixed string, so every instance of this class reports the same identity.
    /// </summary>
    public PluginMetadata Metadata { get; } = new()
    {
        Id = "builtin.kernel-speedtest",
        Name = "内核测速",
        Version = "1.0.0",
        Description = "经内核逐个探测节点时延",
        Capabilities = [PluginCapability.SpeedTester],
    };

    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Goes through the progress overload with null, so the caller gets results only when the whole
    /// task completes.
    /// </summary>
    public Task<IReadOnlyList<SpeedTestResult>> TestAsync(IReadOnlyList<string> nodeNames, CancellationToken cancellationToken)
        => TestAsync(nodeNames, null, cancellationToken);

    /// <summary>
    /// Progress overload: each result is reported as it arrives. A null progress is passed on as
    /// is; the measuring delegate only reports through <c>progress?.Report</c>.
    /// </summary>
    public Task<IReadOnlyList<SpeedTestResult>> TestAsync(IReadOnlyList<string> nodeNames, IProgress<SpeedTestResult>? progress, CancellationToken cancellationToken)
        => measure(nodeNames, progress!, cancellationToken);
}

/// <summary>按测得的时延和测速排名自动选节点。</summary>
public sealed class BuiltInNodeSelector(Func<IReadOnlyList<NodeEntry>, CancellationToken, Task<string?>> select) : INodeSelector
{
    /// <summary>
    /// Describes the ranking-based choice, but the choice itself is made entirely inside the
    /// delegate.
    /// </summary>
    public PluginMetadata Metadata { get; } = new()
    {
        Id = "builtin.auto-select",
        Name = "自动选节点",
        Version = "1.0.0",
        Description = "按时延和测速排名挑一个节点",
        Capabilities = [PluginCapability.NodeSelector],
    };

    /// <summary>
    /// No setup or teardown, so the selector can be used right after construction.
    /// </summary>
    public Task InitializeAsync(IPluginContext context, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task ShutdownAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Null from the delegate means "no choice" and is handed back as is.</summary>
    public Task<string?> SelectAsync(IReadOnlyList<NodeEntry> nodes, CancellationToken cancellationToken) => select(nodes, cancellationToken);
}
