namespace ClashClient.Services;

/// <summary>点购买后去哪：客服引导弹窗，或浏览器打开购买网页。</summary>
public enum PurchaseRoute
{
    ShowGuide,
    OpenBrowser
}
