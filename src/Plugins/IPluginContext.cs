using ClashClient.Plugins;

namespace ClashClient.DomainContracts;

/// <summary>InitializeAsync 时交给插件的上下文：插件经它使用宿主的服务。</summary>
public interface IPluginContext
{
    IPluginBroker Host { get; }
}
