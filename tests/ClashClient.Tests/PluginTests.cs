/*
 * Exercises the plugin system wired the way the main window wires it. A state store holds the
 * enable flags, a PluginHost scans the plugins folder and runs external plugins, and a registry
 * routes each capability to an enabled plugin or else to a built-in. A broker answers the calls
 * that plugins make back to the host. Test plugins are copies of a bundled full test plugin under
 * new ids and versions. Further tests cover the secret redactor, rule injection into YAML, and a
 * repository served from a local HttpListener that installs, updates and uninstalls a plugin.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using ClashClient.Plugins;
using Xunit;

namespace ClashClient.Tests;

public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Two proxies, one flow-style and one block-style, each with a password, followed by rules
    /// ending in MATCH; shared by the transform, redaction and injection checks.
    /// </summary>
    private const string Yaml = "mode: rule\nproxies:\n  - {name: a, type: ss, server: s1.example.org, port: 443, password: hunter2}\n"
        + "  - name: b\n    server: s2.example.org\n    password: \"hunter2\"\nrules:\n  - GEOIP,CN,DIRECT\n  - MATCH,PROXY\n";

    private readonly string _temp = Directory.CreateTempSubdirectory("plugintests").FullName;
    private readonly List<string> _log = [];
    private readonly List<IAsyncDisposable> _hosts = [];
    /// <summary>
    /// Set only by the built-in notifier, so a test can tell whether an external plugin took the
    /// notification instead.
    /// </summary>
    private bool _builtInNotified;

    private string Root => Path.Combine(_temp, "plugins");

    public void Dispose()
    {
        // Each host is waited on synchronously so its plugins stop before the temp folder holding
        // them is deleted.
        _hosts.ForEach(host => host.DisposeAsync().AsTask().Wait());
        Directory.Delete(_temp, true);
    }

    /// <summary>Copies the test plugin in under another id/version.</summary>
    private string AddPlugin(string root, string id, string version = "1.0.0")
    {
        var folder = Path.Combine(root, id);
        Directory.CreateDirectory(folder);
        var source = Path.Combine(AppContext.BaseDirectory, "plugins", "full");
        File.Copy(Path.Combine(source, "main.py"), Path.Combine(folder, "main.py"));
        // The id and version are swapped by plain text replacement of the bundled manifest, so
        // every occurrence of those two strings in it is rewritten.
        File.WriteAllText(Path.Combine(folder, "plugin.json"), File.ReadAllText(Path.Combine(source, "plugin.json"))
            .Replace("test.full-plugin", id).Replace("1.0.0", version));
        return folder;
    }

    /// <summary>MainWindow's wiring: state store, host, registry, broker, built-ins.</summary>
    private (PluginHost Host, PluginRegistry Registry, PluginStateStore State) Wire()
    {
        // Every component logs into the same list, so a test can assert on messages from any of
        // them.
        var state = PluginStateStore.Load(_temp, _log.Add);
        // The host asks the state store whether each plugin is enabled, so the store has to be
        // loaded before the host is built.
        var host = new PluginHost(Root, _log.Add, state.IsEnabled);
        _hosts.Add(host);
        var registry = new PluginRegistry(host, _log.Add) { State = state };
        // A fixed snapshot handed to plugins that ask about the host; the test plugin echoes its
        // node name back.
        var snapshot = () => new PluginHostSnapshot { SelectedNodeName = "香港 01", Connected = true };
        var broker = new PluginBroker(snapshot, _log.Add);
        registry.HostSnapshotProvider = snapshot;
        // Calls that a plugin makes back to the host during a request are routed to the broker.
        host.CallHandler = broker.HandleAsync;
        // Built-ins are the fallbacks: a selector that returns builtin-pick, a tester that reports
        // 7 ms for every name, a transformer that appends a marker comment, and a notifier that
        // sets the flag.
        registry.Register(new BuiltInNodeSelector((_, _) => Task.FromResult<string?>("builtin-pick")));
        registry.Register(new BuiltInSpeedTester((names, progress, _) =>
        {
            var results = names.Select(name => new SpeedTestResult(name, 7, "")).ToList();
            results.ForEach(result => progress?.Report(result));
            return Task.FromResult<IReadOnlyList<SpeedTestResult>>(results);
        }));
        registry.Register(new BuiltInConfigTransformer((yaml, _) => Task.FromResult(yaml + "# builtin\n")));
        registry.Register(new BuiltInNotifier((_, _) => _builtInNotified = true));
        return (host, registry, state);
    }

    private static List<NodeEntry> Nodes(params string[] names)
        => names.Select(name => new NodeEntry(name, "ss", "secret.example.org", 443, new Dictionary<string, string>())).ToList();

    [Fact]
    public async Task ExternalPlugin_IsStartedAndServesEveryCapability()
    {
        AddPlugin(Root, "test.full-plugin");
        var (host, registry, state) = Wire();
        // ScanAsync returns the number of plugins it started within the given timeout.
        Assert.Equal(1, await host.ScanAsync(TimeSpan.FromSeconds(10)));
        var id = host.Plugins[0].Manifest.Id;

        // The external tester reports 42 ms for every name, which tells it apart from the
        // built-in's 7 ms.
        var speeds = await registry.TestDelaysAsync(["a", "b"], null, CancellationToken.None);
        Assert.All(speeds, result => Assert.Equal(42, result.DelayMs));
        // The selector sees names only, and its choice must be one of the nodes.
        Assert.Equal("y", await registry.SelectNodeAsync(Nodes("x", "y")));
        var rules = await registry.GetExternalRulesAsync(string.Empty);
        Assert.Equal(["DOMAIN-SUFFIX,example.org,DIRECT", "MATCH,DIRECT"], rules);
        // Plugin rules go first, and the plugin's own MATCH line is dropped so that the config's
        // MATCH stays last.
        var injected = PluginRuleInjector.Inject(Yaml, rules);
        Assert.EndsWith("rules:\n  - DOMAIN-SUFFIX,example.org,DIRECT\n  - GEOIP,CN,DIRECT\n  - MATCH,PROXY\n", injected);
        Assert.Equal("https://sub.example.org/a", Assert.Single(registry.GetExternalSubscriptions()).Url);
        var node = Assert.Single(await registry.GetExternalNodesAsync());
        Assert.Equal(("plug-1", 8388, "aes-128-gcm"), (node.Name, node.Port, node.Options["cipher"]));

        // The plugin works on the redacted text; secrets come back, its own change stays.
        var transformed = await registry.TransformConfigAsync(Yaml);
        // The plugin only switches the mode; the passwords it never saw must be back in place.
        Assert.Equal(Yaml.Replace("mode: rule", "mode: global"), transformed);

        await registry.NotifyAsync("已连接", "香港 01");
        // The external notifier handled the call, so the built-in one was not used.
        Assert.False(_builtInNotified);
        await registry.RunHookAsync(PluginHookEvent.ConnectBefore);
        await registry.RunHookAsync(PluginHookEvent.ConnectAfter); // not declared by the manifest
        // With the disconnect hook turned off, the plugin's events action must record only notify
        // and connect.before.
        state.SetHookEnabled(id, PluginHookNames.Disconnect, false, host.Plugins[0].Manifest);
        await registry.RunHookAsync(PluginHookEvent.Disconnect);
        Assert.Equal("notify,connect.before", (await registry.InvokeActionAsync(id, "events", "", CancellationToken.None)).Message);
        // host.snapshot from inside a call is answered by the broker.
        Assert.Equal(new PluginActionResult(true, "香港 01"), await registry.InvokeActionAsync(id, "snap", "", CancellationToken.None));
        // The plugin declares a single scheduled task; running it returns the plugin version,
        // which the repository test later uses to tell which version ran.
        Assert.Equal("tick", Assert.Single(registry.GetTaskSchedule()).Task.Id);
        Assert.Equal("ran tick v1.0.0", (await registry.RunTaskAsync(id, "tick", CancellationToken.None)).Message);

        // A capability switched off goes back to the built-in; switched on again, no record is left.
        state.SetFeatureEnabled(id, PluginCapability.SpeedTester, false);
        Assert.All(await registry.TestDelaysAsync(["a"], null, CancellationToken.None), result => Assert.Equal(7, result.DelayMs));
        state.SetFeatureEnabled(id, PluginCapability.SpeedTester, true);
        // After the tester is re-enabled, the features entry remains because the disconnect hook
        // is still off. It is removed only once that hook is turned back on.
        Assert.Contains("hooksOff", state.Entries["features." + id]);
        state.SetHookEnabled(id, PluginHookNames.Disconnect, true, host.Plugins[0].Manifest);
        Assert.DoesNotContain("features." + id, state.Entries.Keys);
    }

    [Fact]
    public async Task FailingPlugins_FallBackToBuiltIns()
    {
        AddPlugin(Root, "test.broken");
        AddPlugin(Root, "test.crashing");
        AddPlugin(Root, "test.switched-off");
        // A folder whose manifest holds only an id must be ignored rather than listed.
        Directory.CreateDirectory(Path.Combine(Root, "junk"));
        File.WriteAllText(Path.Combine(Root, "junk", "plugin.json"), "{\"id\":\"x\"}");
        // The disable flag is written through a separate store instance before wiring, so the
        // store that Wire loads has to pick it up from disk.
        var state = PluginStateStore.Load(_temp);
        state.SetEnabled("test.switched-off", false);
        var (host, registry, _) = Wire();
        // Two plugins are started and the switched-off one is listed but not started, making three
        // listed; the junk folder does not count.
        Assert.Equal(2, await host.ScanAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(3, host.Plugins.Count);
        Assert.False(host.Plugins.Single(p => p.Manifest.Id == "test.switched-off").Enabled);

        var crashing = host.Plugins.Single(p => p.Manifest.Id == "test.crashing");
        // A call with no answer within 300 ms times out, an already-cancelled token gives
        // cancellation, and a crash surfaces as PluginException with the exit code recorded in
        // LastError.
        await Assert.ThrowsAsync<TimeoutException>(() => crashing.CallAsync("hang", new JsonObject(), TimeSpan.FromMilliseconds(300), CancellationToken.None));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => crashing.CallAsync("hang", new JsonObject(), TimeSpan.FromSeconds(5), new CancellationToken(true)));
        await Assert.ThrowsAsync<PluginException>(() => crashing.CallAsync("crash", new JsonObject(), TimeSpan.FromSeconds(5), CancellationToken.None));
        Assert.Contains("退出码 3", crashing.LastError);

        // broken: the probe errors, the selector names an unknown node, the transform leaves a placeholder.
        Assert.All(await registry.TestDelaysAsync(["a"], null, CancellationToken.None), result => Assert.Equal(7, result.DelayMs));
        Assert.Equal("builtin-pick", await registry.SelectNodeAsync(Nodes("x")));
        Assert.Equal(Yaml + "# builtin\n", await registry.TransformConfigAsync(Yaml));
        // Placeholders left in transformed output make the registry fall back to the built-in and
        // log why.
        Assert.Contains(_log, line => line.Contains("残留脱敏占位符"));
        Assert.Contains(_log, line => line.Contains("probe broke"));
        // Hooks skip the switched-off and the crashed plugin instead of calling them.
        await registry.RunHookAsync(PluginHookEvent.ConnectBefore);
        Assert.DoesNotContain(_log, line => line.Contains("钩子"));
    }

    [Theory]
    [InlineData("  - {name: a, server: 1.2.3.4, port: 1, password: 'p,q', uuid: u-1}\n", "1.2.3.4", "'p,q'")]
    [InlineData("secret: abc # controller\n  private-key: \"k==\"\n  username: bob\n", "abc", "\"k==\"")]
    public void Redactor_HidesSecretsAndRestoresThem(string yaml, string hidden1, string hidden2)
    {
        // Redact returns the text with placeholders plus a map from each placeholder to the
        // original value, including its quotes.
        var (redacted, map) = PluginRedactor.Redact(yaml);
        Assert.DoesNotContain(hidden1, redacted);
        Assert.DoesNotContain(hidden2, redacted);
        Assert.Equal(yaml, PluginRedactor.Restore(redacted, map));
        // A plugin that quotes a placeholder still gets the original value back; an invented one is caught.
        var token = map.Keys.First();
        // Even when the plugin wraps a placeholder in quotes, the original value must come back
        // without doubled quotes.
        var quoted = PluginRedactor.Restore(redacted.Replace(token, "\"" + token + "\""), map);
        Assert.Equal(yaml, quoted);
        Assert.False(PluginRedactor.HasLeftoverTokens(quoted, map));
        // A placeholder number that is not in the map survives Restore and is reported as
        // leftover.
        Assert.True(PluginRedactor.HasLeftoverTokens(PluginRedactor.Restore(redacted + "x: __PLUGIN_REDACTED_77__", map), map));
    }

    [Theory]
    [InlineData("a: 1\nrules:\n- MATCH,DIRECT\n", "a: 1\nrules:\n- IP-CIDR,10.0.0.0/8,DIRECT\n- MATCH,DIRECT\n")]
    [InlineData("a: 1\nrules: []\nb: 2", "a: 1\nrules:\n  - IP-CIDR,10.0.0.0/8,DIRECT\nb: 2")]
    [InlineData("a: 1", "a: 1\nrules:\n  - IP-CIDR,10.0.0.0/8,DIRECT\n")]
    public void RuleInjector_PutsPluginRulesFirstAndKeepsMatchLast(string yaml, string expected)
        => Assert.Equal(expected, PluginRuleInjector.Inject(yaml, ["IP-CIDR,10.0.0.0/8,DIRECT", "match,PROXY"]));

    [Fact]
    public async Task Repository_InstallFindUpdateAndReplaceInPlace()
    {
        // Maps request paths to response bodies for the local listener: two zipped plugin versions
        // plus the index.
        var files = new Dictionary<string, byte[]>();
        foreach (var version in new[] { "1.0.0", "1.1.0" })
        {
            var source = AddPlugin(Path.Combine(_temp, "src-" + version), "test.repo-plugin", version);
            var zip = Path.Combine(_temp, version + ".zip");
            // includeBaseDirectory puts the plugin folder at the top level of the zip.
            ZipFile.CreateFromDirectory(source, zip, CompressionLevel.Fastest, includeBaseDirectory: true);
            files["/pkg/" + version + ".zip"] = File.ReadAllBytes(zip);
        }
        // The index gives a relative package url, which FetchIndexAsync must resolve against the
        // index address, as the assertion below shows.
        void Publish(string version) => files["/index.json"] = Encoding.UTF8.GetBytes(
            $"{{\"plugins\":[{{\"id\":\"test.repo-plugin\",\"name\":\"仓库插件\",\"version\":\"{version}\",\"url\":\"pkg/{version}.zip\"}}]}}");
        Publish("1.0.0");
        using var server = new HttpListener();
        var port = KernelTests.FreePort();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // A minimal file server on a free loopback port; unknown paths get 404 with an empty body.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                var found = files.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                context.Response.StatusCode = found ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(body ?? []);
                context.Response.Close();
            }
        });
        var repoUrl = $"http://127.0.0.1:{port}/index.json";

        // A proxy that refuses connections: the fetcher goes direct and remembers that.
        var proxy = new PluginProxySettings { Enabled = true, Address = $"http://127.0.0.1:{KernelTests.FreePort()}" };
        var installer = new PluginInstaller(Root);
        var index = await installer.FetchIndexAsync(repoUrl, new PluginFetcher(proxy, _log.Add));
        Assert.Equal($"http://127.0.0.1:{port}/pkg/1.0.0.zip", index.Plugins[0].Url);
        await installer.InstallAsync(index.Plugins[0], new PluginFetcher(proxy, _log.Add));
        var (host, registry, _) = Wire();
        Assert.Equal(1, await host.ScanAsync(TimeSpan.FromSeconds(10)));
        // The installed version matches the index, so no update is reported.
        Assert.Empty(PluginUpdateChecker.Compare(host, index));

        // CheckPluginUpdatesAsync at start-up: fetch, save proxy settings, compare.
        Publish("1.1.0");
        index = await installer.FetchIndexAsync(repoUrl, new PluginFetcher(proxy, _log.Add));
        proxy.Save(_temp, _log.Add);
        // After the refused proxy, the fetcher has set PreferDirect, and a Save followed by a Load
        // keeps it.
        Assert.True(PluginProxySettings.Load(_temp, _log.Add).PreferDirect);
        var update = Assert.Single(PluginUpdateChecker.Compare(host, index));
        Assert.Equal(("1.0.0", "1.1.0"), (update.InstalledVersion, update.RepoVersion));

        // Updated while the old version runs, then rescanned.
        await installer.InstallAsync(update.Entry, new PluginFetcher(proxy, _log.Add));
        Assert.Equal(1, await host.ScanAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("ran tick v1.1.0", (await registry.RunTaskAsync("test.repo-plugin", "tick", CancellationToken.None)).Message);
        Assert.Equal(["test.repo-plugin"], Directory.GetDirectories(Root).Select(Path.GetFileName));

        installer.Uninstall("test.repo-plugin");
        // After uninstalling, a scan finds no plugins.
        Assert.Equal(0, await host.ScanAsync(TimeSpan.FromSeconds(10)));
        server.Stop();
    }
}
