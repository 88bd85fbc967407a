/*
 * Keeps the repository proxy choice in the data directory as indented JSON with web-style names.
 * Load and Save catch every exception and report it through the log callback instead of throwing.
 * A missing file, an unreadable file or a literal null all load as a new instance with the proxy
 * off.
 */
using System.Text.Json;

namespace ClashClient.Plugins;

/// <summary>访问插件仓库用的代理，存在数据目录的 plugin-proxy.json。</summary>
public sealed class PluginProxySettings
{
    private const string FileName = "plugin-proxy.json";

    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so Load accepts exactly
    /// what Save writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>经代理访问插件仓库。</summary>
    public bool Enabled { get; set; }

    /// <summary>代理地址，如 http://127.0.0.1:7890（不写协议按 http）。</summary>
    public string Address { get; set; } = "";

    /// <summary>
    /// Kept by <see cref="PluginFetcher"/>: the proxy failed and going direct worked, so direct is
    /// tried first next time.
    /// </summary>
    public bool PreferDirect { get; set; }

    /// <summary>读不到或读坏了都按默认（不走代理）。</summary>
    public static PluginProxySettings Load(string dataDirectory, Action<string> log)
    {
        try
        {
            var path = Path.Combine(dataDirectory, FileName);
            if (File.Exists(path))
            {
                // A file that holds only a JSON null deserializes to null and falls back to a new
                // instance.
                return JsonSerializer.Deserialize<PluginProxySettings>(File.ReadAllText(path), JsonOptions) ?? new();
            }
        }
        catch (Exception ex)
        {
            log("插件仓库代理设置读取失败，按不走代理处理：" + ex.Message);
        }
        return new();
    }

    public void Save(string dataDirectory, Action<string> log)
    {
        try
        {
            Directory.CreateDirectory(dataDirectory);
            // The whole object is serialized, so PreferDirect is saved together with Enabled and
            // Address.
            File.WriteAllText(Path.Combine(dataDirectory, FileName), JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception ex)
        {
            log("插件仓库代理设置保存失败：" + ex.Message);
        }
    }
}
