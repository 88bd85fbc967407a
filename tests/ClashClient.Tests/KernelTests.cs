/*
 * Drives the client's ConfigEngine, MihomoService, TrafficMeter and TunHostDispatcher against the
 * kernel under KernelDir. Each test instance gets a fresh temp root, a random secret, ports picked
 * free at construction, and a loopback echo server as the working node. Tests materialize the YAML
 * below, start the kernel from ConfigText, then call Cleanup. They then query or stop the kernel
 * through the controller port and secret.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ClashClient.Services;
using Xunit;
using YamlDotNet.RepresentationModel;

namespace ClashClient.Tests;

/// <summary>连接/断开、测速、流量、崩溃和 TUN 组件，按 MainWindow 的调用顺序跑在内核替身（vendor/mihomo/mihomo.exe）上。</summary>
public sealed class KernelTests : IDisposable
{
    private const string TestUrl = "http://www.gstatic.com/generate_204";
    /// <summary>
    /// Created per test instance; Dispose deletes it with everything the engine and kernel left
    /// inside.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("kernel-tests-").FullName;
    private readonly TcpListener _echo = new(IPAddress.Loopback, 0);
    private readonly int _nodePort;
    /// <summary>
    /// FreePort releases the port before returning, so nothing listens here; nodes pointing at it
    /// cannot connect.
    /// </summary>
    private readonly int _closedPort = FreePort();
    private readonly int _controllerPort = FreePort();
    private readonly int _mixedPort = FreePort();
    /// <summary>
    /// 16 random bytes give a 32-character lowercase hex secret, shared by MihomoService,
    /// TrafficMeter and the materialized config.
    /// </summary>
    private readonly string _secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public KernelTests()
    {
        // 「节点」：回环上的回声服务，延迟测得到，经转发的流量原样返回。
        _echo.Start();
        // Port 0 lets the OS choose; the port can be read only after Start.
        _nodePort = ((IPEndPoint)_echo.LocalEndpoint).Port;
        // Runs until Dispose stops the listener, when the pending accept throws and the loop ends;
        // each client's bytes are copied back to it unchanged.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await _echo.AcceptTcpClientAsync();
                _ = Task.Run(async () => { using (client) await client.GetStream().CopyToAsync(client.GetStream()); });
            }
        });
    }

    private string KernelDir => Path.Combine(_root, "kernel");

    /// <summary>
    /// The $$ raw string keeps single braces literal for the YAML flow mappings, while {{...}}
    /// inserts the ports. Its port, allow-lan, bind-address and tun keys are what Materialize must
    /// replace or drop and what the TUN helper refuses raw. The first proxy has no cipher, and
    /// CountRealNodes returns 2 for these three entries.
    /// </summary>
    private string Yaml => $$"""
        port: 7890
        allow-lan: true
        bind-address: '*'
        tun:
          enable: true
        mode: rule
        proxies:
          - { name: "剩余流量：12.5 GB", type: ss, server: 127.0.0.1, port: {{_closedPort}} }
          - { name: "香港 01", type: ss, server: 127.0.0.1, port: {{_nodePort}}, cipher: aes-128-gcm, password: p }
          - { name: "日本 02", type: ss, server: 127.0.0.1, port: {{_closedPort}}, cipher: aes-128-gcm, password: p }
        proxy-groups:
          - name: 自动选择
            type: url-test
            proxies: ["香港 01", "日本 02"]
        rules:
          - MATCH,自动选择
        """;

    [Fact]
    public async Task ConnectMeasureMeterAndDisconnect()
    {
        Assert.Equal(2, ConfigEngine.CountRealNodes(Yaml));
        var engine = new ConfigEngine(Path.Combine(_root, "runtime"), KernelDir);
        using var mihomo = new MihomoService(_root, KernelDir, _controllerPort, _secret);
        var exits = 0;
        mihomo.KernelExited += (_, _) => Interlocked.Increment(ref exits);

        // Mode is null here, and the last argument is false; the TUN test passes true.
        engine.Materialize(Yaml, _mixedPort, _controllerPort, mihomo.Secret, null, false);
        var configFile = Assert.Single(Directory.GetFiles(Path.Combine(_root, "runtime")));
        var start = await mihomo.StartFromConfigAsync(engine.ConfigText);
        using var meter = new TrafficMeter(_controllerPort, mihomo.Secret);
        // Cleanup runs after the kernel has started, and afterwards both the single runtime file
        // and ConfigText are gone.
        engine.Cleanup();
        Assert.False(File.Exists(configFile));
        Assert.Empty(engine.ConfigText);
        Assert.NotEmpty(start.Version);
        Assert.True(mihomo.IsRunning);

        Assert.Equal(["自动选择"], await mihomo.GetGroupNamesAsync());
        Assert.NotNull(await mihomo.TestDelayAsync("自动选择"));
        // The node on the echo port answers and gives Ok; the node on the closed port gives
        // Timeout.
        var ok = NodeDelayResult.FromMeasurement(await mihomo.TestNodeDelayAsync("香港 01", TestUrl, 3000, default));
        var dead = NodeDelayResult.FromMeasurement(await mihomo.TestNodeDelayAsync("日本 02", TestUrl, 1000, default));
        Assert.Equal(NodeDelayState.Ok, ok.State);
        Assert.Equal(NodeDelayState.Timeout, dead.State);

        // 经 mixed-port 的 CONNECT 转发：第一次取数记基线，之后来回 1000 字节。
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, _mixedPort);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{_nodePort} HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
        var head = new byte[39];
        // Exactly 39 bytes are read, and only the start of the status line is checked before
        // tunnelled data flows.
        await stream.ReadExactlyAsync(head);
        Assert.StartsWith("HTTP/1.1 200", Encoding.ASCII.GetString(head));
        await meter.PollAsync();
        await stream.WriteAsync(new byte[1000]);
        await stream.ReadExactlyAsync(new byte[1000]);
        // 1000 bytes up plus the same 1000 echoed back make 2000 since the baseline poll.
        Assert.Equal(2000, await meter.PollAsync());

        await mihomo.StopAsync();
        Assert.False(mihomo.IsRunning);
        // With the kernel stopped, the controller no longer answers, so polling throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => meter.PollAsync());
        // A requested stop does not raise KernelExited.
        Assert.Equal(0, exits);
    }

    [Fact]
    public async Task KernelExitedIsRaisedWhenTheKernelDies()
    {
        var engine = new ConfigEngine(Path.Combine(_root, "runtime"), KernelDir);
        using var mihomo = new MihomoService(_root, KernelDir, _controllerPort, _secret);
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on the thread
        // that raises the event.
        var exited = new TaskCompletionSource<int?>(TaskCreationOptions.RunContinuationsAsynchronously);
        mihomo.KernelExited += (_, code) => exited.TrySetResult(code);
        engine.Materialize(Yaml, _mixedPort, _controllerPort, _secret, null, false);
        await mihomo.StartFromConfigAsync(engine.ConfigText);
        engine.Cleanup();

        // Killing the kernel from outside must raise KernelExited with a non-null code within 10
        // seconds.
        Assert.True(MihomoOrphanCleanup.KillOrphans(AppContext.BaseDirectory) >= 1);
        Assert.NotNull(await exited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.False(mihomo.IsRunning);
    }

    [Fact]
    public async Task TunHelperStartsOnlyTheMaterializedConfig()
    {
        var dispatcher = new TunHostDispatcher(new RealKernelRunner(), "test");
        // Encodes a Start request, passes it through Handle as the helper would receive it, and
        // returns the encoded reply.
        string Start(string config) => dispatcher.Handle(TunProtocol.Encode(new TunRequest
        {
            // 组件只用自己目录里的内核，请求里的客户端目录（这里没有内核）不算数。
            Cmd = TunRequest.Start, Config = config, DataDirectory = KernelDir,
            ClientDirectory = _root, ControllerPort = _controllerPort,
        }));

        // The raw YAML still has allow-lan: true, so the helper rejects it and names that key.
        var refused = TunProtocol.DecodeReply(Start(Yaml))!;
        Assert.False(refused.Ok);
        Assert.Contains("allow-lan", refused.Error);

        var engine = new ConfigEngine(Path.Combine(_root, "runtime"), KernelDir);
        engine.Materialize(Yaml, _mixedPort, _controllerPort, _secret, null, true);
        using var mihomo = new MihomoService(_root, KernelDir, _controllerPort, _secret);
        try
        {
            var started = TunProtocol.DecodeReply(Start(engine.ConfigText))!;
            Assert.True(started.Ok, started.Error);
            Assert.True(started.Pid > 0);
            // The kernel was started by the helper, not by MihomoService, which attaches to it
            // here.
            Assert.NotEmpty((await mihomo.WaitForDetachedKernelAsync()).Version);
            Assert.True(mihomo.IsRunning);
            Assert.Equal(["自动选择"], await mihomo.GetGroupNamesAsync());
        }
        finally
        {
            // Stop runs in finally so a failed assertion does not leave the helper's kernel
            // running; Cleanup follows it.
            Assert.True(TunProtocol.DecodeReply(dispatcher.Handle(TunProtocol.Encode(new TunRequest { Cmd = TunRequest.Stop })))!.Ok);
            engine.Cleanup();
        }
    }

    [Fact]
    public void MaterializeReplacesListenersAndTunAndPurgeWipesLeftovers()
    {
        var runtime = Path.Combine(_root, "runtime");
        var engine = new ConfigEngine(runtime, KernelDir);
        // The leading "---" marker and the extra socks-port and external-controller keys check
        // that Materialize emits one document with its own listeners. The fifth argument sets mode
        // to global.
        engine.Materialize("---\nsocks-port: 7891\nexternal-controller: 0.0.0.0:9090\n" + Yaml, _mixedPort, _controllerPort, _secret, "global", false);

        var stream = new YamlStream();
        stream.Load(new StringReader(engine.ConfigText));
        var root = (YamlMappingNode)Assert.Single(stream.Documents).RootNode;
        string? Value(string key) => root.Children.TryGetValue(new YamlScalarNode(key), out var v) ? ((YamlScalarNode)v).Value : null;
        Assert.Null(Value("port"));
        Assert.Null(Value("socks-port"));
        Assert.False(root.Children.ContainsKey(new YamlScalarNode("tun")));
        Assert.Equal("false", Value("allow-lan"));
        Assert.Equal("127.0.0.1", Value("bind-address"));
        Assert.Equal($"127.0.0.1:{_controllerPort}", Value("external-controller"));
        Assert.Equal(_secret, Value("secret"));
        Assert.Equal("global", Value("mode"));
        Assert.Equal(2, ConfigEngine.CountRealNodes(engine.ConfigText));
        // The materialized text passes the same safety check that refused the raw YAML.
        Assert.Null(TunHostDispatcher.CheckSafetyKeys(engine.ConfigText));

        File.WriteAllText(Path.Combine(runtime, "stale.yaml"), "secret: old");
        // Purge removes files the engine did not write itself, including ones in subfolders.
        engine.PurgeRuntimeDirectory();
        Assert.Empty(Directory.GetFiles(runtime, "*", SearchOption.AllDirectories));
    }

    public void Dispose()
    {
        _echo.Stop();
        // An IOException from the delete is swallowed so cleanup does not fail the test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Binds port 0 to get an OS-assigned port and releases it, so the port is only known to be
    /// free at that moment.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
