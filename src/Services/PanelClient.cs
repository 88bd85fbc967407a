/*
 * Wraps the panel's client API, mapping each public method to one path under /api/client/. Every
 * call goes through SendRawAsync, which attaches the stored bearer token, sends the body as JSON
 * and turns a non-success reply into a PanelException via ToException; SendAsync then deserializes
 * the reply. The token is set only by a successful login and cleared by ClearToken or LogoutAsync,
 * so calls made before login go out without an Authorization header.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClashClient.Models;

namespace ClashClient.Services;

/// <summary>
/// 面板接口客户端：JSON over HTTP(S)，路径在 {面板地址}/api/client/ 下；登录后带 Bearer 令牌。
/// 非 2xx 的回包是 {code, message}（queue_full 另带 position、size、retryAfter），抛成 <see cref="PanelException"/>。
/// </summary>
public sealed class PanelClient : IDisposable
{
    /// <summary>
    /// Web defaults use camelCase names on the wire and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _base;
    private string? _token;

    public PanelClient(string baseUrl, string appVersion)
    {
        // Trailing slashes are trimmed first, so a base URL ending in / does not produce a double
        // slash.
        _base = baseUrl.TrimEnd('/') + "/api/client/";
        // 面板请求直连：不走本程序自己设的系统代理，内核没起来时也能登录、取配置。
        _http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.Add("X-Client-Version", appVersion);
    }

    public bool IsAuthenticated => _token != null;

    public void ClearToken() => _token = null;

    public void Dispose() => _http.Dispose();

    public Task<MetaData> GetMetaAsync() => SendAsync<MetaData>(HttpMethod.Get, "meta", null);

    public Task<DeviceRegistration> RegisterDeviceAsync(DeviceIdentity device, string deviceName) =>
        SendAsync<DeviceRegistration>(HttpMethod.Post, "device/register", new
        {
            deviceId = device.DeviceId,
            keyId = device.KeyId,
            publicKey = device.PublicKey,
            name = deviceName,
        });

    public Task<DeviceLookup> GetDeviceAsync(string deviceId) =>
        SendAsync<DeviceLookup>(HttpMethod.Get, "device/" + Uri.EscapeDataString(deviceId), null);

    public Task<EmailCodeSent> RequestEmailCodeAsync(string email) =>
        SendAsync<EmailCodeSent>(HttpMethod.Post, "auth/email-code", new { email });

    public Task<LoginResult> LoginAsync(string email, string password, string deviceId) =>
        LoginCoreAsync("auth/login", new { email, password, deviceId });

    public Task<LoginResult> LoginByCodeAsync(string email, string code, string deviceId) =>
        LoginCoreAsync("auth/code-login", new { email, code, deviceId });

    private async Task<LoginResult> LoginCoreAsync(string path, object body)
    {
        var result = await SendAsync<LoginResult>(HttpMethod.Post, path, body);
        // The token is stored only after the request and deserialization succeed, so a failed
        // login keeps any previous token.
        _token = result.Token;
        return result;
    }

    /// <summary>吊销令牌；不论面板是否应答，本地令牌都清掉。</summary>
    public async Task LogoutAsync()
    {
        try
        {
            // The token is cleared only after this request, so the logout call still carries it.
            await SendRawAsync(HttpMethod.Post, "auth/logout", new { }, default);
        }
        catch (Exception ex) when (ex is PanelException or HttpRequestException or TaskCanceledException)
        {
            // 调用方（退出登录）不接异常：面板不应答或不认令牌，本机照样退出。
            DiagnosticLog.Current.Write("panel", "退出登录时面板没有应答：" + ex.Message);
        }
        _token = null;
    }

    public Task<AccountInfo> GetAccountAsync() => SendAsync<AccountInfo>(HttpMethod.Get, "account", null);

    public Task<ConfigEnvelope> FetchConfigAsync(string deviceId, string planId, string nonce, string node, string mode) =>
        SendAsync<ConfigEnvelope>(HttpMethod.Post, "config", new { deviceId, planId, nonce, node, mode });

    /// <summary>心跳：本次连接累计的代理字节数。</summary>
    public Task SendHeartbeatAsync(long proxiedBytes) =>
        SendRawAsync(HttpMethod.Post, "heartbeat", new { proxiedBytes }, default);

    public Task<LogUploadResult> UploadLogAsync(string content) =>
        SendAsync<LogUploadResult>(HttpMethod.Post, "log", new { content });

    public Task<ErrorReportResult> ReportErrorAsync(string text, string stage, string appVersion) =>
        SendAsync<ErrorReportResult>(HttpMethod.Post, "error-report", new { text, stage, appVersion });

    public Task<PlanCatalog> GetPlansAsync(CancellationToken cancellationToken) =>
        SendAsync<PlanCatalog>(HttpMethod.Get, "plans", null, cancellationToken);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body,
        CancellationToken cancellationToken = default)
    {
        var text = await SendRawAsync(method, path, body, cancellationToken);
        try
        {
            // A literal null reply is treated like malformed JSON. Both surface as a
            // PanelException with code bad_response and status 200, since the HTTP exchange itself
            // succeeded.
            return JsonSerializer.Deserialize<T>(text, Json) ?? throw new JsonException("回包为空");
        }
        catch (JsonException ex)
        {
            throw new PanelException("面板回包格式不对：" + ex.Message, "bad_response", 200);
        }
    }

    private async Task<string> SendRawAsync(HttpMethod method, string path, object? body,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, _base + path);
        // The token is set per request rather than in the default headers, so a token change takes
        // effect on the next call.
        if (_token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body != null) request.Content = JsonContent.Create(body, options: Json);
        using var response = await _http.SendAsync(request, cancellationToken);
        // The body is read before the status check so that error replies can be parsed for their
        // code and message.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode) throw ToException((int)response.StatusCode, text);
        return text;
    }

    private static PanelException ToException(int status, string text)
    {
        JsonObject? error = null;
        try
        {
            error = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            // 不是 JSON（如网关的错误页）：只报状态码。
        }
        // A missing, non-numeric or unparsable field gives 0.
        int Number(string name) => error?[name] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
        var message = error?["message"]?.GetValue<string>();
        // A blank or missing message falls back to a text that shows the HTTP status; for non-JSON
        // bodies, code stays null.
        return new PanelException(string.IsNullOrWhiteSpace(message) ? $"服务器返回错误（HTTP {status}）" : message,
            error?["code"]?.GetValue<string>(), status, Number("position"), Number("size"), Number("retryAfter"));
    }
}
