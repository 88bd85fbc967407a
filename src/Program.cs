/*
 * Handles startup and exit. The elevated TUN host and its self-test are dispatched first and end
 * the process with their own exit codes. Otherwise diagnostic logging, masked argument logging and
 * three global exception hooks are set up before normal window startup. With --autotest plus an
 * account and password, a queued task waits for the main window, runs its auto test and shuts down
 * with the returned code. On exit the runtime directory is purged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ClashClient.Services;

namespace ClashClient;

public partial class App : Application
{
    // 同一种异常只弹一次窗，之后只落盘不再弹——否则递归成环会刷出几十个一样的窗口。
    private static readonly Dictionary<string, int> _shownExceptionMessages = new();

    public static void Log(string message) => DiagnosticLog.Current.Write("app", message);

    private static string MaskArgument(string argument)
    {
        // Null or empty input is returned as is, so it never becomes ***.
        if (string.IsNullOrEmpty(argument))
        {
            return argument;
        }

        // 不含 @ 的参数一律按密码脱敏；含 @ 的账号原样记录。
        if (!argument.Contains('@'))
        {
            return "***";
        }

        return argument;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        var args = e.Args;
        // 同一个 exe 兼任提权的 TUN 宿主和它的自检：先于一切窗口和日志开关处理。
        // 直接带退出码结束进程——走 Shutdown 的话 StartupUri 仍会建出主窗口（清孤儿内核、关系统代理）。
        if (args.Contains("--tun-host"))
        {
            Environment.Exit(TunHost.Run(args));
        }

        if (args.Contains("--tun-selftest"))
        {
            Environment.Exit(TunSelftest.Run());
        }

        var diag = args.Contains("--diag") || args.Contains("--autotest");
        if (diag)
        {
            // 命令行开关优先：本次运行无论面板授权与否都落盘。
            DiagnosticLog.Current.Pin("命令行诊断开关（--diag / --autotest）");
        }

        Log("=== OnStartup ===");
        // 参数在日志里脱敏：autotest 会在命令行传密码（--autotest 后第二个值），密码里带 @ 也要盖住。
        Log("命令行参数：" + string.Join(" ", args.Select((argument, i) =>
            i >= 2 && args[i - 2] == "--autotest" ? "***" : MaskArgument(argument))));
        if (diag)
        {
            Log("诊断开关已打开：本次运行无论面板授权与否都落盘（" + DiagnosticLog.Current.Path + "）");
        }

        DispatcherUnhandledException += (_, args) =>
        {
            Log("DispatcherUnhandledException: " + args.Exception);
            var message = args.Exception.Message;
            // Dedup is keyed on the message text alone, so exceptions of different types with the
            // same message share one popup. Setting Handled keeps the dispatcher running instead
            // of ending the process.
            if (_shownExceptionMessages.TryGetValue(message, out var count))
            {
                _shownExceptionMessages[message] = count + 1;
                Log($"同一种异常已重复 {count + 1} 次，不再重复弹窗");
            }
            else
            {
                _shownExceptionMessages[message] = 1;
                MessageBox.Show(message, "Clash 客户端出错", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            args.Handled = true;
        };
        // This handler only logs; the event cannot stop the process from terminating.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log("AppDomain.UnhandledException: " + (args.ExceptionObject?.ToString() ?? "(没有异常对象)"));
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log("UnobservedTaskException: " + args.Exception);
            args.SetObserved();
        };

        base.OnStartup(e);
        // 跟随主窗口关闭：启动对话框关闭并不等于主窗口已拿到 MainWindow，
        // OnLastWindowClose 可能在两者之间触发并结束进程。
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        Log("ShutdownMode 已设置");

        // 自检模式：app.exe --autotest 账号 密码 [--connect] [--hold] [--keepconfig]
        var index = Array.IndexOf(args, "--autotest");
        // Both values after --autotest must be present. "--autotest a@b" alone fails this check,
        // and the app then starts normally without the auto test.
        if (index >= 0 && args.Length >= index + 3)
        {
            var email = args[index + 1];
            var password = args[index + 2];
            var connect = Array.IndexOf(args, "--connect") >= 0;
            var hold = Array.IndexOf(args, "--hold") >= 0;
            var keepConfig = Array.IndexOf(args, "--keepconfig") >= 0;
            Log("autotest 模式启动" + (keepConfig ? "（保留明文配置用于排障）" : ""));
            // Queued on the dispatcher so it runs after startup. If MainWindow is not set yet, it
            // polls 30 times at 200 ms, about six seconds, before giving up with exit code 4.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                var window = Current.MainWindow as MainWindow;
                if (window is null)
                {
                    Log("autotest: MainWindow 尚未创建，等待");
                    for (var i = 0; i < 30; i++)
                    {
                        await Task.Delay(200);
                        window = Current.MainWindow as MainWindow;
                        if (window is not null)
                        {
                            break;
                        }
                    }
                }

                if (window is null)
                {
                    Log("autotest: 拿不到 MainWindow，退出码 4");
                    Shutdown(4);
                    return;
                }

                var code = await window.RunAutoTestAsync(email, password, connect, hold, keepConfig);
                Log($"autotest 结束，退出码 {code}");
                // The code returned by RunAutoTestAsync becomes the process exit code.
                Shutdown(code);
            });
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // 明文运行配置无论从哪条路退出都要清掉（主窗口的关闭处理是 async void，未必跑到清理那一步）。
        try
        {
            // The engine is built on the runtime and kernel folders under
            // LocalApplicationData\ClashClient. Any failure is logged and swallowed, so
            // base.OnExit still runs.
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClashClient");
            new ConfigEngine(Path.Combine(data, "runtime"), Path.Combine(data, "kernel")).PurgeRuntimeDirectory();
        }
        catch (Exception ex) { Log("退出时清理运行目录失败：" + ex.Message); }
        base.OnExit(e);
    }
}
