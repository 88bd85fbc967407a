// 替身：mihomo 内核（本项目不重建真正的内核）。只做客户端用到的部分：
// 从 -f 指定的文件或标准输入（-f -）读配置；在 external-controller 上提供 /version、/proxies、
// /proxies/{name}/delay、/group/{name}/delay、/connections（Bearer 密钥）；延迟 = 在超时内 TCP 连上节点 server:port 的耗时；
// mixed-port 上转发明文 HTTP CONNECT（直接转发，不实现代理协议），连接记在配置首个代理组当前选中的节点名下。
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using YamlDotNet.RepresentationModel;

string? configPath = null;
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "-f") configPath = args[i + 1];
    else if (args[i] == "-d") Directory.CreateDirectory(args[i + 1]);
}
if (configPath is null)
{
    Console.Error.WriteLine("用法：mihomo -d <工作目录> -f <配置文件|->");
    return 2;
}

StubConfig config;
try
{
    var text = configPath == "-"
        ? new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)).ReadToEnd()
        : File.ReadAllText(configPath);
    config = StubConfig.Parse(text);
}
catch (Exception ex)
{
    Console.Error.WriteLine("配置无效：" + ex.Message);
    return 1;
}

var kernel = new StubKernel(config);
try
{
    kernel.Start();
}
catch (Exception ex) when (ex is SocketException or HttpListenerException)
{
    Console.Error.WriteLine("端口监听失败：" + ex.Message);
    return 1;
}
Console.WriteLine($"controller {config.ControllerHost}:{config.ControllerPort}, mixed-port {config.MixedPort}");
await Task.Delay(Timeout.Infinite);
return 0;

sealed record StubProxy(string Name, string Type, string Server, int Port);

sealed record StubGroup(string Name, string Type, List<string> Members);

sealed class StubConfig
{
    public int MixedPort { get; private init; }
    public string BindAddress { get; private init; } = "127.0.0.1";
    public string ControllerHost { get; private init; } = "127.0.0.1";
    public int ControllerPort { get; private init; }
    public string Secret { get; private init; } = string.Empty;
    public string Mode { get; private init; } = "rule";
    public List<StubProxy> Proxies { get; } = new();
    public List<StubGroup> Groups { get; } = new();

    public static StubConfig Parse(string text)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(text));
        if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode root)
            throw new InvalidDataException("顶层不是映射");

        var controller = Scalar(root, "external-controller") ?? throw new InvalidDataException("缺少 external-controller");
        var colon = controller.LastIndexOf(':');
        var bind = Scalar(root, "bind-address");
        var config = new StubConfig
        {
            MixedPort = int.Parse(Scalar(root, "mixed-port") ?? "0"),
            BindAddress = bind is null or "*" ? "127.0.0.1" : bind,
            ControllerHost = colon > 0 ? controller[..colon] : "127.0.0.1",
            ControllerPort = int.Parse(controller[(colon + 1)..]),
            Secret = Scalar(root, "secret") ?? string.Empty,
            Mode = Scalar(root, "mode") ?? "rule",
        };
        foreach (var map in Items(root, "proxies"))
            config.Proxies.Add(new StubProxy(Scalar(map, "name") ?? "", Scalar(map, "type") ?? "",
                Scalar(map, "server") ?? "", int.TryParse(Scalar(map, "port"), out var port) ? port : 0));
        foreach (var map in Items(root, "proxy-groups"))
        {
            var members = map.Children.TryGetValue(new YamlScalarNode("proxies"), out var list) && list is YamlSequenceNode seq
                ? seq.Children.OfType<YamlScalarNode>().Select(s => s.Value ?? "").ToList()
                : new List<string>();
            config.Groups.Add(new StubGroup(Scalar(map, "name") ?? "", Scalar(map, "type") ?? "select", members));
        }
        return config;
    }

    private static string? Scalar(YamlMappingNode map, string key)
        => map.Children.TryGetValue(new YamlScalarNode(key), out var value) && value is YamlScalarNode s ? s.Value : null;

    private static IEnumerable<YamlMappingNode> Items(YamlMappingNode map, string key)
        => map.Children.TryGetValue(new YamlScalarNode(key), out var value) && value is YamlSequenceNode seq
            ? seq.Children.OfType<YamlMappingNode>()
            : [];
}

sealed class StubConnection
{
    public required string Id { get; init; }
    public required string[] Chains { get; init; }
    public long Upload;
    public long Download;
}

sealed class StubKernel(StubConfig config)
{
    private readonly ConcurrentDictionary<string, StubConnection> _connections = new();

    public void Start()
    {
        var http = new HttpListener();
        http.Prefixes.Add($"http://{config.ControllerHost}:{config.ControllerPort}/");
        http.Start();
        var tcp = new TcpListener(IPAddress.Parse(config.BindAddress), config.MixedPort);
        tcp.Start();
        _ = Task.Run(async () => { while (true) { var ctx = await http.GetContextAsync(); _ = HandleAsync(ctx); } });
        _ = Task.Run(async () => { while (true) { var client = await tcp.AcceptTcpClientAsync(); _ = RelayAsync(client); } });
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        try
        {
            if (config.Secret.Length > 0 && ctx.Request.Headers["Authorization"] != "Bearer " + config.Secret)
            {
                await ReplyAsync(ctx, 401, new { message = "Unauthorized" });
                return;
            }
            var path = (ctx.Request.RawUrl ?? "/").Split('?')[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var timeout = int.TryParse(ctx.Request.QueryString["timeout"], out var t) && t > 0 ? t : 5000;
            switch (path)
            {
                case ["version"]:
                    await ReplyAsync(ctx, 200, new { version = "stand-in " + typeof(StubKernel).Assembly.GetName().Version });
                    break;
                case ["proxies"]:
                    await ReplyAsync(ctx, 200, new { proxies = ProxiesSnapshot() });
                    break;
                case ["proxies", var name, "delay"] when config.Proxies.FirstOrDefault(p => p.Name == name) is { } proxy:
                    var ms = await ProbeAsync(proxy, timeout);
                    await (ms is null
                        ? ReplyAsync(ctx, 504, new { message = "Timeout" })
                        : ReplyAsync(ctx, 200, new { delay = ms }));
                    break;
                case ["group", var name, "delay"] when config.Groups.FirstOrDefault(g => g.Name == name) is { } group:
                    var probes = await Task.WhenAll(group.Members
                        .Select(m => config.Proxies.FirstOrDefault(p => p.Name == m))
                        .OfType<StubProxy>()
                        .Select(async p => (p.Name, Ms: await ProbeAsync(p, timeout))));
                    await ReplyAsync(ctx, 200, probes.Where(r => r.Ms is not null).ToDictionary(r => r.Name, r => r.Ms));
                    break;
                case ["connections"]:
                    await ReplyAsync(ctx, 200, new
                    {
                        connections = _connections.Values.Select(c => new
                        {
                            id = c.Id,
                            upload = Interlocked.Read(ref c.Upload),
                            download = Interlocked.Read(ref c.Download),
                            chains = c.Chains,
                        }),
                    });
                    break;
                default:
                    await ReplyAsync(ctx, 404, new { message = "Resource not found" });
                    break;
            }
        }
        catch (Exception ex)
        {
            try { await ReplyAsync(ctx, 500, new { message = ex.Message }); } catch { }
        }
    }

    private Dictionary<string, object> ProxiesSnapshot()
    {
        var all = new Dictionary<string, object>();
        foreach (var p in config.Proxies) all[p.Name] = new { name = p.Name, type = p.Type };
        foreach (var g in config.Groups) all[g.Name] = new { name = g.Name, type = g.Type, now = g.Members.FirstOrDefault() ?? "", all = g.Members };
        return all;
    }

    private static async Task<int?> ProbeAsync(StubProxy proxy, int timeoutMs)
    {
        using var client = new TcpClient();
        using var cts = new CancellationTokenSource(timeoutMs);
        var watch = Stopwatch.StartNew();
        try
        {
            await client.ConnectAsync(proxy.Server, proxy.Port, cts.Token);
            return (int)watch.ElapsedMilliseconds;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException)
        {
            return null;
        }
    }

    private static async Task ReplyAsync(HttpListenerContext ctx, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>直连模式记 DIRECT；否则记首个代理组当前选中的节点（没有组时取第一个节点）。</summary>
    private string[] Route()
    {
        if (config.Mode == "direct") return ["DIRECT"];
        if (config.Groups.FirstOrDefault() is { Members.Count: > 0 } group) return [group.Members[0], group.Name];
        return config.Proxies.Count > 0 ? [config.Proxies[0].Name] : ["DIRECT"];
    }

    private async Task RelayAsync(TcpClient client)
    {
        using var _ = client;
        var downstream = client.GetStream();
        var head = new byte[8192];
        var length = 0;
        int end;
        while ((end = IndexOfHeadEnd(head, length)) < 0)
        {
            if (length == head.Length) return;
            var read = await downstream.ReadAsync(head.AsMemory(length));
            if (read == 0) return;
            length += read;
        }
        var requestLine = Encoding.ASCII.GetString(head, 0, Array.IndexOf(head, (byte)'\r')).Split(' ');
        if (requestLine.Length < 2 || requestLine[0] != "CONNECT")
        {
            await downstream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            return;
        }
        var target = requestLine[1];
        var colon = target.LastIndexOf(':');
        var host = target[..Math.Max(colon, 0)].Trim('[', ']');
        using var upstream = new TcpClient();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await upstream.ConnectAsync(host, int.Parse(target[(colon + 1)..]), cts.Token);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or FormatException or ArgumentException)
        {
            await downstream.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"u8.ToArray());
            return;
        }
        var connection = new StubConnection { Id = Guid.NewGuid().ToString(), Chains = Route() };
        _connections[connection.Id] = connection;
        try
        {
            await downstream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
            var up = upstream.GetStream();
            if (length > end)
            {
                await up.WriteAsync(head.AsMemory(end, length - end));
                Interlocked.Add(ref connection.Upload, length - end);
            }
            await Task.WhenAll(
                PumpAsync(downstream, up, upstream.Client, n => Interlocked.Add(ref connection.Upload, n)),
                PumpAsync(up, downstream, client.Client, n => Interlocked.Add(ref connection.Download, n)));
        }
        finally
        {
            _connections.TryRemove(connection.Id, out var _);
        }
    }

    private static async Task PumpAsync(Stream from, Stream to, Socket toSocket, Action<int> counted)
    {
        var buffer = new byte[16384];
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer)) > 0)
            {
                counted(read);
                await to.WriteAsync(buffer.AsMemory(0, read));
            }
            toSocket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
        }
    }

    private static int IndexOfHeadEnd(byte[] buffer, int length)
    {
        var index = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);
        return index < 0 ? -1 : index + 4;
    }
}
