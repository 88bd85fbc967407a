// 替身：服务商面板的数据（账号、套餐、设备、令牌、验证码、排队）。全部来自启动时的数据文件和 POST /stub/seed，
// 套餐能否连接由这些数据算出，没有任何「放行」开关。
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PanelStub;

public sealed class StubAccount
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Qq { get; set; } = "";
    /// <summary>active 以外（如 disabled）时所有套餐都不能连接。</summary>
    public string Status { get; set; } = "active";
    public string Notice { get; set; } = "";
    /// <summary>可同时激活的设备数；0 表示不限。</summary>
    public int DeviceLimit { get; set; } = 1;
    public bool? LogPersist { get; set; }
    public bool LogUploadRequested { get; set; }
    public JsonObject? Invite { get; set; }
    public List<StubPlan> Plans { get; set; } = new();
}

public sealed class StubPlan
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    /// <summary>ISO 时间；空串表示长期有效。</summary>
    public string ExpiresAt { get; set; } = "";
    /// <summary>0 表示不限流量。</summary>
    public long TrafficLimitBytes { get; set; }
    public long UsedBytes { get; set; }
    /// <summary>active / stopped / maintenance / disabled。</summary>
    public string Status { get; set; } = "active";
    /// <summary>套餐允许自选节点、自选模式；不允许时面板用默认节点和 DefaultMode。</summary>
    public bool NodeSelection { get; set; } = true;
    public bool ModeSelection { get; set; } = true;
    public string DefaultMode { get; set; } = "rule";
}

public sealed class StubDevice
{
    public string Id = "";
    public byte[] PublicKey = [];
    public string? Account;
    /// <summary>pending / active / blocked。</summary>
    public string Status = "pending";
    public bool Online;
    public DateTimeOffset LastSeen;
    public string? PlanId;
    public long LastProxied;
}

public sealed class PanelData
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public JsonObject Meta = new()
    {
        ["siteName"] = "面板替身",
        ["email_code"] = new JsonObject { ["enabled"] = true, ["resendSeconds"] = 60, ["codeLength"] = 6 },
    };
    public JsonArray Storefront = new();
    public string ConfigYaml = "";
    /// <summary>同时在线的设备上限；0 表示不限。</summary>
    public int OnlineLimit;
    /// <summary>多久没有取配置或心跳就不算在线。</summary>
    public int OnlineWindowSeconds = 180;
    public int QueueRetrySeconds = 30;

    public readonly Dictionary<string, StubAccount> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, StubDevice> Devices = new();
    public readonly Dictionary<string, (string Email, string DeviceId)> Tokens = new();
    public readonly Dictionary<string, (string Code, DateTimeOffset Expires)> Codes = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> Queue = new();

    /// <summary>并入一份种子数据：出现的字段替换，accounts 按邮箱增改。configYamlFile 相对 baseDir。</summary>
    public void Apply(JsonObject seed, string baseDir)
    {
        if (seed["meta"] is JsonObject meta) Meta = meta.DeepClone().AsObject();
        if (seed["storefront"] is JsonArray store) Storefront = store.DeepClone().AsArray();
        if (seed["configYaml"] is JsonValue yaml) ConfigYaml = yaml.GetValue<string>();
        if (seed["configYamlFile"] is JsonValue file)
            ConfigYaml = File.ReadAllText(Path.Combine(baseDir, file.GetValue<string>()));
        if (seed["onlineLimit"] is JsonValue limit) OnlineLimit = limit.GetValue<int>();
        if (seed["onlineWindowSeconds"] is JsonValue window) OnlineWindowSeconds = window.GetValue<int>();
        if (seed["queueRetrySeconds"] is JsonValue retry) QueueRetrySeconds = retry.GetValue<int>();
        foreach (var node in seed["accounts"] as JsonArray ?? new JsonArray())
        {
            var account = node.Deserialize<StubAccount>(Json)!;
            Accounts[account.Email] = account;
        }
    }

    public bool IsOnline(StubDevice d, DateTimeOffset now) =>
        d.Online && now - d.LastSeen < TimeSpan.FromSeconds(OnlineWindowSeconds);

    public int ActiveDevices(string email) =>
        Devices.Values.Count(d => d.Account == email && d.Status == "active");

    /// <summary>套餐不能连接的原因；能连接时为 null。</summary>
    public static string? DenyReason(StubAccount account, StubPlan plan, StubDevice? device, DateTimeOffset now)
    {
        if (account.Status != "active") return "disabled";
        if (plan.Status != "active") return plan.Status;
        if (plan.ExpiresAt.Length > 0 && DateTimeOffset.Parse(plan.ExpiresAt) <= now) return "expired";
        if (plan.TrafficLimitBytes > 0 && plan.UsedBytes >= plan.TrafficLimitBytes) return "quota_exceeded";
        if (device?.Status == "blocked") return "device_blocked";
        if (device?.Status != "active" || device.Account != account.Email) return "device_not_active";
        return null;
    }

    public static JsonObject PlanJson(StubAccount account, StubPlan plan, StubDevice? device, DateTimeOffset now)
    {
        var deny = DenyReason(account, plan, device, now);
        var limit = plan.TrafficLimitBytes;
        int? days = plan.ExpiresAt.Length == 0 ? null
            : Math.Max(0, (int)Math.Ceiling((DateTimeOffset.Parse(plan.ExpiresAt) - now).TotalDays));
        return new JsonObject
        {
            ["id"] = plan.Id,
            ["title"] = plan.Title,
            ["expiresAt"] = plan.ExpiresAt,
            ["canConnect"] = deny == null,
            ["denyReason"] = deny,
            ["trafficLimitBytes"] = limit,
            ["usedBytes"] = plan.UsedBytes,
            ["remainingBytes"] = limit > 0 ? Math.Max(0, limit - plan.UsedBytes) : (long?)null,
            ["usedPercent"] = limit > 0 ? Math.Min(100.0, plan.UsedBytes * 100.0 / limit) : (double?)null,
            ["remainingDays"] = days,
        };
    }
}
