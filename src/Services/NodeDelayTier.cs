namespace ClashClient.Services;

/// <summary>延迟的颜色档：Good 绿、Fair 黄、Bad 红、Muted 灰（未测/测速中）。</summary>
public enum NodeDelayTier
{
    Muted,
    Good,
    Fair,
    Bad,
}
