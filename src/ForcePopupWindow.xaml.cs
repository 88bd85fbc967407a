/*
 * Shows an announcement window with a title and a markdown body, and keeps it from closing until a
 * PopupCountdown reports it closable. When the countdown is not closable at construction, a
 * one-second DispatcherTimer ticks it, stops once Tick returns false, and refreshes the close
 * button each time. The Closing handler and the button click both check the same closable flag.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using ClashClient.Services;

namespace ClashClient;

/// <summary>
/// 公告弹窗：倒计时结束前不能关闭。
/// </summary>
public partial class ForcePopupWindow : Window
{
    private readonly DispatcherTimer? _timer;
    private readonly PopupCountdown _countdown;

    public ForcePopupWindow(string title, string markdown, int closeDelaySeconds)
    {
        InitializeComponent();
        TitleText.Text = title;
        MarkdownRenderer.Render(BodyText, markdown);
        _countdown = new PopupCountdown(closeDelaySeconds);
        UpdateButton();

        if (!_countdown.Closable)
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnTick;
            _timer.Start();
        }

        Closing += OnClosing;
    }

    private void OnTick(object? sender, EventArgs e)
    {
        if (!_countdown.Tick())
        {
            _timer?.Stop();
        }
        UpdateButton();
    }

    private void UpdateButton()
    {
        CloseButton.IsEnabled = _countdown.Closable;
        CloseButton.Content = _countdown.ButtonText;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_countdown.Closable)
        {
            // Cancelling in Closing blocks every close path, including Alt+F4 and the title-bar
            // button, not only CloseButton.
            e.Cancel = true;
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        if (_countdown.Closable)
        {
            Close();
        }
    }
}
