/*
 * Defines the line-delimited JSON messages passed between the client and the elevated TUN
 * component, plus the shared encoding, decoding and request checks. A client builds a TunRequest
 * and TunProtocol.Encode turns it into one line. The other side parses it with DecodeRequest, runs
 * Validate, and answers with a TunReply encoded the same way and read back by DecodeReply. Both
 * directions share one JsonSerializerOptions instance, so property names and null handling match
 * on each end.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ClashClient.Services;

/// <summary>
/// 客户端 ↔ TUN 提权组件的 JSON 消息体。**行分隔的 JSON**，每条消息一行：
///   客户端发：    {"cmd":"start","config":"…","dataDir":"…","clientDir":"…","controllerPort":19090}
///   组件回：      {"ok":true,"pid":12345,"error":null,"hostVersion":"1.0.0"}
///
/// 纯 DTO + 序列化，不碰 IO，便于无管道/无计划任务的命令行自检直接调用。
/// </summary>
public sealed class TunRequest
{
    /// <summary>
    /// Command names are compared ordinally against Cmd by Validate and the dispatcher, so a
    /// request with any other string is rejected.
    /// </summary>
    public const string Ping = "ping";
    public const string Start = "start";
    public const string Stop = "stop";
    public const string Status = "status";

    [JsonPropertyName("config")]
    public string? Config { get; set; }

    [JsonPropertyName("dataDir")]
    public string? DataDirectory { get; set; }

    [JsonPropertyName("clientDir")]
    public string? ClientDirectory { get; set; }

    /// <summary>
    /// Checked only for start requests. Validate requires 1024–65535 there, so the default 0 fails
    /// a start but is fine for ping, stop and status.
    /// </summary>
    [JsonPropertyName("controllerPort")]
    public int ControllerPort { get; set; }

    /// <summary>调用方客户端进程号。</summary>
    [JsonPropertyName("pid")]
    public int CallerPid { get; set; }

    /// <summary>
    /// Defaults to Ping, so a line such as {} deserializes into a valid ping request instead of
    /// failing validation.
    /// </summary>
    [JsonPropertyName("cmd")]
    public string Cmd { get; set; } = Ping;
}

/// <summary>组件的回包。</summary>
public sealed class TunReply
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    /// <summary>启动成功时是 mihomo 的 PID；其他命令为 0。</summary>
    [JsonPropertyName("pid")]
    public int Pid { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>组件自己的版本号。</summary>
    [JsonPropertyName("hostVersion")]
    public string? HostVersion { get; set; }

    /// <summary>
    /// Pid stays 0 and HostVersion stays null. Because nulls are skipped when writing, only ok, pid
    /// and error appear in the line.
    /// </summary>
    public static TunReply Fail(string error) => new() { Ok = false, Error = error };

    public static TunReply Success(int pid = 0) => new() { Ok = true, Pid = pid };
}

public static class TunProtocol
{
    /// <summary>
    /// 行分隔 JSON 的编解码共用一份选项 —— 两端用**同一个序列化器**，
    /// 忽略 null 字段（hostVersion 在请求里就该省略）。
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>把请求序列化成可供管道传输的一行 JSON（不含换行）。</summary>
    public static string Encode(TunRequest request) => JsonSerializer.Serialize(request, Options);

    public static string Encode(TunReply reply) => JsonSerializer.Serialize(reply, Options);

    /// <summary>解析一行 JSON 为 <see cref="TunRequest"/>；格式不合法时返回 null。</summary>
    public static TunRequest? DecodeRequest(string line)
        => TryDecode<TunRequest>(line);

    public static TunReply? DecodeReply(string line)
        => TryDecode<TunReply>(line);

    /// <summary>
    /// Only JsonException is mapped to null. The literal line "null" also yields null through
    /// Deserialize.
    /// </summary>
    private static T? TryDecode<T>(string line) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(line, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 校验一个请求是否足够构建内核命令行。这一步挡掉残缺请求，
    /// 别让它带着 SYSTEM 身份继续往下走。
    /// 返回 null 表示通过；否则是可直接回给调用方的错误信息。
    /// </summary>
    public static string? Validate(TunRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Cmd))
            return "请求里没有 cmd。";

        switch (request.Cmd)
        {
            case TunRequest.Ping:
            case TunRequest.Stop:
            case TunRequest.Status:
                return null;
            case TunRequest.Start:
                if (string.IsNullOrWhiteSpace(request.Config))
                    return "start 请求里没有配置内容。";
                break;
            default:
                return "不认识的命令：" + request.Cmd;
        }

        // Only start gets this far, since ping, stop and status return above. For example, port 80
        // or 70000 is rejected and 19090 passes.
        if (request.ControllerPort is < 1024 or > 65535)
            return "控制端口不合法。";

        if (string.IsNullOrWhiteSpace(request.DataDirectory))
            return "start 请求里没有工作目录。";

        return null;
    }
}
