/*
 * Scans all running processes and kills each one whose name starts with mihomo and whose
 * executable lies under the given directory, then returns how many it killed.
 */
using System.Diagnostics;

namespace ClashClient.Services;

/// <summary>结束上次运行残留的内核进程（它们会占着代理端口和控制端口）。只动程序目录里的内核。</summary>
public static class MihomoOrphanCleanup
{
    /// <summary>结束可执行文件位于 clientDirectory 之下的 mihomo 进程，返回结束的个数。</summary>
    public static int KillOrphans(string clientDirectory)
    {
        // The trailing separator stops a sibling folder such as app2 from matching a root of app.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientDirectory)) + Path.DirectorySeparatorChar;
        var killed = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (!process.ProcessName.StartsWith("mihomo", StringComparison.OrdinalIgnoreCase)) continue;
                    var path = process.MainModule?.FileName;
                    if (path is null || !Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    process.Kill(true);
                    // The wait is capped at five seconds, and the process is counted even if it
                    // has not exited by then.
                    process.WaitForExit(5000);
                    killed++;
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                    // 已经退出或无权访问（别的用户的进程）：跳过。
                }
            }
        }
        return killed;
    }
}
