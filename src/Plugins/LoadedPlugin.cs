/*
 * Runs one external plugin as a child process and speaks line-delimited JSON-RPC 2.0 over its
 * redirected stdio. Start launches it with two background readers: ReadLoopAsync routes each
 * stdout line either to ServeAsync, for requests from the plugin, or to the waiting call with the
 * matching id, while ReadErrorsAsync relays stderr to the log. CallAsync registers a waiter before
 * writing and removes it on every exit path. StopAsync and an unexpected exit fail all outstanding
 * calls.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClashClient.Plugins;

/// <summary>
/// 插件目录下发现的一个外部插件：清单，加一个子进程。宿主和它在标准输入输出上收发 JSON-RPC 2.0，一行一条；
/// 插件发来的 <c>host.*</c> 请求交给宿主的 <see cref="PluginHost.CallHandler"/>。
/// </summary>
public sealed class LoadedPlugin
{
    /// <summary>
    /// UTF-8 without a byte-order mark, so stdin text does not begin with a BOM.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private readonly PluginHost _host;
    private readonly string _directory;
    private readonly Action<string> _log;
    /// <summary>
    /// Outstanding calls keyed by request id; the dictionary is also the lock object guarding
    /// _process and _lastError.
    /// </summary>
    private readonly Dictionary<long, TaskCompletionSource<JsonObject>> _pending = new();
    /// <summary>
    /// Serializes writers so concurrent calls and replies never interleave within one line.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Cancelled by StopAsync; bounds host-service handling and reply sends for requests from the
    /// plugin.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private PluginProcessHandle? _process;
    /// <summary>
    /// Stderr reader task; on exit the read loop waits up to a second for it so the final stderr
    /// line can explain the exit.
    /// </summary>
    private Task _stderr = Task.CompletedTask;
    private string? _lastError;
    private string? _lastStderr;
    private long _nextId;
    private bool _stopping;

    internal LoadedPlugin(PluginManifest manifest, string directory, bool enabled, PluginHost host, Action<string> log)
    {
        Manifest = manifest;
        _directory = directory;
        Enabled = enabled;
        _host = host;
        _log = log;
    }

    public PluginManifest Manifest { get; }

    /// <summary>用户开着它（停用的插件只列出来，不启动）。</summary>
    public bool Enabled { get; }

    /// <summary>没能加载、启动失败或进程中途退出的原因；不为 null 时各项派发都跳过它。</summary>
    public string? LastError
    {
        get { lock (_pending) { return _lastError; } }
    }

    internal bool Running
    {
        get { lock (_pending) { return _process is not null; } }
    }

    internal void Fail(string reason)
    {
        lock (_pending)
        {
            // ??= keeps the first reason, so a later failure, such as the exit that follows a
            // start error, does not overwrite it.
            _lastError ??= reason;
        }
        _log($"插件 {Manifest.Id}：{reason}");
    }

    /// <summary>
    /// 启动插件进程。工作目录是插件根目录而不是插件自己的文件夹：进程占着的工作目录在 Windows 上删不掉，
    /// 更新插件时就替换不了。
    /// </summary>
    internal void Start(string workingDirectory)
    {
        try
        {
            // The entry is resolved inside the plugin's own folder, while the process runs in the
            // shared working directory passed in.
            var command = PluginLauncher.Resolve(Path.Combine(_directory, Manifest.Entry));
            var info = new ProcessStartInfo(command.FileName, command.Arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = Utf8,
                StandardOutputEncoding = Utf8,
                StandardErrorEncoding = Utf8,
            };
            // Python writes UTF-8 and flushes every line only when told to.
            info.Environment["PYTHONIOENCODING"] = "utf-8";
            info.Environment["PYTHONUNBUFFERED"] = "1";
            var process = Process.Start(info) ?? throw new InvalidOperationException("进程没有启动");
            var handle = new PluginProcessHandle(process, process.StandardInput, process.StandardOutput, process.StandardError, null);
            lock (_pending)
            {
                // A start that outlived the scan's timeout was already marked failed: that process goes.
                if (_lastError is null)
                {
                    _process = handle;
                }
            }
            // If the scan marked the plugin failed before the launch finished, _process was never
            // set to this handle, so the new process and its child tree are killed and the plugin
            // stays failed.
            if (_process != handle)
            {
                process.Kill(true);
                process.Dispose();
                return;
            }
            _stderr = Task.Run(() => ReadErrorsAsync(handle.Error));
            _ = Task.Run(() => ReadLoopAsync(handle));
            _log($"插件 {Manifest.Id} {Manifest.Version} 已启动");
        }
        catch (Exception ex)
        {
            // Any exception while resolving or launching becomes LastError instead of propagating
            // to the caller.
            Fail("启动失败：" + ex.Message);
        }
    }

    /// <summary>
    /// 调插件的一个方法，等它回话。超时抛 <see cref="TimeoutException"/>，调用方取消抛
    /// <see cref="OperationCanceledException"/>，插件回 error 抛 <see cref="PluginException"/>。
    /// </summary>
    public async Task<JsonNode?> CallAsync(string method, JsonObject parameters, TimeSpan timeout, CancellationToken cancellationToken)
    {
        PluginProcessHandle? handle;
        lock (_pending)
        {
            handle = _lastError is null ? _process : null;
        }
        if (handle is null)
        {
            throw new PluginException(LastError ?? "插件没有运行");
        }
        // The id is registered before sending, so a reply arriving right after the write finds its
        // waiter.
        var id = Interlocked.Increment(ref _nextId);
        // Asynchronous continuations keep the caller from resuming inline on the read loop's
        // thread when TrySetResult fires.
        var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pending)
        {
            _pending[id] = reply;
        }
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One token carries both the caller's cancellation and the timeout; when it fires, the
            // registration cancels the reply wait as well.
            limit.CancelAfter(timeout);
            using var registration = limit.Token.Register(() => reply.TrySetCanceled());
            JsonObject message;
            try
            {
                // The parameters are copied so a caller may pass the same object again.
                await SendAsync(handle, new JsonObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = id,
                    ["method"] = method,
                    ["params"] = parameters.DeepClone()
                }, limit.Token).ConfigureAwait(false);
                message = await reply.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && limit.IsCancellationRequested)
            {
                // Reached only when the linked source fired but the caller's token did not, i.e.
                // the timeout; the 0.# format prints 2.5 seconds as 2.5 and 30 seconds as 30.
                throw new TimeoutException($"插件 {Manifest.Id} 调用 {method} 超时（{timeout.TotalSeconds:0.#} 秒）");
            }
            // An error object becomes PluginException with its message text, or the whole error
            // JSON when message is missing or empty.
            if (message["error"] is JsonNode error)
            {
                throw new PluginException(error["message"]?.ToString() is { Length: > 0 } text ? text : "插件回了错误：" + error.ToJsonString());
            }
            var result = message["result"];
            // Detached from the reply, so the caller may keep it or put it into another document.
            message.Remove("result");
            return result;
        }
        finally
        {
            lock (_pending)
            {
                // Runs on reply, error, timeout and cancellation alike, so ids of abandoned calls
                // do not accumulate.
                _pending.Remove(id);
            }
        }
    }

    private async Task SendAsync(PluginProcessHandle handle, JsonObject message, CancellationToken cancellationToken)
    {
        // ToJsonString escapes line breaks inside strings, so one message is always one line.
        var line = message.ToJsonString() + "\n";
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await handle.Input.WriteAsync(line.AsMemory(), cancellationToken).ConfigureAwait(false);
            await handle.Input.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private async Task ReadLoopAsync(PluginProcessHandle handle)
    {
        try
        {
            while (await handle.Output.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                JsonObject? message;
                try
                {
                    message = JsonNode.Parse(line) as JsonObject;
                }
                catch (JsonException)
                {
                    message = null;
                }
                if (message is null)
                {
                    _log($"插件 {Manifest.Id} 输出了一行不是 JSON-RPC 的内容：{Clip(line)}");
                }
                else if (message["method"] is JsonValue name && name.TryGetValue(out string? method))
                {
                    // A method member marks a request or notification from the plugin; it is
                    // served without awaiting so a slow host service does not stall reading
                    // replies.
                    _ = ServeAsync(handle, method, message);
                }
                else if (message["id"] is JsonValue idValue && idValue.TryGetValue(out long id))
                {
                    // Otherwise an integer id marks a reply; one with an unknown or already
                    // removed id, e.g. arriving after its timeout, is dropped.
                    TaskCompletionSource<JsonObject>? waiting;
                    lock (_pending)
                    {
                        _pending.Remove(id, out waiting);
                    }
                    waiting?.TrySetResult(message);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // 管道被关：和读到结尾一样，当进程已退出处理
        }
        // Gives the stderr reader up to one second to drain, so _lastStderr holds the final line
        // before the reason is built.
        await Task.WhenAny(_stderr, Task.Delay(1000)).ConfigureAwait(false);
        var exitCode = "?";
        try
        {
            // The exit code is read only if the process exits within one second; otherwise it is
            // reported as ?.
            if (handle.Process.WaitForExit(1000))
            {
                exitCode = handle.Process.ExitCode.ToString();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
        {
            // 已经释放（StopAsync 里），退出码拿不到了
        }
        var reason = $"插件进程已退出（退出码 {exitCode}）" + (_lastStderr is null ? "" : "：" + _lastStderr);
        // During StopAsync the exit is expected and is not recorded as a failure; waiting calls
        // are failed either way.
        if (!_stopping)
        {
            Fail(reason);
        }
        FailPending(reason);
    }

    /// <summary>插件发来的请求：<c>host.&lt;x&gt;</c> 交给宿主的 CallHandler(x, params)，结果原 id 送回；没有 id 的通知不回话。</summary>
    private async Task ServeAsync(PluginProcessHandle handle, string method, JsonObject request)
    {
        // The reply carries a clone of the request id, because a JsonNode can belong to only one
        // parent.
        var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone() };
        try
        {
            // Only methods prefixed host. reach the handler, with the prefix stripped, e.g.
            // host.log is passed as log; anything else, or no handler set, gets JSON-RPC error
            // -32601.
            if (!method.StartsWith("host.", StringComparison.Ordinal) || _host.CallHandler is not { } handler)
            {
                reply["error"] = new JsonObject { ["code"] = -32601, ["message"] = "宿主不支持这个服务：" + method };
            }
            else
            {
                reply["result"] = await handler(method["host.".Length..], request["params"] as JsonObject, _life.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // A handler exception becomes error -32000 with its message; result is removed first
            // so a reply never carries both.
            reply.Remove("result");
            reply["error"] = new JsonObject { ["code"] = -32000, ["message"] = ex.Message };
        }
        // The indexer also returns null for a JSON null id, so such a request is handled but gets
        // no reply either.
        if (request["id"] is null)
        {
            return;
        }
        try
        {
            // The send uses the lifetime token, so after StopAsync an unsent reply is logged and
            // dropped rather than thrown.
            await SendAsync(handle, reply, _life.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            _log($"插件 {Manifest.Id} 已不在，{method} 的结果没送到");
        }
    }

    private async Task ReadErrorsAsync(TextReader error)
    {
        try
        {
            // The plugin's stderr is its log: each line goes to the app log, the last one is kept
            // to explain an exit.
            while (await error.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                // Each kept line is trimmed and clipped to 300 characters, e.g. a 450-character
                // line keeps its first 300 plus an ellipsis.
                if (line.Trim().Length > 0)
                {
                    _lastStderr = Clip(line.Trim());
                    _log($"插件 {Manifest.Id}：{_lastStderr}");
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // 管道被关，日志到此为止
        }
    }

    private void FailPending(string reason)
    {
        List<TaskCompletionSource<JsonObject>> waiting;
        lock (_pending)
        {
            // Waiters are copied and cleared under the lock, then failed outside it, so no
            // completion runs while the lock is held.
            waiting = [.. _pending.Values];
            _pending.Clear();
        }
        waiting.ForEach(call => call.TrySetException(new PluginException(reason)));
    }

    /// <summary>关掉标准输入请插件自己退出；两秒不退就连子进程一起杀掉。</summary>
    internal async Task StopAsync()
    {
        PluginProcessHandle? handle;
        lock (_pending)
        {
            // Set before _process is cleared so the read loop does not report the exit as a
            // failure; clearing _process makes new calls fail at once.
            _stopping = true;
            handle = _process;
            _process = null;
        }
        if (handle is not null)
        {
            try
            {
                handle.Input.Close();
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await handle.Process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException)
            {
                // Reached on the two-second timeout or an IOException from closing a broken stdin
                // pipe.
                try { handle.Process.Kill(true); }
                catch (InvalidOperationException) { /* 刚好自己退了 */ }
            }
            // After disposal the read loop's WaitForExit may throw, which it treats as an unknown
            // exit code.
            handle.Process.Dispose();
        }
        FailPending("插件已停止");
        await _life.CancelAsync().ConfigureAwait(false);
    }

    private static string Clip(string text) => text.Length <= 300 ? text : text[..300] + "…";
}
