/*
 * Runs or attaches to a mihomo kernel and talks to its local HTTP controller with a bearer secret.
 * StartFromConfigAsync stops any earlier kernel, launches a new one, feeds it the config over
 * standard input and polls /version until it answers; WaitForDetachedKernelAsync only polls. _gate
 * guards _process and _detached. TakeProcess clears both before StopAsync or Dispose kills
 * anything, and OnProcessExited raises KernelExited only while the exiting process is still the
 * stored one.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ClashClient.Services;

/// <summary>
/// 非 TUN 模式下由客户端自己拉起 mihomo（配置走标准输入），并通过 127.0.0.1 上的 controller 读组、测延迟。
/// TUN 模式的内核由提权组件拉起，这里只等它的 controller 应答。内核自己退出时引发 KernelExited（可能不在 UI 线程）。
/// </summary>
public sealed class MihomoService : IDisposable
{
    /// <summary>组延迟（界面上的「延迟」）用的测试地址和超时。</summary>
    private const string GroupTestUrl = "http://www.gstatic.com/generate_204";
    /// <summary>
    /// This is the kernel's own delay timeout. The HTTP request gets 3 seconds more, so the kernel
    /// can report a timeout before the client gives up.
    /// </summary>
    private const int GroupTestTimeoutMs = 5000;
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(30);

    private readonly string _dataDirectory;
    private readonly HttpClient _http;
    private readonly object _gate = new();
    private Process? _process;
    /// <summary>
    /// True while a kernel started elsewhere is in use; there is no process to kill, but IsRunning
    /// still reports true.
    /// </summary>
    private bool _detached;
    /// <summary>
    /// Holds the last non-blank stderr line of the current kernel, which is appended to the error
    /// message when the kernel exits during startup.
    /// </summary>
    private string _lastError = string.Empty;

    public MihomoService(string dataDirectory, string kernelDataDirectory, int controllerPort, string secret)
    {
        _dataDirectory = dataDirectory;
        KernelDataDirectory = kernelDataDirectory;
        Secret = secret;
        // 回环地址上的 controller 不走系统代理（系统代理正指向内核自己）。
        _http = new HttpClient(new HttpClientHandler { UseProxy = false })
        {
            // Each request sets its own timeout through a cancellation token, which is why the
            // client-wide timeout is infinite.
            BaseAddress = new Uri($"http://127.0.0.1:{controllerPort}/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
    }

    /// <summary>内核自己退出（崩溃、被杀）时引发，参数是退出码；StopAsync 停掉的不算。</summary>
    public event EventHandler<int?>? KernelExited;

    public string Secret { get; }

    public string KernelDataDirectory { get; }

    public bool IsRunning
    {
        get { lock (_gate) return _detached || _process is { HasExited: false }; }
    }

    /// <summary>数据目录里有 GEO 库；没有时内核会去联网下载。</summary>
    public bool GeoDataReady => ConfigEngine.HasGeoData(KernelDataDirectory);

    /// <summary>按 RealKernelRunner 的方式拉起内核（-d 数据目录 -f -，配置写进标准输入），等 controller 应答。</summary>
    public async Task<MihomoStartInfo> StartFromConfigAsync(string configText)
    {
        await StopAsync();
        var kernelPath = RealKernelRunner.FindKernelBinary(AppContext.BaseDirectory, _dataDirectory);
        Directory.CreateDirectory(KernelDataDirectory);
        var process = new Process
        {
            StartInfo = RealKernelRunner.KernelStartInfo(kernelPath, KernelDataDirectory),
            EnableRaisingEvents = true,
        };
        // Stdout is drained and discarded; stderr is drained but only its last meaningful line is
        // kept.
        process.OutputDataReceived += static (_, _) => { };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _lastError = e.Data; };
        process.Exited += OnProcessExited;
        _lastError = string.Empty;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The process is stored only after Start. If the kernel exits before this line,
        // OnProcessExited finds a different _process and stays silent, and the wait loop below
        // reports the exit instead.
        lock (_gate) _process = process;

        try
        {
            await process.StandardInput.WriteAsync(configText);
            // Closing stdin marks the end of the config the kernel reads from standard input.
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // 进程秒退时管道已断，下面按退出处理。
        }

        try
        {
            return await WaitForControllerAsync(process);
        }
        catch
        {
            // Any startup failure, including the 30-second timeout, kills and disposes the new
            // process before the exception propagates.
            await StopAsync();
            throw;
        }
    }

    /// <summary>提权组件拉起的 TUN 内核：等它的 controller 能应答。</summary>
    public async Task<MihomoStartInfo> WaitForDetachedKernelAsync()
    {
        var info = await WaitForControllerAsync(null);
        // The kernel is marked as detached only after the controller answers, so a timeout leaves
        // IsRunning unchanged.
        lock (_gate) _detached = true;
        return info;
    }

    public async Task StopAsync()
    {
        var process = TakeProcess();
        if (process is null) return;
        try
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // Kill(true) ends the whole process tree. The wait is capped at five seconds and a
                // timeout is swallowed, so the handle is still disposed even if the kernel
                // lingers.
                await process.WaitForExitAsync(cts.Token);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>代理组（带 all 成员列表的条目）的名字，按内核给出的顺序。</summary>
    public async Task<IReadOnlyList<string>> GetGroupNamesAsync()
    {
        using var doc = await GetProxiesAsync();
        // Any object entry with an all array counts as a group, and plain nodes lack one. The
        // order follows the member order of the JSON object.
        return doc.RootElement.GetProperty("proxies").EnumerateObject()
            .Where(p => p.Value.ValueKind == JsonValueKind.Object && p.Value.TryGetProperty("all", out var all) && all.ValueKind == JsonValueKind.Array)
            .Select(p => p.Name)
            .ToList();
    }

    /// <summary>组延迟：组当前选中节点的延迟，没有选中项时取最快的成员；全部不通时为 null。</summary>
    public async Task<int?> TestDelayAsync(string groupName)
    {
        using var cts = new CancellationTokenSource(GroupTestTimeoutMs + 3000);
        using var response = await _http.GetAsync(
            $"group/{Uri.EscapeDataString(groupName)}/delay?url={Uri.EscapeDataString(GroupTestUrl)}&timeout={GroupTestTimeoutMs}", cts.Token);
        if (!response.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cts.Token));
        // The reply maps member names to milliseconds. Non-numeric values are skipped, and an
        // empty map yields null.
        var delays = doc.RootElement.EnumerateObject()
            .Where(p => p.Value.ValueKind == JsonValueKind.Number)
            .ToDictionary(p => p.Name, p => p.Value.GetInt32());
        if (delays.Count == 0) return null;

        using var proxies = await GetProxiesAsync();
        var now = proxies.RootElement.GetProperty("proxies").TryGetProperty(groupName, out var group)
                  && group.TryGetProperty("now", out var current) ? current.GetString() : null;
        // With delays A 120 and B 80 and now = A, the result is 120; if now is missing or has no
        // delay, it falls back to the minimum, 80. Network errors and timeouts in this method are
        // not caught.
        return now is not null && delays.TryGetValue(now, out var ms) ? ms : delays.Values.Min();
    }

    /// <summary>单个节点的延迟（毫秒）；内核报超时或出错时返回 -1。只有 cancellationToken 取消时才抛异常。</summary>
    public async Task<int> TestNodeDelayAsync(string nodeName, string testUrl, int timeoutMs, CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // For timeoutMs 5000, the request is abandoned after 8000 ms even if the caller never
        // cancels.
        cts.CancelAfter(timeoutMs + 3000);
        try
        {
            using var response = await _http.GetAsync(
                $"proxies/{Uri.EscapeDataString(nodeName)}/delay?url={Uri.EscapeDataString(testUrl)}&timeout={timeoutMs}", cts.Token);
            if (!response.IsSuccessStatusCode) return -1;
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cts.Token));
            return doc.RootElement.TryGetProperty("delay", out var delay) && delay.TryGetInt32(out var ms) ? ms : -1;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the local timeout lands here; the caller's own cancellation passes through as
            // an exception.
            return -1;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return -1;
        }
    }

    public void Dispose()
    {
        var process = TakeProcess();
        if (process is not null)
        {
            // Unlike StopAsync, this does not wait for the kernel to exit.
            try { if (!process.HasExited) process.Kill(true); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            process.Dispose();
        }
        _http.Dispose();
    }

    private Process? TakeProcess()
    {
        lock (_gate)
        {
            var process = _process;
            _process = null;
            _detached = false;
            return process;
        }
    }

    private void OnProcessExited(object? sender, EventArgs e)
    {
        lock (_gate)
        {
            // StopAsync 先把 _process 摘掉再杀进程，这里就不会把主动停止当成崩溃。
            if (sender is not Process process || !ReferenceEquals(process, _process)) return;
            _process = null;
        }
        int? exitCode;
        try { exitCode = ((Process)sender).ExitCode; }
        catch (InvalidOperationException) { exitCode = null; }
        // The event is raised outside the lock, on whatever thread delivers Exited. The exit code
        // is null when it cannot be read.
        KernelExited?.Invoke(this, exitCode);
    }

    private async Task<JsonDocument> GetProxiesAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The caller owns the returned document and must dispose it.
        return JsonDocument.Parse(await _http.GetStringAsync("proxies", cts.Token));
    }

    /// <summary>轮询 GET /version 直到应答；自己拉起的进程先退出或超时都抛异常。</summary>
    private async Task<MihomoStartInfo> WaitForControllerAsync(Process? process)
    {
        var deadline = DateTime.UtcNow + ReadyTimeout;
        while (true)
        {
            // The exit check applies only to a process this class started; a detached kernel,
            // passed as null, has none.
            if (process is { HasExited: true })
                throw new InvalidOperationException("内核启动后立刻退出（退出码 " + process.ExitCode + "）。" + _lastError);
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                using var doc = JsonDocument.Parse(await _http.GetStringAsync("version", cts.Token));
                return new MihomoStartInfo(doc.RootElement.GetProperty("version").GetString() ?? string.Empty);
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
            }
            // The deadline is checked only after a failed attempt, so with 2-second attempts and
            // 200 ms pauses the wait can run a little past 30 seconds.
            if (DateTime.UtcNow > deadline)
                throw new InvalidOperationException($"内核在 {ReadyTimeout.TotalSeconds:0} 秒内没有就绪（控制端口无应答）。");
            await Task.Delay(200);
        }
    }
}
