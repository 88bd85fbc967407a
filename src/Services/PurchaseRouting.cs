namespace ClashClient.Services;

/// <summary>购买入口：选购买网页地址，决定开网页还是走客服引导。</summary>
public static class PurchaseRouting
{
    /// <summary>顶层 purchaseUrl 优先，其次 contact.purchaseUrl；都为空返回 null（不显示购买网页）。</summary>
    public static string? Resolve(string? purchaseUrl, string? contactPurchaseUrl)
    {
        var url = purchaseUrl?.Trim();
        if (string.IsNullOrEmpty(url)) url = contactPurchaseUrl?.Trim();
        return string.IsNullOrEmpty(url) ? null : url;
    }

    /// <summary>只有 http/https 的完整地址才交给浏览器，其余走客服引导。</summary>
    public static PurchaseRoute Decide(string purchaseUrl) =>
        Uri.TryCreate(purchaseUrl?.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? PurchaseRoute.OpenBrowser
            : PurchaseRoute.ShowGuide;
}
