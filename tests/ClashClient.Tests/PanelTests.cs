/*
 * Drives PanelClient and DeviceIdentity end to end against an in-process PanelServer built from
 * seed.json, in the order the desktop window calls them. Each test instance gets a fresh server
 * and its own temp directory for device identities. Clients are collected so Dispose can close
 * them before it stops the server and deletes the directory. Effects the client cannot observe,
 * such as the sent e-mail code or a received error report, are read from the text the server
 * writes to the captured log. StartClientAsync registers a device, and LoggedInAsync adds a
 * password login on top of it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ClashClient.Services;
using PanelStub;
using Xunit;
using YamlDotNet.RepresentationModel;

namespace ClashClient.Tests;

/// <summary>面板的各个作业：PanelClient + DeviceIdentity 对着进程内的面板替身，按 MainWindow 的调用顺序走。</summary>
public sealed class PanelTests : IDisposable
{
    private static readonly string SeedDir = Path.Combine(AppContext.BaseDirectory, "panel");
    /// <summary>
    /// The random suffix keeps each test's device key files apart from every other test's.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cc-panel-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Collects everything the stub server writes; tests scrape it for the e-mail code and the
    /// error-report line.
    /// </summary>
    private readonly StringWriter _output = new();
    private readonly PanelServer _server;
    private readonly List<PanelClient> _clients = new();

    public PanelTests()
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(SeedDir, "seed.json")))!.AsObject();
        // The shared writer is wrapped with TextWriter.Synchronized so that request handlers can
        // write to it while the test reads it.
        _server = PanelServer.Start(0, seed, TextWriter.Synchronized(_output), SeedDir);
    }

    public void Dispose()
    {
        // Clients are disposed before the server is. The directory check is needed because a test
        // that never loads an identity leaves nothing to delete.
        _clients.ForEach(c => c.Dispose());
        _server.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    // MainWindow.OnLoaded：LoadOrCreate → new PanelClient → RegisterDeviceAsync（注册 + 回读）。
    private async Task<(DeviceIdentity Device, PanelClient Panel)> StartClientAsync(string name)
    {
        var device = new DeviceIdentity();
        // Each name maps to its own subfolder, so loading the same name again reloads the stored
        // identity, as after a restart.
        device.LoadOrCreate(Path.Combine(_dir, name));
        var panel = new PanelClient(_server.BaseUrl, "1.0.0");
        _clients.Add(panel);
        await panel.RegisterDeviceAsync(device, name + " (Windows)");
        return (device, panel);
    }

    private async Task<(DeviceIdentity Device, PanelClient Panel)> LoggedInAsync(string name, string email, string password)
    {
        var client = await StartClientAsync(name);
        await client.Panel.LoginAsync(email, password, client.Device.DeviceId);
        return client;
    }

    [Fact]
    public async Task DeviceRegistersSurvivesRestartAndPasswordLoginActivatesIt()
    {
        var (device, panel) = await StartClientAsync("pc");
        // Key protection is expected to be on exactly when the tests run on Windows.
        Assert.Equal(OperatingSystem.IsWindows(), device.DpapiProtected);
        var lookup = await panel.GetDeviceAsync(device.DeviceId);
        Assert.True(lookup.Found);
        Assert.Equal("pending", lookup.Status);
        Assert.False((await panel.GetDeviceAsync("no-such-device")).Found);

        // 重启后同一身份：设备号、密钥都不变，再注册不算新建。
        var again = new DeviceIdentity();
        again.LoadOrCreate(Path.Combine(_dir, "pc"));
        Assert.Equal((device.DeviceId, device.KeyId), (again.DeviceId, again.KeyId));
        // Registering an identity the panel already knows must report Created as false.
        Assert.False((await panel.RegisterDeviceAsync(again, "pc")).Created);

        var refused = await Assert.ThrowsAsync<PanelException>(() => panel.LoginAsync("a@example.com", "wrong", device.DeviceId));
        Assert.Equal((401, "invalid_credentials"), (refused.StatusCode, refused.Code));
        Assert.False(panel.IsAuthenticated);

        var login = await panel.LoginAsync("a@example.com", "pw-a", device.DeviceId);
        Assert.True(panel.IsAuthenticated);
        Assert.Equal("active", login.Device?.Status);
        Assert.Equal((true, 2), (login.Account?.LogPersist, login.Account?.PlanCount));
        Assert.Equal("active", (await panel.GetDeviceAsync(device.DeviceId)).Status);

        // 账号只许 1 台设备：第二台登录后待激活，它的套餐不能连。
        var (_, second) = await LoggedInAsync("pc2", "a@example.com", "pw-a");
        var account = await second.GetAccountAsync();
        Assert.Equal(("pending", 1), (account.Device?.Status, account.ActiveDevices));
        Assert.Equal("device_not_active", account.Plans[0].DenyReason);
    }

    [Fact]
    public async Task EmailCodeLoginTakesTheCodeThePanelSentAndRefusesAWrongOne()
    {
        var (device, panel) = await StartClientAsync("pc");
        // LoadMetaAsync：meta.email_code 归一后打开验证码登录。
        var settings = EmailCodeSettings.FromMeta(await panel.GetMetaAsync());
        Assert.Equal((true, 60, 6), (settings.Enabled, settings.ResendSeconds, settings.CodeLength));
        Assert.Equal(60, (await panel.RequestEmailCodeAsync("a@example.com")).ResendAfter);
        // The stub logs each code it sends; the regex pulls the six digits for this address out of
        // the captured output.
        var code = Regex.Match(_output.ToString(), @"email-code a@example\.com (\d{6})").Groups[1].Value;
        // Picks a wrong code that is guaranteed to differ from the real one, even when the real
        // one is all zeros.
        var wrong = code == "000000" ? "111111" : "000000";

        var refused = await Assert.ThrowsAsync<PanelException>(() => panel.LoginByCodeAsync("a@example.com", wrong, device.DeviceId));
        Assert.Equal((401, "invalid_code"), (refused.StatusCode, refused.Code));

        var login = await panel.LoginByCodeAsync("a@example.com", code, device.DeviceId);
        Assert.True(panel.IsAuthenticated);
        Assert.Equal("active", login.Device?.Status);
        // 验证码只能用一次。
        await Assert.ThrowsAsync<PanelException>(() => panel.LoginByCodeAsync("a@example.com", code, device.DeviceId));
    }

    // RefreshAccountAsync → RenderAccount/RenderPlans；ConnectCoreAsync 拿过期套餐去取配置被拒。
    [Fact]
    public async Task AccountListsPlansAndTheExpiredOneIsRefusedWithItsReason()
    {
        var (device, panel) = await LoggedInAsync("pc", "a@example.com", "pw-a");
        var account = await panel.GetAccountAsync();
        Assert.Equal(("a@example.com", "10001", 1, 1), (account.Email, account.Qq, account.DeviceLimit, account.ActiveDevices));
        Assert.Equal(("INV1", 2), (account.Invite?.Code, account.Invite?.InvitedCount));
        Assert.Equal((true, true), (account.LogPersist, account.LogUploadRequested));

        var live = account.Plans.Single(p => p.Id == "p1");
        Assert.True(live.CanConnect);
        // A fresh plan has its whole limit remaining and zero use; for the expired plan below,
        // RemainingBytes is null and RemainingDays is 0.
        Assert.Equal((1000000L, 0L, 1000000L, 0.0), (live.TrafficLimitBytes, live.UsedBytes, live.RemainingBytes, live.UsedPercent));
        Assert.True(live.RemainingDays > 365);

        var expired = account.Plans.Single(p => p.Id == "p0");
        Assert.Equal((false, "expired", 0), (expired.CanConnect, expired.DenyReason, expired.RemainingDays));
        Assert.Null(expired.RemainingBytes);
        var denied = await Assert.ThrowsAsync<PanelException>(() =>
            panel.FetchConfigAsync(device.DeviceId, "p0", Nonce(), "", "rule"));
        Assert.Equal((403, "expired"), (denied.StatusCode, denied.Code));
    }

    // ConnectCoreAsync：取密文 → DecryptEnvelope → 校验 configHash；改一个字节或换一把钥匙都解不开。
    [Fact]
    public async Task ConfigDecryptsToTheSeededYamlWithItsHashAndTamperingIsRefused()
    {
        var (device, panel) = await LoggedInAsync("pc", "a@example.com", "pw-a");
        var envelope = await panel.FetchConfigAsync(device.DeviceId, "p1", Nonce(), "", "");
        // DecryptEnvelope uses every envelope field together with the device's own key; the
        // plaintext must equal the seeded config.yaml exactly.
        var yaml = device.DecryptEnvelope(envelope.EphPub, envelope.Iv, envelope.Tag, envelope.Ciphertext, envelope.Info);

        Assert.Equal(File.ReadAllText(Path.Combine(SeedDir, "config.yaml")), yaml);
        // configHash is the lowercase hex SHA-256 of the UTF-8 YAML, so it can be checked only
        // after decryption.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(yaml))).ToLowerInvariant(), envelope.ConfigHash);
        Assert.Equal(new[] { "香港 01", "日本 02" }, envelope.ProxyNames);
        Assert.Equal((2, "", "rule"), (envelope.NodeCount, envelope.AppliedNode, envelope.AppliedMode));

        var bytes = Convert.FromBase64String(envelope.Ciphertext);
        // Flipping the lowest bit of the last ciphertext byte must make decryption throw rather
        // than yield altered text.
        bytes[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => device.DecryptEnvelope(
            envelope.EphPub, envelope.Iv, envelope.Tag, Convert.ToBase64String(bytes), envelope.Info));
        // A second identity with its own keys must not be able to open an envelope made for the
        // first identity.
        var stranger = new DeviceIdentity();
        stranger.LoadOrCreate(Path.Combine(_dir, "stranger"));
        Assert.ThrowsAny<CryptographicException>(() => stranger.DecryptEnvelope(
            envelope.EphPub, envelope.Iv, envelope.Tag, envelope.Ciphertext, envelope.Info));
    }

    // 选的节点和模式写进配置；套餐不许自选时面板改用默认，applied 字段说明实际用了什么（SyncSelectionFromServer）。
    [Theory]
    [InlineData("a@example.com", "pw-a", "p1", "日本 02", "global")]
    [InlineData("b@example.com", "pw-b", "pb", "", "rule")]
    public async Task ConfigAppliesTheAskedNodeAndModeUnlessThePlanTurnsChoiceOff(
        string email, string password, string planId, string appliedNode, string appliedMode)
    {
        var (device, panel) = await LoggedInAsync("pc", email, password);
        // Both rows ask for node 日本 02 in global mode. Plan p1 honours the request, while plan pb
        // reports an empty applied node and rule mode.
        var envelope = await panel.FetchConfigAsync(device.DeviceId, planId, Nonce(), "日本 02", "global");
        Assert.Equal((appliedNode, appliedMode), (envelope.AppliedNode, envelope.AppliedMode));

        var yaml = device.DecryptEnvelope(envelope.EphPub, envelope.Iv, envelope.Tag, envelope.Ciphertext, envelope.Info);
        var root = (YamlMappingNode)Yaml(yaml).Documents[0].RootNode;
        Assert.Equal(appliedMode, root["mode"].ToString());
        var group = (YamlMappingNode)((YamlSequenceNode)root["proxy-groups"])[0];
        // With no applied node, the first proxy of the first group is expected to stay 香港 01, as
        // in the seeded order.
        Assert.Equal(appliedNode.Length > 0 ? appliedNode : "香港 01", ((YamlSequenceNode)group["proxies"])[0].ToString());

        // ConnectCoreAsync 随后并入外源/插件节点：同名的改名，并进选择组，结果仍是合法 YAML。
        var merged = SubscriptionService.MergeIntoConfig(yaml, [new ClashClient.Models.SubscriptionNode { Name = "香港 01", Type = "ss", Server = "x.example", Port = 1 }]).Yaml;
        group = (YamlMappingNode)((YamlSequenceNode)((YamlMappingNode)Yaml(merged).Documents[0].RootNode)["proxy-groups"])[0];
        Assert.Equal("香港 01 ·外源", ((YamlSequenceNode)group["proxies"]).Children.Last().ToString());
    }

    // HandleQueueFull：在线名额满了给排位和等待；占位的设备退出后，到点重试就能取到。
    [Fact]
    public async Task FullPanelQueuesTheDeviceWithItsPositionUntilASeatFrees()
    {
        using (var http = new HttpClient())
            (await http.PostAsync(_server.BaseUrl + "stub/seed", new StringContent("{\"onlineLimit\":1}"))).EnsureSuccessStatusCode();
        var (deviceA, panelA) = await LoggedInAsync("a", "a@example.com", "pw-a");
        var (deviceB, panelB) = await LoggedInAsync("b", "b@example.com", "pw-b");
        // Device A takes the only seat by fetching a config.
        await panelA.FetchConfigAsync(deviceA.DeviceId, "p1", Nonce(), "", "rule");

        var full = await Assert.ThrowsAsync<PanelException>(() => panelB.FetchConfigAsync(deviceB.DeviceId, "pb", Nonce(), "", "rule"));
        // The refusal carries the queue position, the queue size and a retry delay of 20 seconds
        // in the exception.
        Assert.Equal(("queue_full", 1, 1, 20), (full.Code, full.QueuePosition, full.QueueSize, full.RetryAfterSeconds));

        // Logging A out frees the seat, so B's immediate retry succeeds and receives both nodes.
        await panelA.LogoutAsync();
        Assert.Equal(2, (await panelB.FetchConfigAsync(deviceB.DeviceId, "pb", Nonce(), "", "rule")).NodeCount);
    }

    // SendHeartbeatIfDueAsync 报累计字节，UploadLogNowAsync（面板要了日志），TryUploadErrorReportAsync。
    [Fact]
    public async Task HeartbeatAddsUsageAndLogAndErrorReportsAreTaken()
    {
        var (device, panel) = await LoggedInAsync("pc", "a@example.com", "pw-a");
        await panel.FetchConfigAsync(device.DeviceId, "p1", Nonce(), "", "rule");
        await panel.SendHeartbeatAsync(300);
        await panel.SendHeartbeatAsync(500);
        var plan = (await panel.GetAccountAsync()).Plans.Single(p => p.Id == "p1");
        // Heartbeats report a cumulative byte count, so sending 300 and then 500 charges 500, not
        // 800. That leaves 999500 of the 1000000 limit.
        Assert.Equal((500L, 999500L), (plan.UsedBytes, plan.RemainingBytes));

        // SizeBytes counts UTF-8 bytes rather than characters, which differ here because of the
        // Chinese text. The upload must also clear the panel's log request flag.
        Assert.Equal(Encoding.UTF8.GetByteCount("日志 tail"), (await panel.UploadLogAsync("日志 tail")).SizeBytes);
        Assert.False((await panel.GetAccountAsync()).LogUploadRequested);
        Assert.True((await panel.ReportErrorAsync("[OnLoaded] boom", "startup", "1.0.0")).Accepted);
        Assert.Contains("error-report a@example.com stage=startup", _output.ToString());
    }

    // PlansWindow.RefreshAsync（不用登录）；OnLogoutClick 之后旧令牌作废，RefreshAccountAsync 得到 401。
    [Fact]
    public async Task PlanCatalogIsPublicAndLogoutRevokesTheToken()
    {
        var (device, panel) = await StartClientAsync("pc");
        var catalog = await panel.GetPlansAsync(CancellationToken.None);
        // The catalog is fetched before any login, so the plans endpoint must answer without a
        // token.
        Assert.Equal(new[] { "月付", "套餐 y1" }, catalog.Plans.Select(p => p.DisplayTitle));
        Assert.Equal((1500L, 107374182400L, 30), (catalog.Plans[0].PriceCents, catalog.Plans[0].TrafficBytes, catalog.Plans[0].DurationDays));

        var token = (await panel.LoginAsync("a@example.com", "pw-a", device.DeviceId)).Token;
        await panel.LogoutAsync();
        Assert.False(panel.IsAuthenticated);
        // After logout the client's own account call is refused with 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<PanelException>(panel.GetAccountAsync)).StatusCode);
        using var http = new HttpClient();
        // A raw request with the old bearer token shows that the token is revoked on the server
        // side, not only forgotten by the client.
        using var request = new HttpRequestMessage(HttpMethod.Get, _server.BaseUrl + "api/client/account");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(request)).StatusCode);

        // 面板不应答时退出登录也走完（OnLogoutClick 不接异常）。
        await panel.LoginAsync("a@example.com", "pw-a", device.DeviceId);
        // With the server stopped, the logout request cannot succeed, yet LogoutAsync must return
        // without throwing and clear the client's login.
        _server.Dispose();
        await panel.LogoutAsync();
        Assert.False(panel.IsAuthenticated);
    }

    // 订阅仓库和节点缓存的落盘：加密后写，读回原文；文件不在时为 null。
    [Fact]
    public void ProtectedFileRoundTripsWithoutPlaintextOnDisk()
    {
        Directory.CreateDirectory(_dir);
        var path = Path.Combine(_dir, "subscriptions.json");
        Assert.Null(ProtectedFile.ReadProtected(path));
        // WriteProtected reports success as a bool, and the bytes on disk must not contain the
        // secret part of the URL.
        Assert.True(ProtectedFile.WriteProtected(path, "{\"url\":\"https://sub.example/t=secret\"}"));
        Assert.DoesNotContain("secret", Encoding.UTF8.GetString(File.ReadAllBytes(path)));
        Assert.Equal("{\"url\":\"https://sub.example/t=secret\"}", ProtectedFile.ReadProtected(path));
    }

    /// <summary>
    /// 24 random bytes give a 48-character lowercase hex nonce.
    /// </summary>
    private static string Nonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static YamlStream Yaml(string text)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(text));
        return stream;
    }
}
