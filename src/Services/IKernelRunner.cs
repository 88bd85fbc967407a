/*
 * Abstracts starting and stopping one mihomo kernel process and exposes its process id.
 */
namespace ClashClient.Services;

/// <summary>拉起/停止 mihomo 内核。TunHostDispatcher 只认这个接口，自检时可以换成假的实现。</summary>
public interface IKernelRunner
{
    /// <summary>正在运行的内核进程号；没有内核时为 0。</summary>
    int CurrentPid { get; }

    /// <summary>用配置文本拉起内核，返回进程号；失败时抛异常。</summary>
    int Start(string configText, string dataDirectory, string clientDirectory, int controllerPort);

    bool Stop();
}
