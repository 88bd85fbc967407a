/*
 * Represents one entry in the node drop-down: a fixed name and label plus a mutable delay result
 * and brush. SetDelay replaces both and raises PropertyChanged for DelayText and DelayBrush, so a
 * bound view refreshes the row in place; ToString returns the label for keyboard lookup.
 */
using System.ComponentModel;
using System.Windows.Media;
using ClashClient.Services;

namespace ClashClient;

/// <summary>节点下拉框的一项：节点名（空串是「自动选择」）、显示名和按档着色的延迟。测速时 SetDelay 原地刷新。</summary>
public sealed class NodeOption : INotifyPropertyChanged
{
    private NodeDelayResult _delay;

    public NodeOption(string name, string label, NodeDelayResult delay, Brush delayBrush)
    {
        Name = name;
        Label = label;
        _delay = delay;
        DelayBrush = delayBrush;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; }

    public string Label { get; }

    public Brush DelayBrush { get; private set; }

    /// <summary>
    /// Ok shows milliseconds, e.g. a Ms of 120 shows 120 ms; any state other than Ok, Testing and
    /// Timeout shows an empty string.
    /// </summary>
    public string DelayText => _delay.State switch
    {
        NodeDelayState.Ok => $"{_delay.Ms} ms",
        NodeDelayState.Testing => "测速中…",
        NodeDelayState.Timeout => "超时",
        _ => string.Empty,
    };

    public void SetDelay(NodeDelayResult delay, Brush delayBrush)
    {
        _delay = delay;
        DelayBrush = delayBrush;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DelayText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DelayBrush)));
    }

    /// <summary>下拉框按键查找用显示名。</summary>
    public override string ToString() => Label;
}
