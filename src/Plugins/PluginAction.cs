/*
 * Describes a button a plugin offers the host: its kind, a prompt placeholder and an optional
 * confirmation. Also defines the result record, which carries success and the message shown
 * afterwards.
 */
namespace ClashClient.Plugins;

/// <summary>插件交给宿主的一个功能按钮。</summary>
public sealed class PluginAction
{
    /// <summary>交还宿主时用的标识。</summary>
    public required string Id { get; init; }

    /// <summary>按钮上的字。</summary>
    public required string Title { get; init; }

    /// <summary>说明文字，显示在按钮下方。</summary>
    public string Description { get; init; } = "";

    /// <summary>点了之后干什么。</summary>
    public PluginActionKind Kind { get; init; }

    /// <summary>输入框的提示。仅 <see cref="PluginActionKind.Prompt"/> 用到。</summary>
    public string Placeholder { get; init; } = "";

    /// <summary>要不要先弹窗问清楚。</summary>
    public bool Confirm { get; init; }

    /// <summary>弹窗里那一句。</summary>
    public string ConfirmText { get; init; } = "";
}

/// <summary>插件动作执行后的结果。</summary>
/// <param name="Ok">这一步跑得成功。</param>
/// <param name="Message">弹到窗口上的文字。</param>
public sealed record PluginActionResult(bool Ok, string Message)
{
    /// <summary>
    /// These shortcuts only fix Ok, and the message passes through unchanged.
    /// </summary>
    public static PluginActionResult Success(string message) => new(true, message);

    public static PluginActionResult Failure(string message) => new(false, message);
}
