/*
 * Maps a plugin entry file to an executable plus an argument string, choosing by lower-cased
 * extension. Script interpreters are located on PATH by FindOnPath, and Resolve throws
 * FileNotFoundException when none is found. Batch files run through COMSPEC. Anything else is
 * launched directly with no arguments. FindOnPath walks PATH directories in order and tries the
 * candidate names in the given order inside each one, so the first directory holding any candidate
 * wins.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ClashClient.Plugins;

/// <summary>
/// 把插件入口翻译成一条真正能 <c>Start</c> 的命令。
/// </summary>
/// <remarks>
/// .py / .js / .ps1 交给 PATH 里找到的解释器，找不到时抛出 <see cref="FileNotFoundException"/>；
/// .cmd / .bat 交给 COMSPEC；其余入口原样启动。
/// </remarks>
public static class PluginLauncher
{
    /// <summary>
    /// 把入口路径翻译成启动命令。
    /// </summary>
    /// <param name="entryPath">plugin.json 里 <c>entry</c> 解析后的完整路径</param>
    public static LaunchCommand Resolve(string entryPath)
    {
        // The extension is lower-cased, so "RUN.PY" matches ".py". An entry with no extension
        // yields an empty string, falls to the default arm and is started as the executable
        // itself.
        return Path.GetExtension(entryPath).ToLowerInvariant() switch
        {
            ".py" => new LaunchCommand(
                FindOnPath(RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? ["python.exe", "python3.exe", "py.exe"]
                    : ["python3", "python"])
                    ?? throw new FileNotFoundException("系统里找不到 python，无法运行 .py 插件"),
                Quote(entryPath)),

            ".js" => new LaunchCommand(
                FindOnPath(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ["node.exe"] : ["node"])
                    ?? throw new FileNotFoundException("系统里找不到 node，无法运行 .js 插件"),
                Quote(entryPath)),

            ".ps1" => new LaunchCommand(
                FindOnPath(["powershell.exe", "pwsh.exe", "pwsh"])
                    ?? throw new FileNotFoundException("系统里找不到 PowerShell，无法运行 .ps1 插件"),
                "-NoProfile -ExecutionPolicy Bypass -File " + Quote(entryPath)),

            ".cmd" or ".bat" => new LaunchCommand(
                Environment.GetEnvironmentVariable("COMSPEC") ?? "cmd.exe",
                "/c " + Quote(entryPath)),

            _ => new LaunchCommand(entryPath, "")
        };
    }

    /// <summary>
    /// Quoting keeps a path with spaces, e.g. C:\My Plugins\a.py, as one argument for the
    /// interpreter.
    /// </summary>
    private static string Quote(string path) => $"\"{path}\"";

    /// <summary>在环境变量 PATH 里*显式*解析一个实际存在的命令，而不是裸文件名。</summary>
    /// <remarks>
    /// 显式全路径让 <see cref="System.Diagnostics.Process.Start(System.Diagnostics.ProcessStartInfo)"/>
    /// 的行为可预测；找不到时返回 <c>null</c>。
    /// </remarks>
    private static string? FindOnPath(string[] names)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // RemoveEmptyEntries drops the empty segments left by doubled separators such as "a;;b".
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // PATH entries may carry stray spaces or quotes, e.g. ` "C:\Tools" ` becomes C:\Tools.
            // A segment made only of spaces or quotes trims to empty and is skipped.
            var d = dir.Trim().Trim('"');
            if (d.Length == 0)
            {
                continue;
            }

            foreach (var name in names)
            {
                try
                {
                    // Path.Combine or File.Exists can throw on a malformed PATH segment, and the
                    // catch keeps one bad segment from ending the whole search.
                    var candidate = Path.Combine(d, name);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch
                {
                    // 无权限访问 / 坏路径，跳过这一段
                }
            }
        }

        // 有些版本只放在系统目录里、没进 PATH 的 py.exe，补一条系统目录兜底
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // This is reached only when PATH had no match. Only the name py.exe gets this
            // system-folder fallback, so node and PowerShell lookups never use it.
            foreach (var name in names)
            {
                if (string.Equals(name, "py.exe", StringComparison.OrdinalIgnoreCase))
                {
                    var sys = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "py.exe");
                    if (File.Exists(sys))
                    {
                        return sys;
                    }
                }
            }
        }

        // Null makes Resolve throw FileNotFoundException for that script type.
        return null;
    }
}
