/*
 * Main loop of the elevated component: a single-instance process that serves one request per
 * named-pipe connection and hands each line to a TunHostDispatcher backed by a RealKernelRunner.
 * Run claims a global mutex, prepares a log directory under the common application data folder,
 * and registers exit hooks that stop the kernel. It then loops, creating a pipe, reading one line,
 * writing one reply and waiting for the client to drain it. Connections are handled one at a time
 * on the calling thread, and a failed connection is logged before the loop continues. Log appends
 * timestamped lines and rotates the file once it exceeds 2 MiB.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace ClashClient.Services;

/// <summary>
/// TUN 提权组件的一侧：一个常驻的 Windows 计划任务（SYSTEM 身份），用来替普通权限的客户端拉起
/// mihomo 内核。
///
/// 为什么不把整个主程序提权：TUN 只要内核有权限，用不上全套管理员令牌，只起内核就够了；
/// 而且提权进程看到的是另一个用户会话，托盘、UIPI 这些麻烦全会冒出来。
/// </summary>
public static class TunHost
{
    /// <summary>组件自己的版本号，ping 时回给客户端。</summary>
    public const string HostVersion = "1.0.0";

    /// <summary>单实例互斥量名，防止两个组件同时运行。</summary>
    private const string SingleInstanceMutex = @"Global\braritix-tun-host-singleton";

    /// <summary>管道允许的最大服务器实例数。</summary>
    private const int MaxConcurrentConnections = 4;

    /// <summary>主机日志体积上限；超了开 .old 轮转。</summary>
    private const long MaxLogBytes = 2L * 1024 * 1024;

    public static int Run(string[] args)
    {
        Mutex? singleton = null;
        try
        {
            // The mutex is requested as initially owned and held for the process lifetime. If
            // created is false, another instance already owns the name and this one exits with
            // code 0.
            singleton = new Mutex(true, SingleInstanceMutex, out var created);
            if (!created)
            {
                // 已经有一个组件在跑。
                singleton.Dispose();
                return 0;
            }
        }
        catch (UnauthorizedAccessException) { singleton = null; }
        catch (IOException) { singleton = null; }

        var dataDirectory = HostDataDirectory();
        Directory.CreateDirectory(dataDirectory);

        var dispatcher = new TunHostDispatcher(new RealKernelRunner(), HostVersion);

        Log(dataDirectory, "TUN 提权组件启动，管道名 " + TunBridge.PipeName + "，pid " + Environment.ProcessId);

        // 两条退出路径都要确保**不留下内核**。
        AppDomain.CurrentDomain.ProcessExit += (_, _) => SafeStop(dispatcher, dataDirectory);
        // Ctrl+C stops the kernel, and cancelling the event keeps the process alive afterwards, so
        // the loop keeps serving.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            SafeStop(dispatcher, dataDirectory);
        };

        var running = true;
        while (running)
        {
            try
            {
                // A new server instance is created for each connection, and the using statement
                // disposes it after the reply, so the next iteration starts with a fresh one.
                using var server = CreatePipe();
                server.WaitForConnection();

                using var reader = new StreamReader(server, Encoding.UTF8, true, leaveOpen: true);
                var writer = new StreamWriter(server, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                using (writer)
                {
                    var line = reader.ReadLine();
                    if (line is not null)
                    {
                        // The line is decoded here only for the log text. The dispatcher decodes
                        // it again and reports invalid JSON itself.
                        var cmd = TunProtocol.DecodeRequest(line)?.Cmd ?? "（坏请求）";
                        var reply = dispatcher.Handle(line);
                        writer.WriteLine(reply);
                        // Success is detected by the substring "ok":true in the encoded reply,
                        // which the serializer writes without spaces.
                        Log(dataDirectory, "收到 " + cmd + " → "
                            + (reply.Contains("\"ok\":true") ? "成功" : "失败"));
                    }
                    // 等客户端**读完**再关闭管道。
                    try { server.WaitForPipeDrain(); }
                    catch (IOException) { /* 读端已走也无所谓 */ }
                }
            }
            catch (Exception ex)
            {
                // A failure on one connection is logged, and the loop continues with a new pipe.
                Log(dataDirectory, "连接处理出错：" + ex.Message);
            }
        }

        singleton?.Dispose();
        return 0;
    }

    /// <summary>
    /// 创建管道，配置 ACL：SYSTEM 与 BUILTIN\Administrators 完全控制，BUILTIN\Users 可读写
    /// （普通客户端连接），**不给 NETWORK**。
    /// </summary>
    private static NamedPipeServerStream CreatePipe()
    {
        // SYSTEM and Administrators get full control and local Users get read/write. No rule is
        // added for any other account.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

        // Up to MaxConcurrentConnections server instances may share the name. Byte mode,
        // asynchronous I/O and non-inheritable handles are used; 0 buffer sizes leave sizing to
        // the system.
        return NamedPipeServerStreamAcl.Create(
            TunBridge.PipeName,
            PipeDirection.InOut,
            MaxConcurrentConnections,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            security,
            HandleInheritability.None,
            0);
    }

    /// <summary>组件以 SYSTEM 身份运行，数据放在 ProgramData 下。</summary>
    public static string HostDataDirectory()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Braritix");

    /// <summary>退出前**最后一道保险**：停掉内核。</summary>
    private static void SafeStop(TunHostDispatcher dispatcher, string dataDirectory)
    {
        try
        {
            // Stops the kernel through the dispatcher, the same path a client stop request takes,
            // and logs the encoded reply.
            var reply = dispatcher.Handle(TunProtocol.Encode(new TunRequest { Cmd = TunRequest.Stop }));
            Log(dataDirectory, "退出，停内核：" + reply);
        }
        catch
        {
            // 退出路径上绝不能抛异常。
        }
    }

    private static void Log(string dataDirectory, string message)
    {
        // Every failure is swallowed, so logging never breaks request handling or the exit hooks.
        try
        {
            var path = Path.Combine(dataDirectory, "tun-host.log");
            // 主机侧日志体积上限 2 MiB，超了开 .old 轮转。
            if (File.Exists(path) && new FileInfo(path).Length > MaxLogBytes)
                File.Move(path, path + ".old", overwrite: true);
            // Rotation above keeps at most the current file and one .old copy. Lines carry local
            // time to the second and are written as UTF-8 without a BOM.
            File.AppendAllText(path,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine,
                new UTF8Encoding(false));
        }
        catch
        {
        }
    }
}
