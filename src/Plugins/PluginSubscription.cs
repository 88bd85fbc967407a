using ClashClient.DomainContracts;

namespace ClashClient.Plugins;

/// <summary>插件订阅的一条记录。</summary>
public sealed record PluginSubscription(string PluginId, string Name, string Kind, string Url);
