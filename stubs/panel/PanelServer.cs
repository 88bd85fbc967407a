// 替身：服务商面板的 HTTP 接口（HttpListener，只听 127.0.0.1）。路径在 /api/client/ 下，和客户端的 PanelClient 一一对应；
// 非 2xx 回 {code, message}，queue_full 另带 position、size、retryAfter。POST /stub/seed 并入种子数据（同数据文件格式）。
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PanelStub;

public sealed class PanelServer : IDisposable
{
    private static readonly JsonSerializerOptions ReplyJsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener _listener;
    private readonly PanelData _data = new();
    private readonly TextWriter _output;
    private readonly string _baseDir;
    private readonly object _gate = new();

    private PanelServer(HttpListener listener, TextWriter output, string baseDir)
    {
        _listener = listener;
        _output = output;
        _baseDir = baseDir;
    }

    public string BaseUrl { get; private set; } = "";

    /// <summary>在 127.0.0.1:<paramref name="port"/> 上启动（0 = 找一个空闲端口）。</summary>
    public static PanelServer Start(int port, JsonObject? seed, TextWriter output, string baseDir)
    {
        for (var attempt = 0; ; attempt++)
        {
            var p = port;
            if (p == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                p = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{p}/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
                continue;
            }
            var server = new PanelServer(listener, output, baseDir) { BaseUrl = $"http://127.0.0.1:{p}/" };
            if (seed != null) server._data.Apply(seed, baseDir);
            _ = server.RunAsync();
            return server;
        }
    }

    public void Dispose() => _listener.Close();

    private async Task RunAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        int status;
        JsonNode? reply;
        try
        {
            var request = context.Request;
            var body = request.HasEntityBody
                ? JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()) as JsonObject
                : null;
            var auth = request.Headers["Authorization"];
            var token = auth?.StartsWith("Bearer ") == true ? auth[7..] : null;
            lock (_gate)
            {
                (status, reply) = (200, Route(request.HttpMethod, request.Url!.AbsolutePath, body ?? new JsonObject(), token));
            }
        }
        catch (PanelError e)
        {
            status = e.Status;
            reply = e.Body;
        }
        catch (Exception e)
        {
            status = 400;
            reply = Error("bad_request", "请求格式不对：" + e.Message);
        }
        var bytes = Encoding.UTF8.GetBytes(reply?.ToJsonString(ReplyJsonOptions) ?? "{}");
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.OutputStream.Write(bytes);
        response.Close();
    }

    private JsonNode? Route(string method, string path, JsonObject body, string? token)
    {
        var now = DateTimeOffset.UtcNow;
        switch (method, path)
        {
            case ("POST", "/stub/seed"):
                _data.Apply(body, _baseDir);
                return new JsonObject { ["ok"] = true };
            case ("GET", "/api/client/meta"):
                return _data.Meta.DeepClone();
            case ("GET", "/api/client/plans"):
                return new JsonObject { ["plans"] = _data.Storefront.DeepClone() };
            case ("POST", "/api/client/device/register"):
                return RegisterDevice(body);
            case ("GET", _) when path.StartsWith("/api/client/device/"):
                var found = _data.Devices.GetValueOrDefault(Uri.UnescapeDataString(path[19..]));
                return new JsonObject { ["found"] = found != null, ["status"] = found?.Status ?? "" };
            case ("POST", "/api/client/auth/email-code"):
                return SendCode(Text(body, "email"), now);
            case ("POST", "/api/client/auth/login"):
                var account = _data.Accounts.GetValueOrDefault(Text(body, "email"));
                if (account == null || account.Password != Text(body, "password"))
                    throw new PanelError(401, Error("invalid_credentials", "邮箱或密码错误"));
                return Login(account, Text(body, "deviceId"));
            case ("POST", "/api/client/auth/code-login"):
                return CodeLogin(Text(body, "email"), Text(body, "code"), Text(body, "deviceId"), now);
        }
        var (user, device) = Authorize(token);
        switch (method, path)
        {
            case ("POST", "/api/client/auth/logout"):
                _data.Tokens.Remove(token!);
                device.Online = false;
                _data.Queue.Remove(device.Id);
                return new JsonObject { ["ok"] = true };
            case ("GET", "/api/client/account"):
                return AccountJson(user, device, now);
            case ("POST", "/api/client/config"):
                return Config(user, body, now);
            case ("POST", "/api/client/heartbeat"):
                // 客户端报的是本次连接的累计字节；只把比上次多出来的记进套餐用量。
                var proxied = body["proxiedBytes"]!.GetValue<long>();
                var delta = proxied >= device.LastProxied ? proxied - device.LastProxied : proxied;
                device.LastProxied = proxied;
                device.LastSeen = now;
                var plan = user.Plans.FirstOrDefault(p => p.Id == device.PlanId);
                if (plan != null) plan.UsedBytes += delta;
                return new JsonObject { ["ok"] = true };
            case ("POST", "/api/client/log"):
                var content = Text(body, "content");
                user.LogUploadRequested = false;
                var size = Encoding.UTF8.GetByteCount(content);
                _output.WriteLine($"log-upload {user.Email} {size} bytes");
                return new JsonObject { ["sizeBytes"] = size };
            case ("POST", "/api/client/error-report"):
                var text = Text(body, "text");
                _output.WriteLine($"error-report {user.Email} stage={Text(body, "stage")} version={Text(body, "appVersion")} {text.Length} chars");
                return new JsonObject { ["accepted"] = text.Length > 0 };
        }
        throw new PanelError(404, Error("not_found", "没有这个接口：" + path));
    }

    private JsonObject RegisterDevice(JsonObject body)
    {
        var id = Text(body, "deviceId");
        var key = Convert.FromBase64String(Text(body, "publicKey"));
        using (var check = ECDiffieHellman.Create()) check.ImportSubjectPublicKeyInfo(key, out _);
        var created = !_data.Devices.TryGetValue(id, out var device);
        device ??= _data.Devices[id] = new StubDevice { Id = id };
        device.PublicKey = key;
        return new JsonObject { ["created"] = created, ["status"] = device.Status };
    }

    private JsonObject SendCode(string email, DateTimeOffset now)
    {
        var settings = _data.Meta["email_code"] as JsonObject;
        if (settings?["enabled"]?.GetValue<bool>() != true)
            throw new PanelError(403, Error("email_code_disabled", "本站没有开启邮箱验证码"));
        var resend = settings["resendSeconds"]?.GetValue<int>() ?? 60;
        // 没注册的邮箱也回一样的话，只是不发码。
        if (_data.Accounts.ContainsKey(email))
        {
            var length = settings["codeLength"]?.GetValue<int>() ?? 6;
            var code = string.Concat(Enumerable.Range(0, length).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));
            _data.Codes[email] = (code, now.AddMinutes(10));
            _output.WriteLine($"email-code {email} {code}");
        }
        return new JsonObject { ["resendAfter"] = resend };
    }

    private JsonObject CodeLogin(string email, string code, string deviceId, DateTimeOffset now)
    {
        if (!_data.Codes.TryGetValue(email, out var sent) || sent.Code != code || sent.Expires < now
            || !_data.Accounts.TryGetValue(email, out var account))
            throw new PanelError(401, Error("invalid_code", "验证码不对或已过期"));
        _data.Codes.Remove(email);
        return Login(account, deviceId);
    }

    /// <summary>登录把设备绑到账号：账号的激活设备数没到上限就激活，否则待激活。</summary>
    private JsonObject Login(StubAccount account, string deviceId)
    {
        if (!_data.Devices.TryGetValue(deviceId, out var device))
            throw new PanelError(400, Error("device_not_registered", "设备还没有注册，请重启客户端"));
        if (device.Status != "blocked" && !(device.Account == account.Email && device.Status == "active"))
            device.Status = account.DeviceLimit <= 0 || _data.ActiveDevices(account.Email) < account.DeviceLimit
                ? "active" : "pending";
        device.Account = account.Email;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        _data.Tokens[token] = (account.Email, deviceId);
        return new JsonObject
        {
            ["token"] = token,
            ["device"] = new JsonObject { ["status"] = device.Status },
            ["account"] = new JsonObject { ["logPersist"] = account.LogPersist, ["planCount"] = account.Plans.Count },
        };
    }

    private (StubAccount, StubDevice) Authorize(string? token)
    {
        if (token == null || !_data.Tokens.TryGetValue(token, out var session)
            || !_data.Accounts.TryGetValue(session.Email, out var account))
            throw new PanelError(401, Error("unauthorized", "登录状态已失效，请重新登录"));
        return (account, _data.Devices[session.DeviceId]);
    }

    private JsonObject AccountJson(StubAccount account, StubDevice device, DateTimeOffset now) => new()
    {
        ["email"] = account.Email,
        ["qq"] = account.Qq,
        ["status"] = account.Status,
        ["notice"] = account.Notice,
        ["deviceLimit"] = account.DeviceLimit,
        ["activeDevices"] = _data.ActiveDevices(account.Email),
        ["logPersist"] = account.LogPersist,
        ["logUploadRequested"] = account.LogUploadRequested,
        ["device"] = new JsonObject { ["status"] = device.Status },
        ["invite"] = account.Invite?.DeepClone(),
        ["plans"] = new JsonArray(account.Plans.Select(p => (JsonNode)PanelData.PlanJson(account, p, device, now)).ToArray()),
    };

    private JsonObject Config(StubAccount account, JsonObject body, DateTimeOffset now)
    {
        var device = _data.Devices.GetValueOrDefault(Text(body, "deviceId"))
                     ?? throw new PanelError(404, Error("device_not_registered", "设备还没有注册"));
        var plan = account.Plans.FirstOrDefault(p => p.Id == Text(body, "planId"))
                   ?? throw new PanelError(404, Error("plan_not_found", "没有这个套餐"));
        var deny = PanelData.DenyReason(account, plan, device, now);
        if (deny != null) throw new PanelError(403, Error(deny, "套餐当前不能连接：" + deny));
        if (_data.ConfigYaml.Length == 0) throw new PanelError(503, Error("no_config", "面板还没有配置节点"));

        // 在线名额：已在线的设备直接放行；满了就排队，告诉它排第几、等多久再来。
        // 不带模式的请求只为刷新节点清单（客户端不启动内核），不占名额。
        var listOnly = Text(body, "mode").Length == 0;
        if (!listOnly && !_data.IsOnline(device, now) && _data.OnlineLimit > 0
            && _data.Devices.Values.Count(d => _data.IsOnline(d, now)) >= _data.OnlineLimit)
        {
            if (!_data.Queue.Contains(device.Id)) _data.Queue.Add(device.Id);
            var error = Error("queue_full", "在线人数已满，请稍候");
            error["position"] = _data.Queue.IndexOf(device.Id) + 1;
            error["size"] = _data.Queue.Count;
            error["retryAfter"] = _data.QueueRetrySeconds;
            throw new PanelError(503, error);
        }
        if (!listOnly)
        {
            _data.Queue.Remove(device.Id);
            device.Online = true;
            device.LastSeen = now;
            device.PlanId = plan.Id;
            device.LastProxied = 0;
        }

        var (yaml, names, node, mode) = ConfigBuilder.Apply(_data.ConfigYaml, plan, Text(body, "node"), Text(body, "mode"));
        var envelope = ConfigBuilder.Encrypt(device.PublicKey, yaml, $"clash-config:{device.Id}:{Text(body, "nonce")}");
        envelope["nodeCount"] = names.Count;
        envelope["proxyNames"] = new JsonArray(names.Select(n => (JsonNode)n).ToArray());
        envelope["appliedNode"] = node;
        envelope["appliedMode"] = mode;
        return envelope;
    }

    private static string Text(JsonObject body, string name) => body[name]?.GetValue<string>() ?? "";

    private static JsonObject Error(string code, string message) => new() { ["code"] = code, ["message"] = message };

    private sealed class PanelError(int status, JsonObject body) : Exception(body["message"]?.GetValue<string>())
    {
        public int Status { get; } = status;
        public JsonObject Body { get; } = body;
    }
}
