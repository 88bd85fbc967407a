namespace ClashClient.Plugins;

/// <summary>宿主提供给插件的服务（实现见 <see cref="PluginBroker"/>；没有调用方经接口调用，所以不列成员）。</summary>
public interface IPluginBroker;
