/*
 * Contact block from meta, carrying only an optional purchase link.
 */
namespace ClashClient.Models;

/// <summary>meta 里的联系方式块。</summary>
public sealed class ContactInfo
{
    public string? PurchaseUrl { get; set; }
}
