/*
 * Table-driven checks of the pure helpers used by the main window and the popup window: update
 * evaluation and installer URL checks, markdown escapes, connection planning from a stored mode
 * string, purchase link routing, plan card text, and the popup close countdown. Each test passes
 * literal inputs straight to static helpers or a small countdown object and compares tuples of
 * outputs. No UI, network or file state is shared between cases.
 */
using ClashClient.Models;
using ClashClient.Services;
using Xunit;

namespace ClashClient.Tests;

public sealed class RulesTests
{
    // MainWindow.CheckForUpdate：可更新 → 更新条；必须更新 → 拦截弹窗。
    [Theory]
    [InlineData("1.0.0", "1.1.0", null, false, true, false, "1.1.0")]
    [InlineData("1.0.0", "v1.1.0", "1.0.5", false, true, true, "v1.1.0")]
    [InlineData("1.0.0", null, "1.0.1", false, true, true, "1.0.1")]
    [InlineData("1.0.0", "1.1.0-beta", null, true, true, true, "1.1.0-beta")]
    [InlineData("1.1", "1.1.0", "1.0.0", true, false, false, "1.1.0")]
    [InlineData("1.2.0", "1.10.0", null, false, true, false, "1.10.0")]
    [InlineData("1.2.0", "1.1.9", null, true, false, false, "1.1.9")]
    [InlineData("1.0.0", "最新版", null, true, false, false, "最新版")]
    public void UpdateDecision(string current, string? latest, string? min, bool force,
        bool available, bool must, string shownLatest)
    {
        // The download URL goes in padded with spaces and the notes as null; the asserts below
        // expect the URL trimmed and the notes turned into an empty string.
        var d = VersionCheck.Evaluate(current, latest, min, force, " https://dl.example/setup.exe ", null);
        Assert.Equal((available, must, shownLatest), (d.UpdateAvailable, d.MustUpdate, d.LatestVersion));
        Assert.Equal(("https://dl.example/setup.exe", ""), (d.DownloadUrl, d.Notes));
        // 一键更新只下载 https 的安装包；明文链接去浏览器。
        Assert.True(InstallerUpdater.IsDirectInstallerUrl(d.DownloadUrl));
        // The same host and path over plain http is rejected, so here the scheme alone decides.
        Assert.False(InstallerUpdater.IsDirectInstallerUrl("http://dl.example/setup.exe"));
    }

    // MainWindow 公告：MarkdownRenderer.Render 渲染 Parse 出的行内段；转义的字符在样式里也按字面显示。
    [Fact]
    public void AnnouncementEscapeInsideBoldStaysLiteral()
        => Assert.Equal("a*b", MarkdownRenderer.ToPlainText(MarkdownRenderer.Parse("**a\\*b**")));

    // MainWindow.ConnectCoreAsync：ConnectionPlanner.Resolve(SelectedConnection, TunChannelAvailable())。
    [Theory]
    [InlineData("tun", true, true, false, false)]
    [InlineData("tun", false, false, true, true)]
    [InlineData("system", false, false, true, false)]
    [InlineData("direct", true, false, false, false)]
    [InlineData("", true, false, true, false)]
    [InlineData("旧值", true, false, true, false)]
    public void ConnectionPlanFromStoredMode(string stored, bool helper, bool tun, bool systemProxy, bool warns)
    {
        // In these rows, tun with a false helper flag falls back to system proxy and warns. Direct
        // uses neither tun nor system proxy, whatever the helper flag says. An empty or
        // unrecognised stored string behaves like system proxy, with no warning.
        var plan = ConnectionPlanner.Resolve(ConnectionModes.Parse(stored), helper);
        Assert.Equal((tun, systemProxy, warns), (plan.UseTun, plan.UseSystemProxy, plan.Warning != null));
    }

    /// <summary>
    /// The top link wins when it is non-blank after trimming; otherwise the contact link is used,
    /// even over plain http. In these rows only absolute http or https links open a browser. A
    /// scheme-less link, a javascript link or no link at all routes to the guide.
    /// </summary>
    [Theory]
    [InlineData(" https://shop.example/buy ", "https://other.example", "https://shop.example/buy", PurchaseRoute.OpenBrowser)]
    [InlineData("  ", "http://contact.example/buy", "http://contact.example/buy", PurchaseRoute.OpenBrowser)]
    [InlineData(null, null, null, PurchaseRoute.ShowGuide)]
    [InlineData("shop.example/buy", null, "shop.example/buy", PurchaseRoute.ShowGuide)]
    [InlineData("javascript:alert(1)", null, "javascript:alert(1)", PurchaseRoute.ShowGuide)]
    public void PurchaseRoutes(string? top, string? contact, string? resolved, PurchaseRoute route)
    {
        Assert.Equal(resolved, PurchaseRouting.Resolve(top, contact));
        // A null resolution becomes an empty string before Decide, which the null row expects to
        // route to the guide.
        Assert.Equal(route, PurchaseRouting.Decide(PurchaseRouting.Resolve(top, contact) ?? string.Empty));
    }

    /// <summary>
    /// Zero traffic and zero days get fixed wording. Otherwise bytes are scaled to MB, GB or TB,
    /// the days are appended, and a trimmed non-empty description follows. Prices are cents shown
    /// in yuan: a zero fraction is dropped (1500 → ¥15), any other fraction keeps two digits (1250
    /// → ¥12.50, 19999 → ¥199.99).
    /// </summary>
    [Theory]
    [InlineData(0L, 0, null, 0L, "不限流量 · 长期", "¥0")]
    [InlineData(100L * 1024 * 1024 * 1024, 30, " 晚高峰稳定 ", 1500L, "100 GB · 30 天 · 晚高峰稳定", "¥15")]
    [InlineData(512L * 1024 * 1024, 7, "", 1250L, "512 MB · 7 天", "¥12.50")]
    [InlineData(2L * 1024 * 1024 * 1024 * 1024, 365, null, 19999L, "2 TB · 365 天", "¥199.99")]
    public void PlanCardTexts(long traffic, int days, string? description, long cents, string subtitle, string price)
    {
        var plan = new StorefrontPlan { Id = "p1", TrafficBytes = traffic, DurationDays = days, Description = description, PriceCents = cents };
        Assert.Equal((subtitle, price), (PlanCardText.Subtitle(plan), PlanCardText.Price(plan.PriceCents)));
    }

    // ForcePopupWindow：每秒 Tick，Tick 返回 false 时停表，此后可关。
    [Theory]
    [InlineData(3, 3)]
    [InlineData(0, 0)]
    [InlineData(-5, 0)]
    [InlineData(100000, ForcePopupDecision.MaxCloseDelaySeconds)]
    public void PopupCountdownReachesClosable(int delay, int ticks)
    {
        // The data rows expect a negative delay to clamp to zero ticks and a huge one to clamp to
        // ForcePopupDecision.MaxCloseDelaySeconds.
        var countdown = new PopupCountdown(delay);
        // The set holds the initial text plus each text after a tick. A repeated text would lower
        // the count checked at the end.
        var texts = new HashSet<string> { countdown.ButtonText };
        var n = 0;
        // The loop acts as the window's timer: it calls Tick until Closable, and n counts the
        // calls, so a delay of 3 takes exactly three ticks.
        while (!countdown.Closable)
        {
            n++;
            var more = countdown.Tick();
            // Tick must return the inverse of Closable after that tick, which is what lets the
            // caller stop its timer when it gets false.
            Assert.Equal(!countdown.Closable, more);
            texts.Add(countdown.ButtonText);
        }
        Assert.Equal(ticks, n);
        // 每秒一个不同的按钮文字，最后是可关闭的文字。
        Assert.Equal(ticks + 1, texts.Count);
    }
}
