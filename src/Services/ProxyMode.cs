namespace ClashClient.Services;

/// <summary>分流模式：Rule 按服务端规则分流（国内直连），Global 全部走代理。</summary>
public enum ProxyMode
{
    Rule,
    Global
}
