/*
 * Lists the stages of one node's delay test.
 */
namespace ClashClient.Services;

/// <summary>单个节点测速的状态。</summary>
public enum NodeDelayState
{
    /// <summary>没测过、测速被取消或没测成。</summary>
    Unknown,
    Testing,
    Ok,
    /// <summary>内核报告超时或连不上。</summary>
    Timeout,
}
