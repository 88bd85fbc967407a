/*
 * Tests the external subscription flow. SubscriptionStore keeps entries in a temp directory,
 * SubscriptionService fetches from a loopback HTTP server or a file, validates and caches the
 * nodes, and MergeIntoConfig folds them into a panel-supplied Clash YAML. Two helpers repeat the
 * main window's call sequences: one merges fetched or cached nodes and reports each outcome to the
 * store, the other imports plugin-provided subscriptions once. Results are checked by reparsing
 * the YAML with YamlDotNet and inspecting names, group members and scalar styles.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using ClashClient.Models;
using ClashClient.Plugins;
using ClashClient.Services;
using Xunit;
using YamlDotNet.RepresentationModel;

namespace ClashClient.Tests;

public sealed class SubscriptionTests : IDisposable
{
    /// <summary>
    /// Panel config with one HK proxy, a url-test group and a select group that both list it, and a
    /// rule sending everything through the select group.
    /// </summary>
    private const string PanelYaml = """
        mixed-port: 7890
        proxies:
          - name: 'HK'
            type: ss
            server: panel-hk.example
            port: 443
            cipher: aes-128-gcm
            password: p
        proxy-groups:
          - name: 自动
            type: url-test
            proxies:
              - 'HK'
          - name: 节点选择
            type: select
            proxies:
              - 自动
              - 'HK'
        rules:
          - MATCH,节点选择
        """;

    /// <summary>
    /// Subscription body that mixes flow and block mappings. It has a password containing a single
    /// quote, a port given as a quoted string, a second proxy that reuses the name HK, and an entry
    /// with only a name that must be dropped, leaving three usable nodes.
    /// </summary>
    private const string ClashSub = """
        port: 7890
        proxies:
          - {name: HK, type: ss, server: a.example, port: 8388, cipher: chacha20-ietf-poly1305, password: "x'y", udp: true}
          - name: JP
            type: vmess
            server: b.example
            port: "443"
            uuid: 11111111-2222-3333-4444-555555555555
            alterId: 0
            network: ws
            servername: b.example
            ws-opts: {path: /ws}
          - name: HK
            type: trojan
            server: c.example
            port: 443
            password: t
            sni: c.example
            skip-cert-verify: false
          - {name: broken}
        proxy-groups:
          - {name: PROXY, type: select, proxies: [HK, JP]}
        """;

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "subs-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// UseProxy is off so requests to the loopback server never go through a system proxy; the
    /// short timeout bounds a stuck request.
    /// </summary>
    private readonly HttpClient _http = new(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(5) };

    public void Dispose()
    {
        _http.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Every service instance gets the same cache path in the test directory, so a new service can
    /// read what an earlier one cached.
    /// </summary>
    private SubscriptionService NewService() => new(Path.Combine(_dir, "subscriptions.cache"), _http);

    [Fact]
    public async Task ClashSubscription_IsFetchedParsedAndMergedIntoPanelConfig()
    {
        using var server = new SubServer(ClashSub);
        var store = new SubscriptionStore(_dir);
        store.Add("本站订阅", SubscriptionKind.Panel, "https://panel.example");
        var sub = store.Add("机场", SubscriptionKind.Clash, server.Url);

        // The panel entry is enabled but skipped by the merge helper, so only the local server is
        // fetched.
        var merged = Yaml(await MergeLikeMainWindowAsync(store, NewService(), PanelYaml));

        var proxies = Seq(merged, "proxies");
        // Colliding names take the suffix, and later collisions add a counter. The subscription's
        // first HK clashes with the panel's HK and becomes "HK ·外源"; its second HK becomes "HK
        // ·外源2"; JP keeps its name.
        Assert.Equal(new[] { "HK", "HK ·外源", "JP", "HK ·外源2" }, proxies.Select(p => Str(p, "name")));
        var select = Seq(merged, "proxy-groups").Single(g => Str(g, "name") == "节点选择");
        // New nodes are appended to the select group after its existing members, while the
        // url-test group keeps its single member, as the next line checks.
        Assert.Equal(new[] { "自动", "HK", "HK ·外源", "JP", "HK ·外源2" }, Seq(select, "proxies").Select(n => ((YamlScalarNode)n).Value));
        Assert.Single(Seq(Seq(merged, "proxy-groups").Single(g => Str(g, "name") == "自动"), "proxies"));

        var ss = (YamlMappingNode)proxies[1];
        Assert.Equal("x'y", Str(ss, "password"));
        Assert.Equal("a.example", Str(ss, "server"));
        // The port must come out unquoted so it stays a number; the vmess port that arrived as the
        // string "443" is also written plain.
        AssertPlain(ss, "port", "8388");
        AssertPlain(ss, "udp", "true");
        var vmess = (YamlMappingNode)proxies[2];
        AssertPlain(vmess, "port", "443");
        Assert.Equal("b.example", Str(vmess, "servername"));
        Assert.Equal("ws", Str(vmess, "network"));
        Assert.Equal("c.example", Str(proxies[3], "sni"));
        AssertPlain((YamlMappingNode)proxies[3], "skip-cert-verify", "false");

        // A panel config with an empty inline proxies list and a chosen group that only uses providers.
        var bare = Yaml(SubscriptionService.MergeIntoConfig("proxies: []\nproxy-groups:\n  - name: 节点选择\n    type: select\n    use:\n      - p\n",
            [new SubscriptionNode { Name = "JP", Type = "ss", Server = "b.example", Port = 1 }]).Yaml);
        // The group had only a use key and no proxies key. The merge gives it a proxies list
        // holding just the new node, and the empty inline proxies list gains the node too.
        Assert.Equal("JP", Str(Seq(bare, "proxies").Single(), "name"));
        Assert.Equal("JP", ((YamlScalarNode)Seq(Seq(bare, "proxy-groups").Single(), "proxies").Single()).Value);

        var recorded = store.Get(sub.Id);
        // NodeCount counts the three usable nodes out of four listed. A successful fetch leaves
        // LastError empty and sets LastFetchAt.
        Assert.Equal(3, recorded.NodeCount);
        Assert.Equal(string.Empty, recorded.LastError);
        Assert.NotNull(recorded.LastFetchAt);
    }

    [Fact]
    public async Task FailingSource_FallsBackToItsCache()
    {
        using var server = new SubServer(ClashSub);
        var store = new SubscriptionStore(_dir);
        var sub = store.Add("机场", SubscriptionKind.Clash, server.Url);
        // A file entry whose path never exists has no cache to fall back on.
        var never = store.Add("没拉到过", SubscriptionKind.File, Path.Combine(_dir, "missing.yaml"));
        await MergeLikeMainWindowAsync(store, NewService(), PanelYaml);

        server.Body = null; // 之后只回 500
        // The second pass uses a fresh service, so the subscription's nodes can only come from the
        // cache file written during the first pass.
        var merged = await MergeLikeMainWindowAsync(store, NewService(), PanelYaml);

        var proxies = Seq(Yaml(merged), "proxies");
        // The panel's HK plus three cached nodes; the missing file adds nothing.
        Assert.Equal(4, proxies.Count);
        // 从缓存读回的 bool 仍写成不带引号的 true
        AssertPlain((YamlMappingNode)proxies[1], "udp", "true");
        Assert.Equal("x'y", Str(proxies[1], "password"));
        var failed = store.Get(sub.Id);
        // On failure the store keeps the cached node count but records the error. The
        // never-fetched entry shows zero nodes and the same error prefix.
        Assert.Equal(3, failed.NodeCount);
        Assert.StartsWith("下载失败", failed.LastError);
        Assert.Equal(0, store.Get(never.Id).NodeCount);
        Assert.StartsWith("下载失败", store.Get(never.Id).LastError);
    }

    /// <summary>
    /// Rows cover an empty body, a page with no proxies key, unparsable YAML at top level and
    /// inside a proxy entry, an empty list, and proxies lacking type and server. Each reason is
    /// matched as a substring of the error.
    /// </summary>
    [Theory]
    [InlineData("", "订阅内容为空")]
    [InlineData("<html><body>请登录</body></html>", "没有 proxies")]
    [InlineData("proxies: [", "不是有效的 Clash 配置")]
    [InlineData("proxies:\n  - name: a\n    type: [ss\n    server: 1.2.3.4\n", "不是有效的 Clash 配置")]
    [InlineData("proxies: []", "订阅里没有可用的节点")]
    [InlineData("proxies:\n  - {name: a, port: 1}\n", "订阅里没有可用的节点")]
    public async Task UnusableContent_FailsWithReason(string raw, string reason)
    {
        Directory.CreateDirectory(_dir);
        var file = Path.Combine(_dir, "sub.yaml");
        File.WriteAllText(file, raw);
        // The entry is built directly with its kind as the stored string, without going through
        // the store.
        var result = await NewService().FetchAsync(new SubscriptionEntry { Id = "f", Kind = "file", Url = file });
        Assert.False(result.Success);
        Assert.Contains(reason, result.Error);
        // A failed fetch leaves no cached nodes for that id.
        Assert.Empty(NewService().LoadCache("f"));
    }

    [Fact]
    public void Store_IsSavedReloadedAndReordered()
    {
        var store = new SubscriptionStore(_dir);
        var panel = store.Add("本站订阅", SubscriptionKind.Panel, "https://panel.example");
        var a = store.Add("A", SubscriptionKind.Clash, "https://a.example/sub");
        var b = store.Add("B", SubscriptionKind.File, @"C:\sub\b.yaml");
        var c = store.Add(new SubscriptionEntry { Name = "C", Url = "https://c.example/sub", ProvidedBy = "demo.plugin" });
        // Duplicate detection trims the URL and ignores case, so a URL that differs from A's only
        // in spacing and letter case still throws.
        Assert.Throws<InvalidOperationException>(() => store.Add("dup", SubscriptionKind.Clash, " HTTPS://A.example/sub "));
        Assert.True(store.SetEnabled(b.Id, false));
        Assert.True(store.SetCurrent(b.Id));
        Assert.True(store.Move(c.Id, 0));
        // Reorder tolerates unknown and repeated ids. After the Move the order is C, panel, A, B;
        // moving A to the front gives A, C, panel, B, which is checked after reload.
        Assert.True(store.Reorder(new[] { a.Id, "missing", a.Id }));
        var edited = store.Get(a.Id);
        edited.Url = "https://a2.example/sub";
        Assert.True(store.Update(edited));
        edited.Url = c.Url;
        // Changing A's URL to C's collides with another entry, so Update throws just like Add.
        Assert.Throws<InvalidOperationException>(() => store.Update(edited));

        // A second store over the same directory shows that all of the above was persisted with no
        // explicit Save.
        var reloaded = new SubscriptionStore(_dir);
        Assert.Equal(new[] { a.Id, c.Id, panel.Id, b.Id }, reloaded.List().Select(e => e.Id));
        Assert.Equal(b.Id, reloaded.CurrentId);
        // Disabling B removes it from ListEnabled but not from List, and B can still be the
        // current entry.
        Assert.Equal(new[] { a.Id, c.Id, panel.Id }, reloaded.ListEnabled().Select(e => e.Id));
        Assert.Equal("https://a2.example/sub", reloaded.Get(a.Id).Url);
        Assert.Equal("demo.plugin", reloaded.Get(c.Id).ProvidedBy);
        Assert.True(reloaded.Get(panel.Id).IsPanel);
        Assert.True(reloaded.Remove(b.Id));
        // Removing the current entry also clears the saved CurrentId.
        Assert.Equal(string.Empty, new SubscriptionStore(_dir).CurrentId);
    }

    [Fact]
    public void PluginSubscription_IsImportedOnceAndNotAgainAtNextStart()
    {
        var subs = new[]
        {
            new PluginSubscription("demo.plugin", "插件订阅1", "clash", "https://p.example/1"),
            new PluginSubscription("demo.plugin", "插件订阅2", "clash", "https://p.example/2"),
        };
        // The first start imports both. The second store finds them by plugin id and URL, imports
        // none, and keeps the count at two.
        Assert.Equal(2, ImportLikeMainWindow(new SubscriptionStore(_dir), subs));
        var nextStart = new SubscriptionStore(_dir);
        Assert.Equal(0, ImportLikeMainWindow(nextStart, subs));
        Assert.Equal(2, nextStart.Count);
        Assert.All(nextStart.List(), e => Assert.Equal("demo.plugin", e.ProvidedBy));
    }

    // MainWindow.ImportPluginSubscriptions 的调用顺序。
    private static int ImportLikeMainWindow(SubscriptionStore store, IReadOnlyList<PluginSubscription> subs)
    {
        var existing = store.List();
        var imported = 0;
        foreach (var item in subs)
        {
            // The plugin id must match exactly but the URL match ignores case, so a change in URL
            // casing does not import the entry again.
            if (existing.Any(entry => string.Equals(entry.ProvidedBy, item.PluginId, StringComparison.Ordinal)
                && string.Equals(entry.Url, item.Url, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Every import is a Clash entry tagged with the plugin id, which the check above
            // relies on at the next start.
            store.Add(new SubscriptionEntry { Name = item.Name, Kind = SubscriptionEntry.KindName(SubscriptionKind.Clash), Url = item.Url, Enabled = true, ProvidedBy = item.PluginId });
            imported++;
        }
        // Saves only when at least one entry was added.
        if (imported > 0) store.Save();
        return imported;
    }

    // MainWindow.MergeExternalSubscriptionsAsync 的调用顺序。
    private static async Task<string> MergeLikeMainWindowAsync(SubscriptionStore store, SubscriptionService service, string panelYaml)
    {
        var all = new List<SubscriptionNode>();
        // The panel entry is skipped because the panel config itself is the base that nodes are
        // merged into.
        foreach (var entry in store.ListEnabled().Where(e => !e.IsPanel))
        {
            var result = await service.FetchAsync(entry);
            if (result.Success)
            {
                all.AddRange(result.Nodes);
                store.ReportFetch(entry.Id, result.NodeCount);
            }
            else
            {
                // On failure the cached nodes are used instead, and the store records their count
                // with the error, so a source keeps its last good nodes.
                var cached = service.LoadCache(entry.Id);
                all.AddRange(cached);
                store.ReportFetch(entry.Id, cached.Count, result.Error);
            }
        }
        // With no external nodes the panel YAML is returned unchanged; otherwise all collected
        // nodes are merged, and the suffix is used to rename clashes.
        return all.Count == 0 ? panelYaml : SubscriptionService.MergeIntoConfig(panelYaml, all, " ·外源").Yaml;
    }

    private static YamlMappingNode Yaml(string text)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(text));
        // Only the first document is read, and the root is cast to a mapping; any other shape
        // fails the test.
        return (YamlMappingNode)stream.Documents[0].RootNode;
    }

    /// <summary>
    /// This accessor and Str below cast without checks, so a missing key or a wrong node kind
    /// throws and fails the test.
    /// </summary>
    private static IList<YamlNode> Seq(YamlNode map, string key) => ((YamlSequenceNode)((YamlMappingNode)map)[key]).Children;

    private static string? Str(YamlNode map, string key) => ((YamlScalarNode)((YamlMappingNode)map)[key]).Value;

    private static void AssertPlain(YamlMappingNode map, string key, string value)
    {
        var scalar = (YamlScalarNode)map[key];
        Assert.Equal(value, scalar.Value);
        // Plain style means unquoted, so a YAML reader sees numbers and booleans rather than
        // strings.
        Assert.Equal(YamlDotNet.Core.ScalarStyle.Plain, scalar.Style);
    }

    /// <summary>本机回环上的最小 HTTP 服务:Body 为 null 时回 500。</summary>
    private sealed class SubServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Url reads back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public SubServer(string? body)
        {
            Body = body;
            _listener.Start();
            // Serving runs in the background and its task is discarded; the loop ends when Stop
            // makes the pending accept throw.
            _ = ServeAsync();
        }

        /// <summary>
        /// Read on each request, so a test can switch to error responses partway by setting it to
        /// null.
        /// </summary>
        public string? Body { get; set; }

        public string Url => $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/sub";

        private async Task ServeAsync()
        {
            while (true)
            {
                TcpClient client;
                // Any accept failure, including the one caused by Stop, ends the loop quietly.
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                // One request per connection: the response sends Connection: close, and the client
                // is disposed after writing.
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // Only the request headers are consumed; a GET has no body, so the first empty
                    // line ends the request.
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                    // A null Body sends a short text with status 500. Content-Length uses the
                    // UTF-8 byte count, so non-ASCII YAML is framed correctly.
                    var body = Encoding.UTF8.GetBytes(Body ?? "error");
                    var head = (Body is null ? "HTTP/1.1 500 Internal Server Error" : "HTTP/1.1 200 OK")
                        + $"\r\nContent-Type: text/yaml; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                    await stream.WriteAsync(body);
                }
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
