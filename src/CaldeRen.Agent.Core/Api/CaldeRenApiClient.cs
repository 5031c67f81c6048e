using System.Net.Http.Headers;
using System.Text.Json;
using CaldeRen.Agent.Core.Security;

namespace CaldeRen.Agent.Core.Api;

/// <summary>
/// Клієнт API агента на платформі: JSON у snake_case, кожен запит підписано ключем агента.
/// A non-success answer throws CaldeRenApiException.
/// </summary>
public sealed class CaldeRenApiClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly Uri _base;
    private readonly RequestSigner _signer;

    public CaldeRenApiClient(Uri baseUri, RequestSigner signer)
    {
        _base = baseUri;
        _signer = signer;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"LanreDor/{AgentVersionInfo.Current}");
    }

    public Task<PairStartResponse> PairStartAsync(PairStartRequest request, CancellationToken ct)
        => SendAsync<PairStartResponse>(HttpMethod.Post, "api/agent/pair/start", request, ct);

    public Task<PairPollResponse> PairPollAsync(PairPollRequest request, CancellationToken ct)
        => SendAsync<PairPollResponse>(HttpMethod.Post, "api/agent/pair/poll", request, ct);

    public Task<HeartbeatResponse> HeartbeatAsync(HeartbeatRequest request, CancellationToken ct)
        => SendAsync<HeartbeatResponse>(HttpMethod.Post, "api/agent/heartbeat", request, ct);

    public Task<ReportResponse> ReportAsync(ReportRequest request, CancellationToken ct)
        => SendAsync<ReportResponse>(HttpMethod.Post, "api/agent/report", request, ct);

    public Task<AgentServerConfig> GetConfigAsync(CancellationToken ct)
        => SendAsync<AgentServerConfig>(HttpMethod.Get, "api/agent/config", null, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        byte[] bytes = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body, Json);
        using var request = new HttpRequestMessage(method, new Uri(_base, path));
        if (body is not null)
        {
            request.Content = new ByteArrayContent(bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        _signer.Sign(request, bytes);

        using var response = await _http.SendAsync(request, ct);
        string text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            string? code = null;
            string message = response.ReasonPhrase ?? response.StatusCode.ToString();
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("error", out var e)) code = e.GetString();
                if (doc.RootElement.TryGetProperty("message", out var m)) message = m.GetString() ?? message;
            }
            catch (JsonException) { /* тіло не JSON — лишаємо статус */ }
            var retry = response.Headers.RetryAfter;
            throw new CaldeRenApiException(response.StatusCode, code, message, response.Headers.Date,
                retry?.Delta ?? (retry?.Date - DateTimeOffset.UtcNow));
        }
        return JsonSerializer.Deserialize<T>(text, Json)
               ?? throw new JsonException($"Порожня відповідь на {path}");
    }

    public void Dispose() => _http.Dispose();
}
