/*
 * Shows a window that lists plans fetched through the panel client, with each plan as a clickable
 * card showing its title, subtitle and price, plus a fixed button that opens the contact guide.
 * The constructor builds the layout once and starts the first load when the window has loaded. The
 * retry button runs that same load again. The loading, empty and failure states share one status
 * line and the retry button, and Plans always matches the cards currently on screen. Clicking a
 * card opens the purchase URL when routing allows it and the launch works; otherwise it falls back
 * to the purchase guide dialog.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ClashClient.Models;
using ClashClient.Services;

namespace ClashClient;

public sealed class PlansWindow : Window
{
    public const string LoadFailedText = "暂时取不到套餐";
    public const string RetryText = "重试";
    public const string EmptyText = "站长还没有上架套餐";
    public const string LoadingText = "正在取套餐…";

    /// <summary>
    /// When this is null, every refresh logs the problem and goes straight to the failure state
    /// without fetching anything.
    /// </summary>
    private readonly PanelClient? _panel;
    private readonly string _purchaseUrl;
    private readonly string _purchaseHint;
    private readonly string _contactQq;
    private readonly string _contactQqGroup;

    private readonly StackPanel _list = new();
    private readonly TextBlock _status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Margin = new Thickness(0, 6, 0, 0),
        Visibility = Visibility.Collapsed,
    };

    private Button? _retryButton;
    private bool _loading;

    /// <summary>当前已取到的套餐。</summary>
    public IReadOnlyList<StorefrontPlan> Plans { get; private set; } = Array.Empty<StorefrontPlan>();

    public PlansWindow(PanelClient? panel, string purchaseUrl, string purchaseHint,
        string contactQq, string contactQqGroup)
    {
        _panel = panel;
        // The URL is trimmed here, so the routing decision and the browser launch both see the
        // same trimmed value.
        _purchaseUrl = (purchaseUrl ?? string.Empty).Trim();
        _purchaseHint = purchaseHint ?? string.Empty;
        _contactQq = contactQq ?? string.Empty;
        _contactQqGroup = contactQqGroup ?? string.Empty;

        Title = "套餐";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // FindResource throws if the key is missing, so the window cannot be built without these
        // theme brushes.
        Background = (Brush)FindResource("BgBrush");

        Build();
        // The fetch is deferred to Loaded rather than run in the constructor. RefreshAsync catches
        // its own exceptions, so this async lambda does not let them escape.
        Loaded += async (_, _) => await RefreshAsync();
    }

    private void Build()
    {
        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock
        {
            Text = "套餐",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
        });
        root.Children.Add(new TextBlock
        {
            Text = "套餐与价格由服务端配置，站长改动后这里会自动更新。",
            Foreground = (Brush)FindResource("MutedBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        });

        _status.Foreground = (Brush)FindResource("MutedBrush");
        root.Children.Add(_status);

        _retryButton = new Button
        {
            Content = RetryText,
            MinWidth = 84,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        _retryButton.Click += async (_, _) => await RefreshAsync();
        root.Children.Add(_retryButton);

        _list.Margin = new Thickness(0, 12, 0, 0);
        root.Children.Add(_list);

        var purchase = new Button
        {
            Content = "联系客服购买",
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 130,
        };
        purchase.Click += (_, _) => ShowPurchaseGuide();
        root.Children.Add(purchase);

        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = root,
        };
    }

    private async Task RefreshAsync()
    {
        // This guard stops a retry click from starting a second fetch while one is still awaiting.
        // Because the flag is cleared in finally, a failed fetch does not block later retries.
        if (_loading)
            return;

        _loading = true;
        try
        {
            // Stale cards and Plans are cleared before the fetch, so old entries never show during
            // loading or after a failure.
            _list.Children.Clear();
            Plans = Array.Empty<StorefrontPlan>();
            if (_retryButton is not null)
                _retryButton.Visibility = Visibility.Collapsed;

            if (_panel is null)
            {
                App.Log("套餐目录取不到：没有配置服务器地址");
                ShowFailure();
                return;
            }

            ShowStatus(LoadingText);
            // No cancellation is passed, so closing the window does not stop a fetch that is
            // already running.
            var catalog = await _panel.GetPlansAsync(CancellationToken.None);
            if (catalog.Plans.Count == 0)
            {
                ShowEmpty();
                return;
            }

            Plans = catalog.Plans;
            foreach (var plan in catalog.Plans)
                _list.Children.Add(BuildCard(plan));
            // The status line is hidden only on success. On the other paths, the loading text is
            // replaced by the empty or failure message.
            _status.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Any exception lands here, including a failed resource lookup while building cards.
            // ShowFailure then removes any cards that were only partly added.
            App.Log($"套餐目录取不到：{ex.Message}");
            ShowFailure();
        }
        finally
        {
            _loading = false;
        }
    }

    private Border BuildCard(StorefrontPlan plan)
    {
        var card = new Border
        {
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)FindResource("BorderBrush2"),
        };
        // Unlike the brush lookups above, TryFindResource returns null for a missing key, which
        // leaves the card background unset instead of throwing.
        card.Background = Application.Current?.TryFindResource("SurfaceBrush") as Brush;
        card.Cursor = Cursors.Hand;

        var grid = new Grid();
        // The first column is star-sized and takes the remaining width, so the title and subtitle
        // wrap. The auto column fits the price.
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var leftStack = new StackPanel();
        leftStack.Children.Add(new TextBlock
        {
            Text = plan.DisplayTitle,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        leftStack.Children.Add(new TextBlock
        {
            Text = PlanCardText.Subtitle(plan),
            Foreground = (Brush)FindResource("MutedBrush"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        });

        var price = new TextBlock
        {
            Text = PlanCardText.Price(plan.PriceCents),
            Foreground = (Brush)FindResource("AccentBrush"),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };

        Grid.SetColumn(leftStack, 0);
        Grid.SetColumn(price, 1);
        grid.Children.Add(leftStack);
        grid.Children.Add(price);

        card.Child = grid;
        // The lambda captures this card's plan, so each card reports its own plan when clicked.
        card.MouseLeftButtonUp += (_, _) => OnPlanClicked(plan);
        return card;
    }

    private void OnPlanClicked(StorefrontPlan plan)
    {
        App.Log($"点套餐：{plan.Id} {plan.DisplayTitle}（{PlanCardText.Subtitle(plan)}）");

        // Because of the short-circuit, the browser is tried only when routing chooses
        // OpenBrowser. A false result from TryOpenBrowser falls through to the guide.
        if (PurchaseRouting.Decide(_purchaseUrl) == PurchaseRoute.OpenBrowser
            && TryOpenBrowser(_purchaseUrl))
        {
            return;
        }

        // 没配购买网页或打不开时，走客服引导。
        ShowPurchaseGuide();
    }

    private bool TryOpenBrowser(string url)
    {
        try
        {
            // UseShellExecute is needed so the URL opens through the system's default handler;
            // .NET Core defaults it to false.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            App.Log($"打开购买页失败，改为弹客服弹窗：{ex.Message}");
            return false;
        }
    }

    private void ShowPurchaseGuide()
        => PurchaseGuideDialog.Show(this, _purchaseHint, _contactQq, _contactQqGroup);

    private void ShowStatus(string text)
    {
        _status.Text = text;
        _status.Visibility = Visibility.Visible;
    }

    private void ShowFailure()
    {
        // This clearing repeats the start of RefreshAsync because the catch path can arrive here
        // after some cards were added.
        _list.Children.Clear();
        Plans = Array.Empty<StorefrontPlan>();
        ShowStatus(LoadFailedText);
        if (_retryButton is not null)
            _retryButton.Visibility = Visibility.Visible;
    }

    private void ShowEmpty()
    {
        _list.Children.Clear();
        Plans = Array.Empty<StorefrontPlan>();
        ShowStatus(EmptyText);
        if (_retryButton is not null)
            _retryButton.Visibility = Visibility.Visible;
    }
}
