namespace ClashClient.Plugins;

/// <summary>
/// 宿主怎样启动插件。入口脚本不能指望“系统里正好有默认程序”，所以在这里显式换成可执行文件。
/// </summary>
public sealed record LaunchCommand(string FileName, string Arguments);
