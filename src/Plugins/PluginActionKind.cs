/*
 * Command is zero, so the default enum value means Command.
 */
namespace ClashClient.Plugins;

/// <summary>插件按钮的种类；认不得的一律当命令，所以命令是默认值。</summary>
public enum PluginActionKind
{
    Command = 0,
    Prompt,
    Toggle
}
