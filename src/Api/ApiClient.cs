using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ElbeZo.Windows.Models;

namespace ElbeZo.Windows.Api;

/// <summary>
/// JSON over HTTPS to the DorleNo backend. The base address comes from DORLENO_API_URL when it is
/// set, otherwise the service's own address is used. The routes are listed in README.md.
/// </summary>
public sealed class ApiClient
{
    private const string BaseUrlVariable = "DORLENO_API_URL";
    private const string DefaultBaseUrl = "https://api.dorleno.com/";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public ApiClient()
    {
        var baseUrl = Environment.GetEnvironmentVariable(BaseUrlVariable);
        _http = new HttpClient
        {
            BaseAddress = new Uri(string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim().TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public Task<AuthResponse> RegisterAsync(string email, string password) =>
        SendAsync<AuthResponse>(HttpMethod.Post, "auth/register", null, new { email, password });

    public Task<AuthResponse> LoginAsync(string email, string password) =>
        SendAsync<AuthResponse>(HttpMethod.Post, "auth/login", null, new { email, password });

    public Task<Account> GetAccountStatusAsync(string token) =>
        SendAsync<Account>(HttpMethod.Get, "account", token);

    public Task RegisterDeviceAsync(string token, string deviceId, string name, string platform) =>
        SendAsync(HttpMethod.Post, "devices", token, new { deviceId, name, platform });

    public async Task<IReadOnlyList<RegisteredDevice>> GetDevicesAsync(string token) =>
        await SendAsync<List<RegisteredDevice>>(HttpMethod.Get, "devices", token);

    public async Task<IReadOnlyList<VpnServer>> GetServersAsync(string token) =>
        await SendAsync<List<VpnServer>>(HttpMethod.Get, "servers", token);

    public async Task<IReadOnlyList<VpnServer>> GetRussianServersAsync(string token) =>
        await SendAsync<List<VpnServer>>(HttpMethod.Get, "servers/russia", token);

    public Task<VpnProfile> GetVpnProfileAsync(string token, string serverId, bool isRussianAccess) =>
        SendAsync<VpnProfile>(HttpMethod.Get, $"vpn/profile?serverId={Uri.EscapeDataString(serverId)}&russianAccess={(isRussianAccess ? "true" : "false")}", token);

    public Task<HomeMessage> GetHomeMessageAsync(string language, string version) =>
        SendAsync<HomeMessage>(HttpMethod.Get, $"home-message?language={Uri.EscapeDataString(language)}&version={Uri.EscapeDataString(version)}");

    public Task RequestPasswordResetAsync(string email) =>
        SendAsync(HttpMethod.Post, "auth/password-reset", null, new { email });

    public Task ConfirmPasswordResetAsync(string email, string code, string password) =>
        SendAsync(HttpMethod.Post, "auth/password-reset/confirm", null, new { email, code, password });

    public Task<JsonElement> GetSupportHistoryAsync(string token) =>
        SendAsync<JsonElement>(HttpMethod.Get, "support/messages", token);

    public Task SendSupportMessageAsync(string token, string text, string language) =>
        SendAsync(HttpMethod.Post, "support/messages", token, new { text, language });

    public Task<PromptPayOrder> CreatePromptPayOrderAsync(string token, string planId) =>
        SendAsync<PromptPayOrder>(HttpMethod.Post, "billing/promptpay/orders", token, new { planId });

    public Task<PromptPayVerification> VerifyPromptPayOrderAsync(string token, string orderId, string slipBase64) =>
        SendAsync<PromptPayVerification>(HttpMethod.Post, $"billing/promptpay/orders/{Uri.EscapeDataString(orderId)}/verify", token, new { slipBase64 });

    public Task<PayAnyWayOrder> CreatePayAnyWayOrderAsync(string token, string planId, string email) =>
        SendAsync<PayAnyWayOrder>(HttpMethod.Post, "billing/payanyway/orders", token, new { planId, email });

    /// <summary>
    /// The address the backend sees this machine coming from; VpnEngine checks the tunnel with it.
    /// </summary>
    public async Task<string> GetPublicIpAsync() =>
        (await SendAsync<JsonElement>(HttpMethod.Get, "ip")).GetProperty("ip").GetString() ?? string.Empty;

    public Task<ReleaseInfo> GetLatestWindowsReleaseAsync(string currentVersion, string language) =>
        SendAsync<ReleaseInfo>(HttpMethod.Get, $"releases/windows/latest?version={Uri.EscapeDataString(currentVersion)}&language={Uri.EscapeDataString(language)}");

    private async Task SendAsync(HttpMethod method, string path, string? token, object? body)
    {
        using var response = await SendRawAsync(method, path, token, body);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? token = null, object? body = null)
    {
        using var response = await SendRawAsync(method, path, token, body);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions)
            ?? throw new ApiException((int)response.StatusCode, "empty_response");
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, string? token, object? body)
    {
        using var request = new HttpRequestMessage(method, path);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        var response = await _http.SendAsync(request);
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            throw new ApiException((int)response.StatusCode, await ReadErrorCodeAsync(response));
        }
    }

    private static async Task<string> ReadErrorCodeAsync(HttpResponseMessage response)
    {
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(error.GetString()))
            {
                return error.GetString()!;
            }
        }
        catch (JsonException)
        {
        }
        return $"http_{(int)response.StatusCode}";
    }
}
