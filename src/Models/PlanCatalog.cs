/*
 * Storefront plan catalog; the list defaults empty rather than null.
 */
namespace ClashClient.Models;

/// <summary>商店套餐目录；空列表表示站长还没有上架套餐。</summary>
public sealed class PlanCatalog
{
    public List<StorefrontPlan> Plans { get; set; } = new();
}
