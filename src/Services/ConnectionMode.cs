/*
 * Three takeover choices; ConnectionModes converts them to stored strings and display text.
 */
namespace ClashClient.Services;

/// <summary>接管方式：系统代理、TUN（经提权组件）、仅本地端口。</summary>
public enum ConnectionMode
{
    SystemProxy,
    Tun,
    Direct
}
