/*
 * Client-side calls to the elevated component. Each public method builds one TunRequest, and Send
 * opens a fresh named-pipe connection, writes one encoded line, and waits for one reply line with
 * a per-command read timeout. Connect refuses any pipe whose owner is not LocalSystem or the
 * Administrators group. Every failure (no pipe, wrong owner, timeout, bad JSON or an exception)
 * collapses to a null reply, which callers treat as unavailable or failed.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace ClashClient.Services;

/// <summary>
/// 客户端一侧：连 TUN 提权组件的管道、发一条请求、收一条回包。
///
/// 每条请求都开一个新的管道连接。长连接不省掉多少 connect/accept 的开销，
/// 反而多一套"连接断了怎么办""协议要不要加心跳"的问题。
/// </summary>
public static class TunBridge
{
    /// <summary>与 <see cref="TunHost"/> 监听的管道名一致。</summary>
    public const string PipeName = "braritix-tun-host";

    /// <summary>连上管道的最长等待。计划任务已经起来时是瞬间的，没起来就要快速感知。</summary>
    private const int ConnectTimeoutMs = 150;

    /// <summary>等 start 回包的最长时间。</summary>
    private const int StartReplyTimeoutMs = 20_000;

    /// <summary>
    /// 组件在不在线。组件没装时返回 false，调用方据此退到系统代理模式。
    /// </summary>
    public static bool IsAvailable()
    {
        // Sends a ping with a 1-second read timeout. A reply whose ok is false also counts as
        // unavailable.
        var reply = Send(new TunRequest { Cmd = TunRequest.Ping }, 1000);
        return reply?.Ok == true;
    }

    /// <summary>
    /// 让组件拉起 mihomo（以 SYSTEM 身份运行）。
    /// 成功时返回内核进程号；失败时 <paramref name="error"/> 是可直接展示给用户的原因。
    /// </summary>
    public static int? TryStart(string configText, string kernelDataDirectory, int controllerPort, out string? error)
    {
        // CallerPid and ClientDirectory describe this client process. The 20-second read timeout
        // applies only to start.
        var reply = Send(new TunRequest
        {
            Cmd = TunRequest.Start,
            Config = configText,
            DataDirectory = kernelDataDirectory,
            ClientDirectory = AppContext.BaseDirectory,
            ControllerPort = controllerPort,
            CallerPid = Environment.ProcessId,
        }, StartReplyTimeoutMs);

        // Three failures are told apart: no reply at all, a refusal carrying the host's own error
        // text, and a success that lacks a positive pid.
        if (reply is null)
        {
            error = "提权组件没有响应。";
            return null;
        }
        if (!reply.Ok)
        {
            error = reply.Error ?? "提权组件拒绝了请求。";
            return null;
        }
        if (reply.Pid <= 0)
        {
            error = "提权组件没有报告内核进程号。";
            return null;
        }

        error = null;
        return reply.Pid;
    }

    public static bool TryStop()
    {
        // The host may spend up to 5 seconds waiting for the kernel to exit, so a slow stop can
        // reach this timeout and report false.
        var reply = Send(new TunRequest { Cmd = TunRequest.Stop }, 5000);
        return reply?.Ok == true;
    }

    /// <summary>组件报回的版本号；不在线或没报时为 null。</summary>
    public static string? HostVersion()
        => Send(new TunRequest { Cmd = TunRequest.Ping }, 1000)?.HostVersion;

    /// <summary>连上管道；连不上或管道不是组件建的返回 null。</summary>
    private static NamedPipeClientStream? Connect(int timeoutMs, PipeOptions options = PipeOptions.None)
    {
        var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, options);
        try
        {
            pipe.Connect(timeoutMs);
            // 只认 SYSTEM 或管理员建的管道：组件没在跑时，普通用户可以抢先建一个同名管道冒充它。
            var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            // A pipe with no readable owner, or with any other owner, is disposed and treated as
            // absent.
            if (owner is not null && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)))
                return pipe;
            pipe.Dispose();
            return null;
        }
        catch
        {
            pipe.Dispose();
            return null;
        }
    }

    /// <summary>往管道发一条请求并等回包。连不上、超时或回坏了都一律按"不可用"处理。</summary>
    private static TunReply? Send(TunRequest request, int readTimeoutMs)
    {
        try
        {
            // The connect wait is always 150 ms. readTimeoutMs only bounds the wait for the reply
            // line.
            using var pipe = Connect(ConnectTimeoutMs, PipeOptions.Asynchronous);
            if (pipe is null)
                return null;

            // AutoFlush sends the request line at once. leaveOpen lets the pipe's own using
            // statement be the one that closes it.
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);

            writer.WriteLine(TunProtocol.Encode(request));
            // The pipe is opened asynchronously so this read can be bounded by Wait. If the wait
            // times out, the result is abandoned and null is returned.
            var pending = reader.ReadLineAsync();
            if (!pending.Wait(readTimeoutMs))
            {
                App.Log("TUN 通道读取超时（" + readTimeoutMs + " ms）");
                return null;
            }

            var line = pending.Result;
            // A null line means the host closed the pipe without replying.
            return line is null ? null : TunProtocol.DecodeReply(line);
        }
        catch (Exception ex)
        {
            App.Log("TUN 通道调用失败：" + ex.Message);
            return null;
        }
    }
}
