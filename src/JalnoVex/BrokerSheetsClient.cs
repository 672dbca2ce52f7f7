using System.Text.Json;
using LordeLio.GoogleSheets;

namespace JalnoVex;

/// <summary>
/// Reaches the Google Sheets broker through the signed-in gateway session.
/// </summary>
internal sealed class BrokerSheetsClient : IDisposable
{
    /// <summary>
    /// A busy broker is asked again at most this many times in all.
    /// </summary>
    private const int UploadAttempts = 4;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly GatewayClient gateway;
    private readonly CancellationTokenSource closing = new();

    public BrokerSheetsClient(GatewayClient gateway) => this.gateway = gateway;

    public Task<ProjectListResult> ListProjectsAsync(string empId, bool showHidden)
        => PostAsync<ProjectListResult>("api/v1/sheets/list-projects", new { empId = empId.Trim(), showHidden });

    public Task<DuplicateResult> CheckDuplicateAsync(string empId, string projectId, string serial, string assetTag, string fsnCode)
        => PostAsync<DuplicateResult>("api/v1/sheets/check-duplicate", new { empId = empId.Trim(), projectId, serial, assetTag, fsnCode });

    /// <summary>
    /// When the broker answers Busy and Retryable, waits RetryAfterMs and asks again; the last
    /// answer is returned as it is. Dispose ends a pending wait.
    /// </summary>
    public async Task<UploadResult> UploadAsync(object payload)
    {
        for (var attempt = 1; ; attempt++)
        {
            var result = await PostAsync<UploadResult>("api/v1/sheets/enqueue-upload", payload);
            if (!result.Busy || !result.Retryable || attempt == UploadAttempts) return result;
            await Task.Delay(Math.Max(result.RetryAfterMs, 0), closing.Token);
        }
    }

    private async Task<T> PostAsync<T>(string path, object body)
    {
        using var response = await gateway.PostAuthenticatedAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Sheets broker HTTP {(int)response.StatusCode}: {text[..Math.Min(250, text.Length)]}");
        return JsonSerializer.Deserialize<T>(text, Json) ?? throw new InvalidOperationException("Unreadable Sheets broker response.");
    }

    public void Dispose()
    {
        closing.Cancel();
        closing.Dispose();
    }
}
