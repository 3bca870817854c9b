namespace WindroseServerManager.Discord;

using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>POSTs a payload to a webhook URL and reports the outcome as a value.</summary>
internal sealed class DiscordWebhookPoster
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;

    public DiscordWebhookPoster(HttpClient http) => _http = http;

    /// <summary>
    /// Ok follows the HTTP status. A failure to reach the webhook (refused, timed out, bad URL)
    /// comes back as not ok with status 0 and the reason as the body, not as an exception.
    /// </summary>
    public async Task<(bool Ok, int StatusCode, string Body)> PostAsync(
        string url, DiscordWebhookPayload payload, CancellationToken ct = default)
    {
        try
        {
            using var resp = await _http.PostAsJsonAsync(url, payload, JsonOpts, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return (resp.IsSuccessStatusCode, (int)resp.StatusCode, body);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return (false, 0, ex.Message);
        }
    }
}
