/*
 * Writes the kernel's config file and later erases it. Materialize emits a header of client-owned
 * keys, then appends the panel's YAML without any top-level block for those keys, and keeps the
 * result in ConfigText. Cleanup and PurgeRuntimeDirectory both erase through Wipe. The static
 * helpers only inspect files or YAML text and share no instance state.
 */
using System.Text;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace ClashClient.Services;

/// <summary>
/// 管理落盘的明文内核配置：Materialize 把解密后的配置写进 runtime 目录并改成本机端口、controller 密钥和 TUN 设置，
/// 内核起来后 Cleanup 立刻擦掉；PurgeRuntimeDirectory 清理上次运行留下的残余。
/// 构造时目录可以还不存在，用到时才创建。
/// </summary>
public sealed class ConfigEngine
{
    private const string ConfigFileName = "config.yaml";

    /// <summary>由客户端接管的顶层键：原配置里的同名键整段删掉，换成本机的值。其他监听端口一律不留。</summary>
    private static readonly string[] ManagedKeys =
    [
        "port", "socks-port", "redir-port", "tproxy-port", "mixed-port",
        "allow-lan", "bind-address", "external-controller", "secret", "tun",
    ];

    private readonly string _runtimeDirectory;

    /// <summary>kernelDataDirectory 是内核的工作目录（GEO 库所在），由 MihomoService 交给内核，这里不往里写明文。</summary>
    public ConfigEngine(string runtimeDirectory, string kernelDataDirectory)
    {
        _runtimeDirectory = runtimeDirectory;
    }

    /// <summary>最近一次 Materialize 的完整配置；Cleanup 后为空。</summary>
    public string ConfigText { get; private set; } = string.Empty;

    private string ConfigPath => Path.Combine(_runtimeDirectory, ConfigFileName);

    /// <summary>
    /// 写出最终配置。端口只监听 127.0.0.1，不开放局域网（TUN 组件拒绝缺这两项的配置）。
    /// mode 为 null 时保留面板下发配置里的模式（面板已按客户端请求的模式生成）。
    /// </summary>
    public void Materialize(string yaml, int mixedPort, int controllerPort, string secret, string? mode, bool useTun)
    {
        // mode is managed only when the caller passes one; with mode null, the panel's own mode
        // line survives.
        var managed = new HashSet<string>(ManagedKeys, StringComparer.Ordinal);
        if (mode is not null) managed.Add("mode");

        var text = new StringBuilder()
            .Append("mixed-port: ").Append(mixedPort).Append('\n')
            .Append("allow-lan: false\n")
            .Append("bind-address: 127.0.0.1\n")
            .Append("external-controller: 127.0.0.1:").Append(controllerPort).Append('\n')
            .Append("secret: \"").Append(secret).Append("\"\n");
        if (mode is not null) text.Append("mode: ").Append(mode).Append('\n');
        if (useTun) text.Append("tun:\n  enable: true\n  stack: mixed\n  auto-route: true\n  auto-detect-interface: true\n");

        // A column-0 line that starts with anything other than space, tab, # or - begins a
        // top-level key and resets skipping. Indented, comment, list and blank lines inherit the
        // last decision. Example: the lines "port: 7890", "tun:", "  enable: true", "proxies:"
        // keep only "proxies:", because port and the whole tun block are managed.
        var skipping = false;
        var started = false;
        foreach (var line in yaml.Replace("\r\n", "\n").Split('\n'))
        {
            // 文档开头的 --- 会把前面加的键隔成另一个文档。
            if (!started && line.TrimEnd() == "---") continue;
            started |= line.Trim().Length > 0;
            if (line.Length > 0 && line[0] is not (' ' or '\t' or '#' or '-'))
            {
                var colon = line.IndexOf(':');
                skipping = colon > 0 && managed.Contains(line[..colon].Trim());
            }
            if (!skipping) text.Append(line).Append('\n');
        }

        // The header is written even when yaml is empty, and the file is overwritten as UTF-8
        // without a byte-order mark.
        ConfigText = text.ToString();
        Directory.CreateDirectory(_runtimeDirectory);
        File.WriteAllText(ConfigPath, ConfigText, new UTF8Encoding(false));
    }

    /// <summary>擦除明文配置：先覆写再删除，内存里的文本也丢掉。</summary>
    public void Cleanup()
    {
        ConfigText = string.Empty;
        Wipe(ConfigPath);
    }

    /// <summary>清掉 runtime 目录里之前留下的一切（可能含明文配置）。</summary>
    public void PurgeRuntimeDirectory()
    {
        ConfigText = string.Empty;
        if (!Directory.Exists(_runtimeDirectory)) return;
        // Files at every depth are wiped first, then each top-level subfolder is deleted
        // recursively. The runtime directory itself remains, and folders that refuse deletion
        // stay.
        foreach (var path in Directory.EnumerateFiles(_runtimeDirectory, "*", SearchOption.AllDirectories))
            Wipe(path);
        foreach (var dir in Directory.EnumerateDirectories(_runtimeDirectory))
        {
            try { Directory.Delete(dir, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>数据目录里已有完整的 GEO 库（大小与 GeoDataInstaller 的判定一致）。</summary>
    public static bool HasGeoData(string kernelDataDirectory)
        => HasFile(Path.Combine(kernelDataDirectory, "geoip.metadb"), 4 * 1024 * 1024)
           && HasFile(Path.Combine(kernelDataDirectory, "geosite.dat"), 1024 * 1024);

    /// <summary>proxies 里真实节点的个数；「剩余流量：」「套餐到期：」这类信息条目不算。</summary>
    public static int CountRealNodes(string yaml)
    {
        var stream = new YamlStream();
        try { stream.Load(new StringReader(yaml)); }
        catch (Exception ex) when (ex is YamlException or InvalidOperationException) { return 0; }
        if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode root
            || !root.Children.TryGetValue(new YamlScalarNode("proxies"), out var proxies)
            || proxies is not YamlSequenceNode list)
            return 0;
        // This counts mapping entries with a non-empty scalar name that IsInfoNode does not
        // reject. For names "HK 01" and "剩余流量：10GB" the count is 1.
        return list.Children.Count(item => item is YamlMappingNode map
            && map.Children.TryGetValue(new YamlScalarNode("name"), out var name)
            && name is YamlScalarNode { Value: { Length: > 0 } value }
            && !IsInfoNode(value));
    }

    /// <summary>面板把流量、到期信息伪装成节点名下发，它们不是节点。</summary>
    internal static bool IsInfoNode(string name)
        => name.Contains("剩余流量：") || name.Contains("套餐到期：");

    private static bool HasFile(string path, long minBytes)
        => File.Exists(path) && new FileInfo(path).Length >= minBytes;

    /// <summary>
    /// Overwrites the file with zeros of its own length and flushes to disk before deleting. On an
    /// I/O or access error, a plain delete is tried, and a second failure is ignored.
    /// </summary>
    private static void Wipe(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                stream.Write(new byte[stream.Length]);
                stream.Flush(true);
            }
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(path); } catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { }
        }
    }
}
