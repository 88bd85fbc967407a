namespace ClashClient.Plugins;

/// <summary>插件调用或宿主服务失败（插件回了 error、宿主拒绝了请求）。</summary>
public sealed class PluginException(string message) : Exception(message);
