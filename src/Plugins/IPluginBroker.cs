using System.Text.Json.Nodes;

namespace ClashClient.Plugins;

/// <summary>宿主提供给插件的服务：状态快照、受限的 HTTP，以及 <c>host.*</c> 请求的分派。</summary>
public interface IPluginBroker
{
    PluginHostSnapshot Snapshot();

    Task<PluginHttpResponse> HttpAsync(PluginHttpRequest request, CancellationToken cancellationToken);

    Task<JsonNode> HandleAsync(string method, JsonObject? parameters, CancellationToken cancellationToken);
}
