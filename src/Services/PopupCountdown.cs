/*
 * Counts down whole seconds before an announcement popup may close, and supplies the label for its
 * button.
 */
namespace ClashClient.Services;

/// <summary>公告弹窗的关闭倒计时：每秒 Tick 一次，到 0 才能关。</summary>
public sealed class PopupCountdown
{
    private int _remaining;

    public PopupCountdown(int closeDelaySeconds)
    {
        _remaining = ForcePopupDecision.NormalizeCloseDelay(closeDelaySeconds);
    }

    public bool Closable => _remaining <= 0;

    public string ButtonText => Closable ? "关闭" : $"{_remaining} 秒后可关闭";

    /// <summary>走一秒；返回 false 表示已可关闭，不必再 Tick。</summary>
    public bool Tick()
    {
        if (_remaining > 0) _remaining--;
        // Starting from 3, ticks return true, true, then false; once the count reaches 0, further
        // ticks keep it at 0.
        return _remaining > 0;
    }
}
