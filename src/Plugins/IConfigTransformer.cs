/*
 * Plugin contract that takes config YAML and returns rewritten YAML.
 */
namespace ClashClient.Plugins;

/// <summary>连接前改写配置。</summary>
public interface IConfigTransformer : IPlugin
{
    Task<string> TransformAsync(string yaml, CancellationToken cancellationToken);
}
