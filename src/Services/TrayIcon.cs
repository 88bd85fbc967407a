/*
 * Owns the notification-area icon and its context menu, and turns clicks into three events: show,
 * toggle connection and exit. Create builds the menu and icon once. UpdateTooltip and Notify do
 * nothing until Create has run, and Dispose hides and releases both and can be called more than
 * once. Texts are cut to fixed lengths before they are assigned.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace ClashClient.Services;

/// <summary>
/// 系统托盘图标 + 右键菜单。
///
/// 这不是装饰。用户直接关闭窗口后，托盘是重新打开主界面和退出应用的入口。
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Null until Create runs and again after Dispose. It doubles as the "created" flag that every
    /// member checks.
    /// </summary>
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _menu;
    private bool _disposed;

    public event Action? ShowRequested;
    public event Action? ExitRequested;
    public event Action? ToggleConnectRequested;

    /// <summary>构造托盘图标。必须在 UI 线程调用。</summary>
    public void Create(string tooltip)
    {
        // Repeat calls are ignored, including their tooltip argument, so later text changes must
        // go through UpdateTooltip.
        if (_notifyIcon is not null)
            return;

        _menu = new ContextMenuStrip();
        var showItem = new ToolStripMenuItem("显示主界面");
        showItem.Click += (_, _) => ShowRequested?.Invoke();
        var toggleItem = new ToolStripMenuItem("连接 / 断开");
        toggleItem.Click += (_, _) => ToggleConnectRequested?.Invoke();
        var exitItem = new ToolStripMenuItem("退出");
        exitItem.Click += (_, _) => ExitRequested?.Invoke();

        _menu.Items.Add(showItem);
        _menu.Items.Add(toggleItem);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(exitItem);

        _notifyIcon = new NotifyIcon
        {
            Icon = ResolveIcon(),
            Text = Truncate(tooltip, 63),
            Visible = true,
            ContextMenuStrip = _menu,
        };
        // Double-clicking the icon raises the same event as the "show" menu item.
        _notifyIcon.DoubleClick += (_, _) => ShowRequested?.Invoke();
    }

    public bool IsCreated => _notifyIcon is not null;

    public void UpdateTooltip(string tooltip)
    {
        if (_notifyIcon is null)
            return;

        _notifyIcon.Text = Truncate(tooltip, 63);
    }

    public void Notify(string title, string body)
    {
        if (_notifyIcon is null)
            return;

        try
        {
            // The title is capped at 63 characters and the body at 255. Any failure while showing
            // the balloon is swallowed.
            _notifyIcon.BalloonTipTitle = Truncate(title, 63);
            _notifyIcon.BalloonTipText = Truncate(body, 255);
            _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            _notifyIcon.ShowBalloonTip(4000);
        }
        catch (Exception)
        {
            // 气泡通知失败不影响托盘本身工作。
        }
    }

    /// <summary>解析托盘图标：进程图标 → 程序集资源 → 系统通用图标。</summary>
    private static Icon ResolveIcon()
    {
        // Each stage catches its own failure and falls through to the next, so the method always
        // returns an icon, ending with the generic system application icon.
        try
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath))
            {
                var icon = Icon.ExtractAssociatedIcon(processPath);
                if (icon is not null)
                    return icon;
            }
        }
        catch
        {
            // 退到程序集资源。
        }

        try
        {
            // pack 资源解析失败时静默跳过，退到系统图标，不让托盘整体瘫掉。
            var resource = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/ClashClient;component/app.ico"));
            if (resource is not null)
            {
                using var stream = resource.Stream;
                return new Icon(stream);
            }
        }
        catch
        {
            // 退到系统图标。
        }

        return SystemIcons.Application;
    }

    /// <summary>
    /// Keeps max-1 characters and appends a one-character ellipsis, so the result is exactly max
    /// long. For example, a 70-character tooltip with max 63 becomes 62 characters plus "…".
    /// </summary>
    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..(max - 1)] + "…";

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set first, so a second call returns immediately even if the disposal below throws.
        _disposed = true;

        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;   // 必须先隐藏，否则鼠标悬停后图标会残留
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        _menu?.Dispose();
        _menu = null;
    }
}
