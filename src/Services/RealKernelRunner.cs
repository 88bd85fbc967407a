/*
 * Launches and stops a single kernel process inside the elevated component, behind a lock so
 * concurrent requests see one consistent state. Start first stops any previous kernel, then finds
 * the binary under the component's own base directory, starts it with the config piped through
 * standard input, and reports its process id. Stop and CurrentPid read or clear the same tracked
 * Process. FindKernelBinary is also called by the self-test to check that a kernel exists.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ClashClient.Services;

/// <summary>
/// 真正拉起 mihomo 的实现，**运行在 SYSTEM 身份的组件进程里**。TUN 需要管理员权限。
/// </summary>
public sealed class RealKernelRunner : IKernelRunner
{
    /// <summary>
    /// Guards _process. Every public member takes it, so Start's stop-then-launch sequence cannot
    /// interleave with Stop or CurrentPid.
    /// </summary>
    private readonly object _gate = new();
    private Process? _process;

    /// <summary>
    /// Returns 0 when nothing is tracked or the tracked process has already exited. This is the
    /// value that status replies carry.
    /// </summary>
    public int CurrentPid
    {
        get
        {
            lock (_gate)
                return _process is { HasExited: false } ? _process.Id : 0;
        }
    }

    public int Start(string configText, string dataDirectory, string clientDirectory, int controllerPort)
    {
        lock (_gate)
        {
            StopLocked();

            // 只从组件自己的安装目录找内核：请求里的目录由调用方决定，不能拿来挑以 SYSTEM 身份运行的程序。
            var kernelPath = FindKernelBinary(AppContext.BaseDirectory, AppContext.BaseDirectory);
            Directory.CreateDirectory(dataDirectory);

            var started = Process.Start(KernelStartInfo(kernelPath, dataDirectory))
                ?? throw new InvalidOperationException("内核进程没有起来。");
            // The no-op handlers plus BeginOutputReadLine and BeginErrorReadLine keep draining the
            // redirected output, so the kernel does not stall on a full pipe buffer.
            started.OutputDataReceived += static (_, _) => { };
            started.ErrorDataReceived += static (_, _) => { };
            started.BeginOutputReadLine();
            started.BeginErrorReadLine();
            // Stored before the config is written, so a process that dies during the write is
            // still disposed by the next Start or Stop.
            _process = started;

            try
            {
                started.StandardInput.Write(configText);
                // Closing stdin marks end of input for the kernel, which was told by "-f -" to
                // read its config from standard input.
                started.StandardInput.Close();
            }
            catch (IOException)
            {
                // 进程秒退时写入会报管道破裂，`HasExited` 才是准绳。
            }

            // An exited process stays in _process and is cleaned up by the next Start or Stop.
            if (started.HasExited)
                throw new InvalidOperationException("内核启动后立刻退出（退出码 " + started.ExitCode + "）。");
            return started.Id;
        }
    }

    public bool Stop()
    {
        lock (_gate)
            return StopLocked();
    }

    /// <summary>
    /// The caller must hold _gate. Returns true when nothing is tracked or the kill succeeded, and
    /// false on any exception. Either way the Process is disposed and forgotten, so a later Stop
    /// reports true.
    /// </summary>
    private bool StopLocked()
    {
        if (_process is null)
            return true;

        try
        {
            if (!_process.HasExited)
            {
                // Passing true kills the whole process tree. The wait is capped at 5 seconds and
                // its result is not checked.
                _process.Kill(true);
                _process.WaitForExit(5000);
            }
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            _process.Dispose();
            _process = null;
        }
    }

    /// <summary>内核的启动方式：-d 数据目录 -f -，配置从标准输入写进去。</summary>
    internal static ProcessStartInfo KernelStartInfo(string kernelPath, string dataDirectory) => new()
    {
        FileName = kernelPath,
        ArgumentList = { "-d", dataDirectory, "-f", "-" },
        UseShellExecute = false,
        CreateNoWindow = true,
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardInputEncoding = new UTF8Encoding(false),
    };

    /// <summary>先找客户端目录里随附的内核，再找数据目录 bin 下释放的内核。</summary>
    internal static string FindKernelBinary(string clientDirectory, string dataDirectory)
    {
        // Only these three fixed paths are tried, in order. A file counts only if it is over 1 MiB
        // (1,048,576 bytes), which skips empty or truncated files.
        string[] candidates =
        [
            Path.Combine(clientDirectory, "mihomo.exe"),
            Path.Combine(clientDirectory, "vendor", "mihomo", "mihomo.exe"),
            Path.Combine(clientDirectory, "vendor", "mihomo.exe"),
        ];

        foreach (var candidate in candidates)
            if (File.Exists(candidate) && new FileInfo(candidate).Length > 1024 * 1024)
                return candidate;

        var binDirectory = Path.Combine(dataDirectory, "bin");
        if (Directory.Exists(binDirectory))
        {
            // The order in which matching files are enumerated is not defined, so when several are
            // large enough, any one of them may be returned.
            foreach (var path in Directory.EnumerateFiles(binDirectory, "mihomo-*.exe"))
                if (new FileInfo(path).Length > 1024 * 1024)
                    return path;
        }

        throw new FileNotFoundException("找不到 mihomo 内核。请先正常连接一次客户端。");
    }
}
