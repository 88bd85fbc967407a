/*
 * Reads two build-time assembly metadata entries by key, once each in static initializers, as
 * Version and PanelUrl; an absent key yields an empty string.
 */
using System.Reflection;

namespace ClashClient;

/// <summary>
/// 构建时写进程序集的常量：版本号（-p:Version=…）和面板地址（-p:PanelUrl=…）。
/// 面板地址编译内置，用户不可更改；构建时没给就是空串。
/// </summary>
public static class BuildInfo
{
    public static string Version { get; } = Metadata("Version");

    public static string PanelUrl { get; } = Metadata("PanelUrl");

    private static string Metadata(string key) =>
        typeof(BuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value ?? string.Empty;
}
