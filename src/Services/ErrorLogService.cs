/*
 * Keeps a local backlog of failure reports. Credentials, subscription links and node hosts or
 * addresses are scrubbed before an entry is written, and the text is scrubbed again before it is
 * handed out for upload. Record builds an entry, and AppendCapped rewrites the whole file under a
 * lock, trimming the oldest entries. TakePending reads a trimmed copy for upload, and the caller
 * then calls Clear to zero-fill and delete the file. The shared lock serializes appends, reads and
 * clears within one instance.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ClashClient.Services;

/// <summary>
/// 错误日志：只积压本地文件，取出上传后再清空。
/// 脱敏剥掉凭据/订阅链接/节点域名 IP。
/// </summary>
public sealed class ErrorLogService
{
    private const string FileName = "pending-errors.log";
    private const int MaxUploadBytes = 65_536;
    private const int MaxLocalBytes = 256 * 1024;

    private readonly string _path;
    private readonly object _gate = new();

    public ErrorLogService(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, FileName);
    }

    public string FilePath => _path;

    /// <summary>
    /// Appends the diagnostic log tail under a separator only when it has visible text. The
    /// combined body then goes through the normal Record path, including scrubbing.
    /// </summary>
    public void RecordWithContext(string stage, string detail, string diagnosticLogTail)
    {
        string body = detail ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(diagnosticLogTail))
        {
            body += "\n\n--- 技术日志（尾部）---\n" + diagnosticLogTail;
        }

        Record(stage, body);
    }

    /// <summary>记录一条失败（追加落盘）。</summary>
    public void Record(string stage, Exception exception)
    {
        Record(stage, exception.GetType().Name + ": " + exception.Message + "\n" + exception.StackTrace);
    }

    public void Record(string stage, string detail)
    {
        // Blank details record nothing. Stage and detail are scrubbed before the entry is built,
        // so the file only ever receives scrubbed text.
        if (string.IsNullOrWhiteSpace(detail))
        {
            return;
        }

        // Every entry starts with a "-----" line. The trimming in AppendCapped relies on that
        // marker to cut at an entry boundary.
        string entry = string.Join('\n', new[]
        {
            "-----",
            "time: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"),
            "stage: " + Scrub(stage),
            "os: " + Environment.OSVersion.VersionString,
            "detail:",
            Scrub(detail)
        });

        lock (_gate)
        {
            try
            {
                AppendCapped(entry);
            }
            catch
            {
                // 写失败不影响主流程
            }
        }
    }

    /// <summary>
    /// Reads the whole file, appends the entry, and writes everything back. When the result exceeds
    /// the cap, only the newest part is kept.
    /// </summary>
    private void AppendCapped(string entry)
    {
        string? dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        string current = File.Exists(_path) ? File.ReadAllText(_path) : string.Empty;
        string next = current + entry + "\n";
        if (next.Length > MaxLocalBytes)
        {
            // 丢弃最旧的部分，保留最近
            int cut = next.Length - MaxLocalBytes;
            next = next[cut..];
            // The cut usually lands mid-entry, so everything up to the next entry marker is
            // dropped too. For example, with the cap at 262144 and 262200 characters, the first 56
            // are cut and then the partial entry that follows. If no marker remains, the text is
            // kept as cut.
            int nl = next.IndexOf("\n-----\n", StringComparison.Ordinal);
            if (nl >= 0)
            {
                next = next[(nl + 1)..];
            }
        }

        File.WriteAllText(_path, next, new UTF8Encoding(false));
    }

    /// <summary>
    /// Takes no lock, and any file error reads as nothing pending.
    /// </summary>
    public bool HasPending()
    {
        try
        {
            return File.Exists(_path) && new FileInfo(_path).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>取出待上传内容（再脱敏一次、超长截断）；调用方决定是否 Clear。</summary>
    public string TakePending()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return string.Empty;
                }

                string raw = File.ReadAllText(_path);
                if (raw.Length == 0)
                {
                    return string.Empty;
                }

                raw = Scrub(raw);
                // Over 65536 UTF-8 bytes, only the last 32768 characters are kept, behind a notice
                // line. Any error, including a scrub regex timeout, returns an empty string.
                if (Encoding.UTF8.GetByteCount(raw) > MaxUploadBytes)
                {
                    raw = "（日志过长，仅上传最近部分）\n" + raw[(raw.Length - Math.Min(raw.Length, 32_768))..];
                }

                return raw;
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>覆盖擦除后再删除。</summary>
    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return;
                }

                // Overwrites the file with zero bytes of the same length before deleting it. All
                // errors are swallowed, so a failed clear leaves the entries pending.
                long len = new FileInfo(_path).Length;
                if (len > 0)
                {
                    File.WriteAllBytes(_path, new byte[len]);
                }

                File.Delete(_path);
            }
            catch
            {
            }
        }
    }

    public static string Scrub(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }

        string s = input;
        TimeSpan timeout = TimeSpan.FromSeconds(2);

        // 节点端口：server_port: 443 / port: 7893
        s = Regex.Replace(s,
            @"(?i)(\b(?:server[_-]?port|port|ports|port-range)\b\s*[:=]\s*[""']?)\d{1,5}\b",
            "$1<port>", RegexOptions.None, timeout);

        // 节点服务器：server: x / sni / address（含域名、IPv4、IPv6）
        s = Regex.Replace(s,
            @"(?i)(\b(?:server|servername|sni|address)\b\s*[:=]\s*[""']?)([A-Za-z0-9][A-Za-z0-9._-]*\.[A-Za-z0-9._-]+|\d{1,3}(?:\.\d{1,3}){3})([""']?)",
            "$1<node-host>$3", RegexOptions.None, timeout);
        // An IPv6 host after a server key, such as "server: 2001:db8::1", needs this separate
        // pattern because the dotted-name rule above does not match colons.
        s = Regex.Replace(s,
            @"(?i)(\b(?:server|servername|sni|address)\b\s*[:=]\s*[""']?)([0-9a-fA-F]{0,4}:[0-9a-fA-F:]{2,})([""']?)",
            "$1<node-host>$3", RegexOptions.None, timeout);

        // URL 内嵌凭据
        s = Regex.Replace(s,
            @"([a-zA-Z][a-zA-Z0-9+.-]*://)[^/\s:@]+:[^/\s:@]+@",
            "$1<redacted>@", RegexOptions.None, timeout);

        // 裸 IPv6 节点地址（非 URL 包裹）
        s = Regex.Replace(s,
            @"\[[0-9a-fA-F:]{2,}\](?::\d{1,5})?",
            "<node-addr>", RegexOptions.None, timeout);

        // 节点/服务器 IPv4（含端口）
        s = Regex.Replace(s, @"\b\d{1,3}(?:\.\d{1,3}){3}(?::\d{1,5})?\b",
            "<ip>", RegexOptions.None, timeout);

        // 裸露的 域名:端口 对
        s = Regex.Replace(s, @"\b[A-Za-z0-9][A-Za-z0-9-]*(?:\.[A-Za-z0-9][A-Za-z0-9-]*)+:\d{1,5}\b",
            "<node-addr>", RegexOptions.None, timeout);

        // 裸露域名
        s = Regex.Replace(s, @"\b(?!(?:System|Microsoft|Windows|Newtonsoft|ClashClient|Clash)\.)(?!(?:localhost|example\.(?:com|org|net))\b)[A-Za-z0-9][A-Za-z0-9-]*(?:\.[A-Za-z0-9][A-Za-z0-9-]*)*\.(?:com|net|org|xyz|top|cn|io|me|cc|info|biz|site|online|shop|vip|club|live|fun|space|website|host|press|store|tech|link|app|dev|pro|asia|co|us|uk|de|jp|hk|sg|tw|kr|ru|fr|nl|ca|au|in|id|my|th|vn|ph|tr|br|mx|es|it|se|no|fi|dk|pl|ch|at|be|ie|pt|gr|cz|ro|hu|bg|hr|sk|si|lt|lv|ee|ua|by|kz|za|eg|ng|ke|ma|sa|ae|il)\b",
            "<domain>", RegexOptions.None, timeout);

        // 节点密钥类键值
        foreach (string key in new[]
                 {
                     "uuid", "password", "passwd", "psk", "secret", "token", "auth",
                     "obfs-password", "private-key", "public-key", "short-id"
                 })
        {
            // Only values of four or more characters, running up to whitespace, a quote, a comma
            // or a closing brace, are redacted. So "token: abc" stays, while "token: abcd" becomes
            // "token: <redacted>".
            s = Regex.Replace(s,
                $@"(?i)(\b{Regex.Escape(key)}\b\s*[:=]\s*[""']?)([^\s""',}}]{{4,}})([""']?)",
                "$1<redacted>$3", RegexOptions.None, timeout);
        }

        // 订阅链接整段
        s = Regex.Replace(s, @"(?i)https?://[^\s""']*(?:token|key|sub|subscribe|api)[^\s""']*",
            "<url>", RegexOptions.None, timeout);

        // Windows 用户路径
        s = Regex.Replace(s, @"(?i)([A-Za-z]:\\Users\\)[^\\\s""']+", "$1<user>", RegexOptions.None, timeout);

        return s;
    }
}
