/*
 * Checks that DiagnosticLog keeps lines in memory until it is authorised, then writes them to a
 * file in order, stops file writes when authorisation is withdrawn unless pinned, and loses or
 * doubles no line when threads write during the switch.
 */
using ClashClient.Services;
using Xunit;

namespace ClashClient.Tests;

public sealed class DiagnosticLogTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cc-log-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    // MainWindow.ApplyLogAuthorization / MaybeUploadLogAsync / OnLogoutClick 的顺序。
    [Fact]
    public void LogStaysInMemoryUntilPanelAuthorisesThenGoesToFileAndUploads()
    {
        var log = new DiagnosticLog(_dir);
        log.Write("app", "启动前一行");
        Assert.False(log.Enabled);
        Assert.False(File.Exists(log.Path));
        Assert.Contains("启动前一行", log.ReadTail(8192));
        // 老面板没给 logPersist：保持原状。
        Assert.False(LogAuthorization.Apply(log, null, "登录响应 logPersist="));
        Assert.False(log.Enabled || File.Exists(log.Path));
        // With log.Enabled false the policy answers no; at the later call the same other arguments
        // give yes.
        Assert.False(LogUploadPolicy.ShouldUpload(true, log.Enabled, DateTimeOffset.MinValue, DateTimeOffset.Now));

        Assert.True(LogAuthorization.Apply(log, true, "登录响应 logPersist=True"));
        log.Write("app", "授权后一行");
        Assert.True(log.Enabled);
        Assert.Equal(Path.Combine(_dir, Path.GetFileName(log.Path)), log.Path);
        var file = File.ReadAllText(log.Path);
        // An index of at least 0 shows the buffered line reached the file, and an index no greater
        // than the later line's shows it kept its place.
        Assert.InRange(file.IndexOf("启动前一行"), 0, file.IndexOf("授权后一行"));
        Assert.True(LogUploadPolicy.ShouldUpload(true, log.Enabled, DateTimeOffset.MinValue, DateTimeOffset.Now));
        var tail = log.ReadTail(65536);
        Assert.Contains("启动前一行", tail);
        Assert.Contains("授权后一行", tail);

        // Withdrawing authorisation stops file writes, but the line still reaches the in-memory
        // tail.
        log.SetAuthorized(false, "用户退出登录");
        log.Write("app", "退出后一行");
        Assert.False(log.Enabled);
        Assert.DoesNotContain("退出后一行", File.ReadAllText(log.Path));
        Assert.Contains("退出后一行", log.ReadTail(8192));

        // --diag / --autotest（App.OnStartup）：面板 logPersist=false 和退出登录都不停落盘。
        log.Pin("命令行诊断开关");
        // Once pinned, Apply with false still returns true, and the log stays on.
        Assert.True(LogAuthorization.Apply(log, false, "账号响应 logPersist=False"));
        log.SetAuthorized(false, "用户退出登录");
        Assert.True(log.Enabled);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ReadTailReturnsOnlyTheLastBytes(bool authorised)
    {
        var log = new DiagnosticLog(_dir);
        log.SetAuthorized(authorised, "测试");
        for (var i = 0; i < 200; i++) log.Write("app", $"第 {i} 行");
        // 200 lines cannot fit in 300 characters, so the tail is cut from the end, whether the log
        // is file-backed or only in memory.
        var tail = log.ReadTail(300);
        Assert.InRange(tail.Length, 1, 300);
        Assert.Contains("第 199 行", tail);
        Assert.DoesNotContain("第 150 行", tail);
    }

    [Fact]
    public void WritesFromManyThreadsAllReachTheFileOnce()
    {
        var log = new DiagnosticLog(_dir);
        // The barrier starts all four threads together; thread 0 authorises at its 2000th line, so
        // buffered lines and file writes overlap.
        using var start = new Barrier(4);
        var threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
        {
            start.SignalAndWait();
            for (var i = 0; i < 4000; i++)
            {
                if (t == 0 && i == 2000) log.SetAuthorized(true, "测试");
                log.Write("t" + t, "line " + i);
            }
        })).ToList();
        threads.ForEach(th => th.Start());
        threads.ForEach(th => th.Join());
        // Text before the first '[' is cut off; 16000 distinct lines means none was dropped or
        // flushed twice.
        var keys = File.ReadAllLines(log.Path).Where(l => l.Contains("] line ")).Select(l => l[l.IndexOf('[')..]).ToList();
        Assert.Equal(4 * 4000, keys.Count);
        Assert.Equal(4 * 4000, keys.Distinct().Count());
    }
}
