// 替身：服务商面板（本项目拿不到真面板）。启动：dotnet run --project stubs/panel -- [--port N] [--data 数据.json]
// 只监听 127.0.0.1；验证码、日志上传、错误报告都写到标准输出。Ctrl+C 退出。
using System.Text.Json.Nodes;
using PanelStub;

var port = 0;
string? dataPath = null;
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") dataPath = args[i + 1];
}
var seed = dataPath == null ? null : JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
using var server = PanelServer.Start(port, seed, Console.Out,
    dataPath == null ? Environment.CurrentDirectory : Path.GetDirectoryName(Path.GetFullPath(dataPath))!);
Console.WriteLine("panel stub listening on " + server.BaseUrl);
var exit = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; exit.TrySetResult(); };
await exit.Task;
