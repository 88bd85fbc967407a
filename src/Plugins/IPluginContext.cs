namespace ClashClient.DomainContracts;

/// <summary>InitializeAsync 时交给插件的上下文（内置插件都用不到它，眼下没有成员）。</summary>
public interface IPluginContext;
