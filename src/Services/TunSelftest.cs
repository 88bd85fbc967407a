/*
 * Command-line check of whether TUN mode can work on this machine. It pings the elevated
 * component, reads its version over the pipe, then looks for a kernel binary, building up a text
 * report. The report goes to the console and to tun-selftest.txt in the per-user data folder. The
 * exit code is 0 only when every check passed, otherwise 1.
 */
using System.IO;
using System.Text;

namespace ClashClient.Services;

/// <summary>
/// TUN 通道自检。先回答"组件在不在"这个独立的问题，再看内核是否就绪。
/// </summary>
public static class TunSelftest
{
    /// <summary>跑一遍自检，报告写到控制台和数据目录；全部通过返回 0。</summary>
    public static int Run()
    {
        var output = new StringBuilder();
        var allPassed = true;

        output.AppendLine("TUN 通道自检");
        output.AppendLine("----------------------------");

        // 1. 组件是否在线（开机任务是否启动）。
        var hostUp = TunBridge.IsAvailable();
        output.AppendLine("提权组件在线：" + (hostUp ? "是" : "否"));

        if (!hostUp)
        {
            allPassed = false;
            output.AppendLine();
            output.AppendLine("组件没在跑。可能的原因：");
            output.AppendLine("  1. 安装时没注册成功（重装一次，注意看安装向导里的提示）；");
            output.AppendLine("  2. 计划任务被组策略禁用了，看「任务计划程序 → 任务计划程序库 → BraritixTunHost」；");
            output.AppendLine("  3. 组件启动后立刻退出了，看 " + Path.Combine(TunHost.HostDataDirectory(), "tun-host.log"));
        }
        else
        {
            // 组件在线才谈得上版本。
            var hostVersion = TunBridge.HostVersion();
            output.AppendLine("组件版本：" + (hostVersion ?? "（没报回来）"));
            if (hostVersion is null)
            {
                allPassed = false;
                output.AppendLine("                        ← 组件在线但没有响应 ping，多半是版本不匹配");
            }
        }

        // 2. 内核是否就绪（下载过没有）。
        output.AppendLine();
        var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClashClient");
        string? kernel;
        // Searches this client's base directory first, then bin under the per-user data folder.
        // FileNotFoundException means no file large enough was found.
        try { kernel = RealKernelRunner.FindKernelBinary(AppContext.BaseDirectory, dataDirectory); }
        catch (FileNotFoundException) { kernel = null; }
        output.AppendLine("内核已释放：" + (kernel ?? "没找到（先正常连接一次客户端）"));
        if (kernel is null)
            allPassed = false;

        output.AppendLine();
        output.AppendLine(allPassed
            ? "结论：这台机器上可以用 TUN。"
            : "结论：现在只能用系统代理或直连。");

        var report = output.ToString();
        Console.Out.Write(report);

        // A failure to write the report file is ignored. The console copy and the exit code are
        // unaffected.
        try
        {
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(Path.Combine(dataDirectory, "tun-selftest.txt"), report, new UTF8Encoding(false));
        }
        catch
        {
        }

        return allPassed ? 0 : 1;
    }
}
