namespace ClashClient.Plugins;

/// <summary>清单里一个动作的声明。</summary>
public sealed class PluginActionSpec
{
    /// <summary>要不要先弹窗问清楚。</summary>
    public bool Confirm { get; set; }

    /// <summary>把声明里的字符串翻回宿主的枚举。认不得的一律当命令。</summary>
    public PluginAction ToAction() => new()
    {
        Id = Id.Trim(),
        Title = Title.Trim(),
        Description = Description?.Trim() ?? string.Empty,
        Kind = (Kind?.Trim().ToLowerInvariant()) switch
        {
            "prompt" => PluginActionKind.Prompt,
            "toggle" => PluginActionKind.Toggle,
            _ => PluginActionKind.Command
        },
        Placeholder = Placeholder?.Trim() ?? string.Empty,
        Confirm = Confirm,
        ConfirmText = ConfirmText?.Trim() ?? string.Empty
    };

    /// <summary>Id.</summary>
    public string Id { get; set; } = "";

    /// <summary>Title.</summary>
    public string Title { get; set; } = "";

    /// <summary>Description.</summary>
    public string Description { get; set; } = "";

    /// <summary>command / prompt / toggle。写别的值一律当 command，不报错。</summary>
    public string Kind { get; set; } = "command";

    /// <summary>输入框的提示。</summary>
    public string Placeholder { get; set; } = "";

    /// <summary>弹窗里那一句。</summary>
    public string ConfirmText { get; set; } = "";
}
