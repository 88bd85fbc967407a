namespace ClashClient.Services;

/// <summary>关闭主窗口时：Tray 隐藏到托盘继续运行（默认），Exit 直接退出。</summary>
public enum CloseBehavior
{
    Tray,
    Exit
}
