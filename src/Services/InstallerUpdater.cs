/*
 * Downloads an update installer over https to a fixed temp path, checks that it looks like a
 * Windows executable, and hands it to a generated batch script. DownloadAsync returns the path
 * that LaunchInstallerAndExit takes. The script waits until this process's PID is gone, then
 * starts the installer silently with /relaunch=1 and deletes itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ClashClient.Services;

/// <summary>
/// 一键更新：下载安装器到临时目录，校验后交给独立中转脚本启动。
/// 中转脚本等本进程退出后，以 `/relaunch=1` 参数静默启动安装器。
/// </summary>
public static class InstallerUpdater
{
    public static bool IsDirectInstallerUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        // 下载完会静默运行：只认 https，明文链接交给浏览器打开。
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }

        // The query string is not part of AbsolutePath, so a link whose path ends in .exe passes
        // even with a query. Plain http links and other paths return false.
        return uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<string> DownloadAsync(string url, IProgress<double>? progress, CancellationToken ct = default)
    {
        string dir = Path.Combine(Path.GetTempPath(), "ClashClient-update");
        Directory.CreateDirectory(dir);
        string target = Path.Combine(dir, "ClashClient-Setup.exe");

        // Setting UseProxy to false sends the request directly rather than through any system
        // proxy.
        using var handler = new HttpClientHandler { UseProxy = false };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ClashClient/" + BuildInfo.Version);
        using HttpResponseMessage response = await http
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // Only the headers are read before this check, so the body is then streamed to disk in 80
        // KB chunks.
        response.EnsureSuccessStatusCode();

        long total = response.Content.Headers.ContentLength ?? -1;
        await using (Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (FileStream destination = File.Create(target))
        {
            byte[] buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                received += read;
                // Progress is reported only when Content-Length is known, as a fraction from 0 to
                // 1. Each download overwrites the same target file.
                if (total > 0 && progress != null)
                {
                    progress.Report(Math.Clamp((double)received / total, 0, 1));
                }
            }
        }

        // Runs after the write stream is disposed, so the whole file is on disk when it is
        // reopened. A file that fails the check stays at the target path.
        VerifyLooksLikeExecutable(target);
        return target;
    }

    private static void VerifyLooksLikeExecutable(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Rejects files under 1024 bytes, or files without the two-byte header that Windows
        // executables start with, such as an HTML error page.
        if (stream.Length < 1024)
        {
            throw new InvalidDataException("下载到的文件太小，可能不是安装包。");
        }

        byte[] header = new byte[2];
        if (stream.Read(header, 0, 2) != 2 || header[0] != 0x4D || header[1] != 0x5A)
        {
            throw new InvalidDataException("下载到的不是可执行文件（可能是网页或错误页）。");
        }
    }

    public static void LaunchInstallerAndExit(string installerPath)
    {
        string exe = ResolveOwnExecutablePath();
        string bootstrap = Path.Combine(
            Path.GetTempPath(),
            "ClashClient-update-" + Guid.NewGuid().ToString("N") + ".cmd");

        // The script receives the installer path as %1 and the PID as %3. It polls tasklist for
        // that PID and waits about a second via ping between checks; the final line deletes the
        // script file.
        string script = new StringBuilder()
            .AppendLine("@echo off")
            .AppendLine("setlocal")
            .AppendLine("set \"WAIT_PID=%3\"")
            .AppendLine(":waitclient")
            .AppendLine("tasklist /FI \"PID eq %WAIT_PID%\" /NH 2>nul | find \"%WAIT_PID%\" >nul")
            .AppendLine("if not errorlevel 1 (")
            .AppendLine("  ping -n 2 127.0.0.1 >nul")
            .AppendLine("  goto waitclient")
            .AppendLine(")")
            .AppendLine("start \"\" \"%~1\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /relaunch=1")
            .AppendLine("endlocal")
            .AppendLine("(goto) 2>nul & del \"%~f0\"")
            .ToString();

        // The paths travel as arguments rather than as script text, so the script itself is pure
        // ASCII.
        File.WriteAllText(bootstrap, script, new ASCIIEncoding());

        var start = new ProcessStartInfo("cmd.exe")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = Path.GetTempPath()
        };
        start.ArgumentList.Add("/c");
        start.ArgumentList.Add(bootstrap);
        start.ArgumentList.Add(installerPath);
        start.ArgumentList.Add(exe);
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        App.Log($"一键更新：启动中转脚本 {bootstrap}（安装包 {installerPath}）");
        // This only starts the script. The installer does not run until this process exits, so the
        // caller must end the process.
        Process.Start(start);
    }

    private static string ResolveOwnExecutablePath()
    {
        // Otherwise falls back to the single .exe in the base directory, ignoring files whose
        // names start with "unins". If that fails, an empty string is returned.
        string? path = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(path))
        {
            return path;
        }

        try
        {
            string dir = AppContext.BaseDirectory;
            string[] candidates = Directory.GetFiles(dir, "*.exe")
                .Where(file => !Path.GetFileName(file).StartsWith("unins", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (candidates.Length == 1)
            {
                return candidates[0];
            }
        }
        catch (Exception ex)
        {
            App.Log("一键更新：解析自身路径失败 " + ex.Message);
        }

        return path ?? string.Empty;
    }
}
