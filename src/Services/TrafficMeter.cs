/*
 * Polls the controller's /connections endpoint and keeps a running total of bytes moved by proxied
 * connections. PollAsync fetches the JSON, ParseSamples turns each connection into an id, its
 * upload plus download total, and whether its chain leaves through a proxy. Accumulate then
 * compares each total with the value stored in _seen for that id and adds only the growth. The
 * _seen map and the running total carry across polls until Reset.
 */
using System.Net.Http;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ClashClient.Services
{
/// <summary>
/// 从 mihomo External-controller 的连接快照里累算"代理走掉的流量"。
/// 
/// 做法是对每条经代理的连接,把它的上传与下载之和相对首次看到时的值的增量累计起来;
/// 连接 ID 在快照中消失后不再记住,断开期间未观察到的流量不会被补估。
/// </summary>
public sealed class TrafficMeter : System.IDisposable
{
    private readonly HttpClient _http;
    private readonly string _url;
    /// <summary>
    /// Holds the last total seen for each proxied connection id. Entries are dropped once the id is
    /// absent from a snapshot.
    /// </summary>
    private readonly Dictionary<string, long> _seen = new(System.StringComparer.Ordinal);

    private long _proxiedBytes;

    /// <summary>累计的经代理的上传与下载字节数。</summary>
    public long ProxiedBytes => System.Threading.Interlocked.Read(ref _proxiedBytes);

    /// <summary>
    /// UseProxy is off so the local request is not routed through a system proxy. The secret is
    /// sent as a Bearer token on every request.
    /// </summary>
    public TrafficMeter(int controllerPort, string secret)
    {
        var handler = new HttpClientHandler { UseProxy = false, Proxy = null };
        _http = new HttpClient(handler) { Timeout = System.TimeSpan.FromSeconds(5) };
        _http.DefaultRequestHeaders.Authorization = new (scheme: "Bearer", parameter: secret);
        _url = $"http://127.0.0.1:{controllerPort}/connections";
    }

    /// <summary>开始一段新的计数:清空已见连接,累计值从 0 重新起算。</summary>
    public void Reset()
    {
        _seen.Clear();
        System.Threading.Interlocked.Exchange(ref _proxiedBytes, 0);
    }

    /// <summary>拉取一次快照,把新增量并入累计值,并返回当前累计值。</summary>
    public async Task<long> PollAsync(System.Threading.CancellationToken ct = default)
    {
        // A non-success status or a timeout surfaces as an exception from GetStringAsync, and
        // nothing is added to the total.
        var body = await _http.GetStringAsync(_url, ct).ConfigureAwait(false);
        var samples = ParseSamples(body);
        var delta = Accumulate(samples, _seen);
        System.Threading.Interlocked.Add(ref _proxiedBytes, delta);
        return ProxiedBytes;
    }

    /// <summary>
    /// 解析出连接快照。只保留带字符串 <c>id</c> 的条目;<c>upload</c>、<c>download</c>、<c>chains</c>
    /// 缺失或格式不符时按 0 或空处理,不会因此丢弃整次快照。
    /// </summary>
    public static IReadOnlyList<ConnectionSample> ParseSamples(string? json)
    {
        var list = new List<ConnectionSample>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return list;
        }

        // Malformed JSON throws JsonException from Parse rather than returning an empty list.
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("connections", out var connectionsElement) ||
            connectionsElement.ValueKind != JsonValueKind.Array)
        {
            return list;
        }

        foreach (var item in connectionsElement.EnumerateArray())
        {
            if (!item.TryGetProperty("id", out var idElement) ||
                idElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var upload = LongProperty(item, "upload");
            var download = LongProperty(item, "download");
            list.Add(new ConnectionSample(
                idElement.GetString() ?? string.Empty,
                upload + download,
                IsProxiedChains(ChainsOf(item))));
        }

        return list;
    }

    /// <summary>
    /// 把一次快照并入累计值,返回本次新增的经代理字节数。
    /// 同一连接跨两次快照时只补差值;首次看到的连接只记下基线,不计入增量。
    /// </summary>
    public static long Accumulate(IReadOnlyList<ConnectionSample> samples, Dictionary<string, long> seen)
    {
        long delta = 0;
        var visible = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var (id, total, proxied) in samples)
        {
            if (id.Length == 0)
            {
                continue;
            }
            visible.Add(id);
            if (!proxied)
            {
                continue;
            }

            // Bytes moved before a connection's first sighting are never counted.
            if (!seen.TryGetValue(id, out var previous))
            {
                // 第一次看到这条连接:记下当前值作为基线。
                seen[id] = total;
                continue;
            }

            // Example: totals of 100, then 250, then 80 add 0, then 150, then 0. The 80 becomes
            // the new baseline.
            if (total < previous)
            {
                // 终值倒退:以当前值为新基线,之后的增量照常计入。
                seen[id] = total;
                continue;
            }

            delta += total - previous;
            seen[id] = total;
        }

        // 本次快照里已经消失的 ID 不再记住。
        if (seen.Count > 0)
        {
            var stale = new List<string>();
            foreach (var id in seen.Keys)
            {
                if (!visible.Contains(id))
                {
                    stale.Add(id);
                }
            }
            foreach (var id in stale)
            {
                seen.Remove(id);
            }
        }

        return delta;
    }

    /// <summary>
    /// 链上出现 DIRECT、REJECT、REJECT-DROP、PASS 以外的任一非空出口,即算走代理。
    /// </summary>
    public static bool IsProxiedChains(IReadOnlyList<string> chains)
    {
        foreach (var chain in chains)
        {
            var name = chain?.Trim() ?? string.Empty;
            if (name.Length == 0)
            {
                continue;
            }
            // The four names are matched ignoring case. Example: ["DIRECT", "HK-01"] counts as
            // proxied, while ["DIRECT"] alone, or an empty chain, does not.
            if (name.Equals("DIRECT", System.StringComparison.OrdinalIgnoreCase) ||
                name.Equals("REJECT", System.StringComparison.OrdinalIgnoreCase) ||
                name.Equals("REJECT-DROP", System.StringComparison.OrdinalIgnoreCase) ||
                name.Equals("PASS", System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            return true;
        }
        return false;
    }

    private static IReadOnlyList<string> ChainsOf(JsonElement item)
    {
        if (!item.TryGetProperty("chains", out var chains) ||
            chains.ValueKind != JsonValueKind.Array)
        {
            return System.Array.Empty<string>();
        }
        var list = new List<string>();
        foreach (var entry in chains.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.String)
            {
                list.Add(entry.GetString() ?? string.Empty);
            }
        }
        return list;
    }

    private static long LongProperty(JsonElement item, string name)
    {
        if (!item.TryGetProperty(name, out var value))
        {
            return 0;
        }
        // Numbers that do not fit a long, such as fractions, count as 0, as do strings.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : 0;
    }

    public void Dispose()
    {
        _http.Dispose();
    }

    /// <summary>连接快照里用于累算流量的一项。</summary>
    public readonly record struct ConnectionSample(
        string Id,
        long Total,
        bool Proxied);
}
}
