/*
 * Sends HTTP requests for plugins and dispatches their host.* calls. HttpAsync takes a typed
 * request and HandleAsync's "http" branch takes JSON parameters, and both run the same steps.
 * CheckUrlAsync validates the scheme and every resolved address. Only Content-Type and Accept
 * survive from the plugin's headers, and a body is attached only for POST, PUT or PATCH. The
 * response is read whole, then cut to MaxResponseBytes before UTF-8 decoding. All instances share
 * one static client whose handler refuses redirects and cookies, and through ConnectCheckedAsync
 * it resolves the host again at connect time.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ClashClient.Plugins;

/// <summary>一条 HTTP 请求。</summary>
public sealed class PluginHttpRequest
{
    /// <summary>Url.</summary>
    public string Url { get; init; } = "";

    /// <summary>GET / POST / PUT / DELETE…</summary>
    public string Method { get; init; } = "GET";

    /// <summary>请求头。</summary>
    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();

    /// <summary>请求体。</summary>
    public string Body { get; init; } = "";
}

/// <summary>一条 HTTP 响应。</summary>
public sealed class PluginHttpResponse
{
    /// <summary>Status.</summary>
    public int Status { get; init; }

    /// <summary>Body.</summary>
    public string Body { get; init; } = "";

    /// <summary>响应体超过上限被截了。</summary>
    public bool Truncated { get; init; }
}

/// <summary>插件经宿主发出的 HTTP 请求。</summary>
/// <remarks>
/// 拒绝访问内网与本机地址，不跟随重定向，不带 Cookie，并把返回给插件的响应体截到上限以内。
/// </remarks>
public sealed class PluginBroker : IPluginBroker
{
    /// <summary>响应体上限 1 MiB。</summary>
    public const int MaxResponseBytes = 1024 * 1024;

    /// <summary>总超时。</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Matching ignores case, so "accept" or "content-type" match; any other header a plugin sends
    /// is dropped without error.
    /// </summary>
    private static readonly HashSet<string> AllowedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content-Type", "Accept"
    };

    /// <summary>
    /// This client is static and shared by every broker. With redirects off, a 3xx reaches the
    /// plugin as its own status.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectCallback = ConnectCheckedAsync
    }) { Timeout = Timeout };

    /// <summary>
    /// Invoked on every Snapshot call, so each read reflects the host's state at that moment.
    /// </summary>
    private readonly Func<PluginHostSnapshot> _snapshot;
    /// <summary>
    /// Optional; only a URL refused for a blocked address is logged.
    /// </summary>
    private readonly Action<string>? _log;

    public PluginBroker(Func<PluginHostSnapshot> snapshot, Action<string>? log = null)
    {
        _snapshot = snapshot;
        _log = log;
    }

    /// <summary>读一份宿主信息。</summary>
    public PluginHostSnapshot Snapshot() => _snapshot();

    /// <summary>发一条 HTTP 请求。</summary>
    public async Task<PluginHttpResponse> HttpAsync(PluginHttpRequest request, CancellationToken cancellationToken)
    {
        // Validation runs before the message is built, so a refused URL never reaches the client
        // and the caller gets a PluginException carrying the reason text.
        var checkError = await CheckUrlAsync(request.Url, cancellationToken).ConfigureAwait(false);
        if (checkError != null)
        {
            throw new PluginException(checkError);
        }

        using var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url);
        string? contentType = null;
        foreach (var header in request.Headers)
        {
            // Content-Type 是内容头，请求头收不下，留给请求体。
            if (AllowedHeaders.Contains(header.Key) && !message.Headers.TryAddWithoutValidation(header.Key, header.Value))
            {
                // Only Content-Type lands here, since Accept is taken as a request header; the
                // value is used later only if a body is attached.
                contentType = header.Value;
            }
        }

        // Example: a DELETE with a body, or a POST with an empty body, sends no content; "post"
        // still qualifies because the check upper-cases the method.
        if (request.Body.Length > 0 && request.Method.ToUpperInvariant() is ("POST" or "PUT" or "PATCH"))
        {
            message.Content = new StringContent(request.Body, Encoding.UTF8, ContentType(contentType));
        }

        // Non-success statuses do not throw; they come back to the plugin as numbers.
        using var response = await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // Example: a 1,048,577-byte body gives Truncated = true and only the first 1,048,576 bytes
        // are decoded; a multibyte character split at the cut decodes as a replacement character.
        var truncated = bytes.Length > MaxResponseBytes;
        return new PluginHttpResponse
        {
            Status = (int)response.StatusCode,
            Body = Encoding.UTF8.GetString(truncated ? bytes.AsSpan(0, MaxResponseBytes) : bytes),
            Truncated = truncated
        };
    }

    /// <summary>把插件发来的一条 <c>host.*</c> 请求分派到实际能力上。</summary>
    public async Task<JsonNode> HandleAsync(string method, JsonObject? parameters, CancellationToken cancellationToken)
    {
        // The name is trimmed and lower-cased, so " Snapshot " works; a null name becomes empty
        // and falls to the default, which throws.
        switch ((method ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "snapshot":
                return PluginRegistry.BuildHostSnapshotObject(Snapshot());
            case "http":
                return await HandleHttpAsync(parameters, cancellationToken).ConfigureAwait(false);
            default:
                throw new PluginException("宿主不支持这个服务：" + method);
        }
    }

    private async Task<JsonNode> HandleHttpAsync(JsonObject? parameters, CancellationToken cancellationToken)
    {
        // A missing url or body becomes an empty string and a missing method becomes GET; an empty
        // url then fails the absolute-URL check. GetValue<string> throws if a field holds a
        // non-string JSON value.
        var url = parameters?["url"]?.GetValue<string>() ?? string.Empty;
        // Normalised here, so the HttpMethod built below and the body check both see the
        // upper-case form.
        var httpMethod = (parameters?["method"]?.GetValue<string>() ?? "GET").Trim().ToUpperInvariant();
        var body = parameters?["body"]?.GetValue<string>() ?? string.Empty;

        var checkError = await CheckUrlAsync(url, cancellationToken).ConfigureAwait(false);
        if (checkError != null)
        {
            throw new PluginException(checkError);
        }

        using var request = new HttpRequestMessage(new HttpMethod(httpMethod), url);
        string? contentType = null;
        // Headers count only when given as a JSON object; anything else is ignored, as are null
        // values inside it.
        if (parameters?["headers"] is JsonObject headers)
        {
            foreach (var header in headers)
            {
                // Content-Type 是内容头，请求头收不下，留给请求体。
                if (AllowedHeaders.Contains(header.Key) && header.Value != null
                    && !request.Headers.TryAddWithoutValidation(header.Key, header.Value.GetValue<string>()))
                {
                    contentType = header.Value.GetValue<string>();
                }
            }
        }

        if (body.Length > 0 && httpMethod is ("POST" or "PUT" or "PATCH"))
        {
            request.Content = new StringContent(body, Encoding.UTF8, ContentType(contentType));
        }

        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        var truncated = bytes.Length > MaxResponseBytes;
        // Same 1 MiB cut as HttpAsync; the slice is copied to an array before decoding.
        var slice = truncated ? bytes.AsSpan(0, MaxResponseBytes).ToArray() : bytes;
        return new JsonObject
        {
            ["status"] = (int)response.StatusCode,
            ["body"] = Encoding.UTF8.GetString(slice),
            ["truncated"] = truncated
        };
    }

    /// <summary>请求体的类型：插件给的 Content-Type，没给或写坏了按纯文本。</summary>
    private static MediaTypeHeaderValue ContentType(string? value)
        => MediaTypeHeaderValue.TryParse(value, out var parsed) ? parsed : new MediaTypeHeaderValue("text/plain") { CharSet = "utf-8" };

    /// <summary>
    /// 真正连接时再解析一次，只连通过检查的地址：两次解析的结果可能不同，连的必须是查过的那个。
    /// 经代理时连的是代理本身，目标由代理去解析。
    /// </summary>
    private static async ValueTask<Stream> ConnectCheckedAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        // The addresses resolved here are both the ones checked and the ones connected to, so no
        // other lookup result sits between check and connect.
        var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken).ConfigureAwait(false);
        // Direct when the endpoint host is the request's own host; through a proxy the endpoint
        // names the proxy, the names differ, and the block below is skipped.
        var direct = string.Equals(context.DnsEndPoint.Host, context.InitialRequestMessage.RequestUri?.IdnHost, StringComparison.OrdinalIgnoreCase);
        // One blocked address refuses the whole host, as in CheckUrlAsync.
        if (direct && addresses.Any(IsBlocked))
        {
            throw new PluginException("不允许访问内网或本机地址");
        }

        // A socket created without an address family is dual-mode where the OS supports IPv6, so
        // it can reach both IPv4 and IPv6 results.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            // ConnectAsync tries the addresses in turn until one accepts.
            await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, cancellationToken).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // The socket has not yet been handed to a stream, so it is disposed here before the
            // exception is rethrown.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>校验一个 URL 能不能发。</summary>
    private async Task<string?> CheckUrlAsync(string url, CancellationToken cancellationToken)
    {
        // Relative and malformed URLs are refused here; TryCreate does not throw.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return "地址不是合法的绝对 URL";
        }

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return "只允许 http 与 https";
        }

        IPAddress[] addresses;
        try
        {
            // DnsSafeHost drops IPv6 brackets, and an IP literal comes back as itself, so literals
            // face the same address check.
            addresses = await Dns.GetHostAddressesAsync(uri.DnsSafeHost, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any failure, cancellation included, becomes this message instead of an exception.
            return "域名解析失败";
        }

        if (addresses.Length == 0)
        {
            return "域名解析结果为空";
        }

        // Every address must pass: a host resolving to one public and one private address is
        // refused.
        foreach (var address in addresses)
        {
            if (IsBlocked(address))
            {
                _log?.Invoke("插件请求被拒绝（内网地址）：" + uri.Host);
                return "不允许访问内网或本机地址";
            }
        }

        return null;
    }

    /// <summary>判断一个地址是不是内网。</summary>
    public static bool IsBlocked(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (IPAddress.IsLoopback(address))
        {
            return true;
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            if (b[0] == 10)
            {
                return true; // 10.0.0.0/8
            }

            if (b[0] == 172 && b[1] is >= 16 and <= 31)
            {
                return true; // 172.16.0.0/12
            }

            if (b[0] == 192 && b[1] == 168)
            {
                return true; // 192.168.0.0/16
            }

            if (b[0] == 169 && b[1] == 254)
            {
                return true; // 169.254.0.0/16 链路本地
            }

            if (b[0] == 0)
            {
                return true; // 0.0.0.0/8
            }

            if (b[0] == 100 && b[1] is >= 64 and <= 127)
            {
                return true; // 100.64.0.0/10 运营商级 NAT
            }

            if (b[0] >= 224)
            {
                return true; // 224.0.0.0/4 组播和 240.0.0.0/4
            }

            return false;
        }

        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            // .NET 的属性判断是 RFC 的「站点局部」，不含 ULA，这里单补一个前缀。
            if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast)
            {
                return true;
            }

            // Clearing the lowest bit makes fc and fd both match: fd12:: gives 0xFD & 0xFE = 0xFC.
            return (address.GetAddressBytes()[0] & 0xFE) == 0xFC; // fc00::/7 ULA
        }

        // Any family other than IPv4 and IPv6 is blocked.
        return true;
    }
}
