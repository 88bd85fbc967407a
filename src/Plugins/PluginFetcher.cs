/*
 * Fetches plugin repository files over HTTP with a 30-second timeout per attempt, trying one or
 * two routes in turn. The shared proxy settings decide the order, and a success on either route
 * rewrites PreferDirect so the next download starts with the route that last worked.
 */
using System.Net;
using System.Net.Http;

namespace ClashClient.Plugins;

/// <summary>
/// 下载插件仓库的索引和安装包。设了代理先走代理，代理不通再直连；直连成了就记下来，下次先直连。
/// </summary>
public sealed class PluginFetcher(PluginProxySettings proxy, Action<string> log)
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public async Task<byte[]> GetBytesAsync(string url)
    {
        var useProxy = proxy.Enabled && !string.IsNullOrWhiteSpace(proxy.Address);
        // Routes in order: true = through the proxy, false = direct.
        bool[] routes = !useProxy ? [false] : proxy.PreferDirect ? [false, true] : [true, false];
        for (var i = 0; ; i++)
        {
            try
            {
                var bytes = await GetAsync(url, routes[i]).ConfigureAwait(false);
                if (useProxy)
                {
                    proxy.PreferDirect = !routes[i];
                }
                return bytes;
            }
            catch (Exception ex) when (i + 1 < routes.Length)
            {
                log($"插件仓库{(routes[i] ? "经代理" : "直连")}访问失败，改为{(routes[i + 1] ? "经代理" : "直连")}：{ex.Message}");
            }
        }
    }

    private async Task<byte[]> GetAsync(string url, bool viaProxy)
    {
        var handler = new HttpClientHandler { UseProxy = viaProxy };
        if (viaProxy)
        {
            handler.Proxy = new WebProxy(proxy.Address.Trim());
        }
        using var client = new HttpClient(handler) { Timeout = Timeout };
        // The User-Agent falls back to version 0 when no version was built in.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ClashClient/" + (string.IsNullOrEmpty(BuildInfo.Version) ? "0" : BuildInfo.Version));
        using var response = await client.GetAsync(url).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{url} 返回 {(int)response.StatusCode}");
        }
        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }
}
