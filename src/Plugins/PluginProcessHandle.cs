using System.Diagnostics;

namespace ClashClient.Plugins;

/// <summary>
/// 已启动并建立好标准输入输出管道的进程句柄。
/// </summary>
/// <param name="Process">已启动的进程。</param>
/// <param name="Input">写入进程标准输入的写入器。</param>
/// <param name="Output">读取进程标准输出的读取器。</param>
/// <param name="Error">读取进程错误输出的读取器。</param>
/// <param name="ExtraDisposables">由启动方额外挂接、需随进程一起释放的资源。</param>
public sealed record PluginProcessHandle(
    /// <summary>已启动的进程。</summary>
    Process Process,
    /// <summary>写入进程标准输入的写入器。</summary>
    TextWriter Input,
    /// <summary>读取进程标准输出的读取器。</summary>
    TextReader Output,
    /// <summary>读取进程错误输出的读取器。</summary>
    TextReader Error,
    /// <summary>由启动方额外挂接、需随进程一起释放的资源。</summary>
    IDisposable[]? ExtraDisposables);
