/*
 * Keeps a timestamped technical log that stays in a capped in-memory buffer until writing to disk
 * is authorized, then flushes that buffer and appends each later line to a file under the local
 * application data folder. Write, SetAuthorized, Pin, ReadTail and Enabled all take the same lock.
 * SetAuthorized and Pin call Write while already holding it, which works because the lock is
 * re-entrant. Once Pin has run, SetAuthorized ignores every later call for the rest of the
 * process.
 */
using System.Text;

namespace ClashClient.Services;

/// <summary>
/// 技术日志。面板（logPersist）或命令行诊断开关授权之前只留在内存里，不写文件；
/// 授权后把内存里积下的内容连同之后的每一行追加到日志文件。任何线程都可调用。
/// </summary>
public sealed class DiagnosticLog
{
    private const string FileName = "diagnostic.log";
    // 内存里最多留这么多字符，超出丢最旧的。
    private const int MaxMemoryChars = 512 * 1024;

    private readonly object _gate = new();
    private readonly StringBuilder _memory = new();
    private bool _enabled;
    // 命令行诊断开关打开后本次运行一直落盘，SetAuthorized 不再改它。
    private bool _pinned;

    public static DiagnosticLog Current { get; } = new(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClashClient", "logs"));

    internal DiagnosticLog(string directory)
    {
        Directory = directory;
        Path = System.IO.Path.Combine(directory, FileName);
    }

    /// <summary>是否已授权写文件。</summary>
    public bool Enabled
    {
        get { lock (_gate) return _enabled; }
    }

    public string Path { get; }

    public string Directory { get; }

    public void Write(string category, string message)
    {
        // The line is formatted before taking the lock, so its timestamp is when Write was called,
        // not when the lock was acquired.
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {message}{Environment.NewLine}";
        lock (_gate)
        {
            // If the file append fails, control falls through and the line is kept in memory
            // instead of being lost.
            if (_enabled && TryAppend(line)) return;
            _memory.Append(line);
            // Trimming counts characters, not whole lines: at 524,300 characters the oldest 12 are
            // removed, so the buffer can start mid-line.
            if (_memory.Length > MaxMemoryChars) _memory.Remove(0, _memory.Length - MaxMemoryChars);
        }
    }

    public void SetAuthorized(bool authorized, string reason)
    {
        lock (_gate)
        {
            if (_enabled == authorized || _pinned) return;
            var note = (authorized ? "日志落盘已授权：" : "日志落盘已停止：") + reason;
            // 停止前的最后一行仍进文件；授权时先把内存里积下的内容补写进文件。
            if (!authorized) Write("log", note);
            _enabled = authorized;
            // The backlog is cleared only after it has been appended; if the append fails, it
            // stays in memory.
            if (authorized && _memory.Length > 0 && TryAppend(_memory.ToString())) _memory.Clear();
            if (authorized) Write("log", note);
        }
    }

    /// <summary>命令行诊断开关（--diag / --autotest）：授权落盘，且本次运行不再被面板授权、登录失效或退出登录停掉。</summary>
    public void Pin(string reason)
    {
        lock (_gate)
        {
            SetAuthorized(true, reason);
            // The pin is set after SetAuthorized so that the call above is not itself ignored
            // because of the pin.
            _pinned = true;
        }
    }

    /// <summary>最后 maxBytes 字节的日志（已授权读文件，否则读内存）；可能从半行开始。</summary>
    public string ReadTail(int maxBytes)
    {
        lock (_gate)
        {
            if (_enabled && File.Exists(Path))
            {
                using var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var count = (int)Math.Min(stream.Length, maxBytes);
                stream.Seek(-count, SeekOrigin.End);
                var buffer = new byte[count];
                stream.ReadExactly(buffer);
                return Encoding.UTF8.GetString(buffer);
            }

            var bytes = Encoding.UTF8.GetBytes(_memory.ToString());
            // The cut counts UTF-8 bytes: with 10 bytes in memory and maxBytes 4, bytes 6 to 9 are
            // decoded. A cut inside a multi-byte character decodes to a replacement character.
            return Encoding.UTF8.GetString(bytes, Math.Max(0, bytes.Length - maxBytes), Math.Min(bytes.Length, maxBytes));
        }
    }

    private bool TryAppend(string text)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Directory);
            File.AppendAllText(Path, text, new UTF8Encoding(false));
            return true;
        }
        catch
        {
            // 写不进文件（只读盘、被占用）就先留在内存里。
            return false;
        }
    }
}
