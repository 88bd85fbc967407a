/*
 * Turns one request line into one reply line for the elevated component. It decodes and validates
 * the line, then runs ping, status, stop or start against an IKernelRunner. Start additionally
 * refuses any config whose top-level allow-lan and bind-address lack the required values. Handle
 * returns an encoded TunReply in every case and turns exceptions into failure replies, so both the
 * pipe loop and the exit hook can call it directly.
 */
namespace ClashClient.Services;

/// <summary>TUN 提权组件的请求分发。纯逻辑，与管道/计划任务解耦，以便无交互自检。</summary>
public sealed class TunHostDispatcher
{
    private readonly IKernelRunner _runner;
    private readonly string _hostVersion;

    public TunHostDispatcher(IKernelRunner runner, string hostVersion)
    {
        _runner = runner;
        _hostVersion = hostVersion;
    }

    /// <summary>
    /// Invalid JSON and failed validation are answered before any runner call is made.
    /// </summary>
    public string Handle(string line)
    {
        var request = TunProtocol.DecodeRequest(line);
        if (request is null)
            return Reply(TunReply.Fail("请求不是合法的 JSON。"));

        var error = TunProtocol.Validate(request);
        if (error is not null)
            return Reply(TunReply.Fail(error));

        try
        {
            return request.Cmd switch
            {
                TunRequest.Ping => Reply(new TunReply { Ok = true, HostVersion = _hostVersion }),

                TunRequest.Status => Reply(new TunReply { Ok = true, Pid = _runner.CurrentPid }),

                TunRequest.Stop => Reply(new TunReply { Ok = _runner.Stop(), Pid = 0 }),

                TunRequest.Start => HandleStart(request),

                _ => Reply(TunReply.Fail("不认识的命令：" + request.Cmd)),
            };
        }
        catch (Exception ex)
        {
            // Handle 不抛异常，出错时回包给客户端。
            return Reply(TunReply.Fail("主机侧出错：" + ex.Message));
        }
    }

    /// <summary>
    /// start 的**安全关键校验点**。`allow-lan` 和 `bind-address` 决定服务端口是否暴露给局域网 ——
    /// 在这个组件里相当于打开一个 SYSTEM 级代理随便谁都能用。
    /// 客户端入口的校验防不住"直接连管道的第三方程序"，所以必须在这里再拦一次。
    /// </summary>
    private string HandleStart(TunRequest request)
    {
        // Config and DataDirectory are non-blank here because Validate passed for start.
        // ClientDirectory may be missing and then becomes empty.
        var config = request.Config!;
        var dataDirectory = request.DataDirectory!;
        var clientDirectory = request.ClientDirectory ?? string.Empty;

        var safetyError = CheckSafetyKeys(config);
        if (safetyError is not null)
            return Reply(TunReply.Fail(safetyError));

        // Runner exceptions, such as a missing kernel binary or an immediate exit, reach Handle's
        // catch and become a failure reply.
        var pid = _runner.Start(config, dataDirectory, clientDirectory, request.ControllerPort);
        return Reply(TunReply.Success(pid));
    }

    /// <summary>内核配置**必须**在顶层写 `allow-lan: false` 和 `bind-address: 127.0.0.1`。</summary>
    public static string? CheckSafetyKeys(string config)
    {
        if (!ContainsTopLevelKey(config, "allow-lan", "false"))
            return "配置缺少 allow-lan: false，拒绝以管理员权限加载。";
        if (!ContainsTopLevelKey(config, "bind-address", "127.0.0.1"))
            return "配置缺少 bind-address: 127.0.0.1，拒绝以管理员权限加载。";

        return null;
    }

    /// <summary>找第一个同名的顶层键，比较它的值（去掉引号，不区分大小写）。</summary>
    private static bool ContainsTopLevelKey(string config, string key, string expected)
    {
        // Only lines starting in column 0 count as top-level, so indented lines are skipped as
        // nested keys. For example, "allow-lan: 'FALSE'" matches, but "allow-lan: false # note"
        // does not. Only the first top-level occurrence of a key is compared.
        foreach (var rawLine in config.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0 || line[0] == ' ' || line[0] == '\t')
                continue;

            var colon = line.IndexOf(':');
            // colon > 0 excludes lines that start with ':'. The key compare is exact and
            // case-sensitive, and a key missing from the top level yields false.
            if (colon > 0 && line.AsSpan(0, colon).Trim().Equals(key, StringComparison.Ordinal))
                return line[(colon + 1)..].Trim().Trim('"', '\'').Equals(expected, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    private static string Reply(TunReply reply) => TunProtocol.Encode(reply);
}
