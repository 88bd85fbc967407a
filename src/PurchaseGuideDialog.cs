/*
 * Shows a modal purchase-guide window over the owner. The three inputs are trimmed, with null
 * treated as empty, and those trimmed values decide both the explanatory paragraph and which copy
 * rows CopyRow adds below it. The background, the muted brush and both button styles are looked up
 * in the owner's resources, so those keys must resolve there.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ClashClient;

/// <summary>「联系客服购买」引导：面板给的购买说明，加上可复制的客服 QQ 和 QQ 群。</summary>
public static class PurchaseGuideDialog
{
    public static void Show(Window owner, string purchaseHint, string contactQq, string contactQqGroup)
    {
        var dialog = new Window
        {
            Title = "购买套餐",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = (Brush)owner.FindResource("BgBrush")
        };
        var muted = (Brush)owner.FindResource("MutedBrush");

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "联系客服购买", FontSize = 16, FontWeight = FontWeights.SemiBold });
        var hint = (purchaseHint ?? string.Empty).Trim();
        var qq = (contactQq ?? string.Empty).Trim();
        var group = (contactQqGroup ?? string.Empty).Trim();
        // The text is chosen in this order: a non-empty hint wins; with no hint and neither QQ nor
        // group, the not-configured fallback is shown; otherwise the generic instruction is shown.
        // Example: hint empty, QQ "12345" and group empty give the generic instruction plus a
        // single QQ row.
        panel.Children.Add(new TextBlock
        {
            Text = hint.Length > 0 ? hint
                : qq.Length == 0 && group.Length == 0 ? "站长还没有配置购买方式，请通过官网或原渠道联系客服。"
                : "添加下面的客服 QQ 或加入 QQ 群，告诉客服要买的套餐即可。",
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = muted,
            TextWrapping = TextWrapping.Wrap
        });
        if (qq.Length > 0) panel.Children.Add(CopyRow(owner, "客服 QQ", qq));
        if (group.Length > 0) panel.Children.Add(CopyRow(owner, "QQ 群", group));

        var close = new Button
        {
            Content = "知道了",
            MinWidth = 90,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
            Style = (Style)owner.FindResource("Primary")
        };
        close.Click += (_, _) => dialog.Close();
        panel.Children.Add(close);
        dialog.Content = panel;
        // ShowDialog blocks the caller until the close button or the title bar closes the window.
        dialog.ShowDialog();
    }

    private static Grid CopyRow(Window owner, string label, string value)
    {
        // The row has three columns: the label at its natural width, the value stretching across
        // the remaining width, and the button at its natural width. The label stays in column 0 by
        // default.
        var row = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = new TextBlock { Text = label + "：", VerticalAlignment = VerticalAlignment.Center };
        // 只读文本框：复制按钮不好用时也能手动选中复制。
        var text = new TextBox
        {
            Text = value,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var copy = new Button { Content = "复制", MinWidth = 64, Style = (Style)owner.FindResource("GhostButton") };
        // Clipboard access can throw while another process holds the clipboard. Any failure is
        // therefore logged with the row's label and shown on the button, and the button text is
        // never reset afterwards.
        copy.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(value);
                copy.Content = "已复制";
            }
            catch (Exception ex)
            {
                App.Log("复制" + label + "失败：" + ex.Message);
                copy.Content = "复制失败";
            }
        };
        Grid.SetColumn(text, 1);
        Grid.SetColumn(copy, 2);
        row.Children.Add(name);
        row.Children.Add(text);
        row.Children.Add(copy);
        return row;
    }
}
