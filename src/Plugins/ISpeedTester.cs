/*
 * Plugin contract that tests the named nodes and returns a result list.
 */
namespace ClashClient.Plugins;

/// <summary>测速。</summary>
public interface ISpeedTester : IPlugin
{
    Task<IReadOnlyList<SpeedTestResult>> TestAsync(IReadOnlyList<string> nodeNames, CancellationToken cancellationToken);
}
