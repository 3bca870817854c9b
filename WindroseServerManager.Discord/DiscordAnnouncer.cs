/*
 * Sends a manual announcement to a named Discord channel. Input checks, channel lookup and webhook
 * URL checks each return a failed result with status 0 before any network call. A valid request
 * becomes a single blue embed posted through the webhook poster, and the poster's outcome is
 * returned as the announcer's result.
 */
namespace WindroseServerManager.Discord;

using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;

/// <summary>Resolves a configured channel by name and POSTs an embed to its webhook.</summary>
internal sealed class DiscordAnnouncer : IDiscordAnnouncer
{
    private readonly DiscordChannelStore _store;
    private readonly IOptionsMonitor<AppSettings> _settings;
    private readonly DiscordWebhookPoster _poster;

    public DiscordAnnouncer(
        DiscordChannelStore store,
        IOptionsMonitor<AppSettings> settings,
        DiscordWebhookPoster poster)
    {
        _store = store;
        _settings = settings;
        _poster = poster;
    }

    public async Task<IDiscordAnnouncer.Result> SendAsync(
        string channelName, string title, string message, CancellationToken ct = default)
    {
        // A blank channel name or message fails here with status code 0, which separates local
        // rejections from HTTP statuses.
        if (string.IsNullOrWhiteSpace(channelName))
            return new IDiscordAnnouncer.Result(false, 0, "channel name required");
        if (string.IsNullOrWhiteSpace(message))
            return new IDiscordAnnouncer.Result(false, 0, "message body required");

        // Dashboard store wins over the configured list; falls back to AppSettings.
        var ch = DiscordChannelLookup.Find(_store, _settings.CurrentValue, channelName);
        if (ch is null || string.IsNullOrWhiteSpace(ch.WebhookUrl))
            return new IDiscordAnnouncer.Result(
                false, 0, $"channel '{channelName}' not configured or has no webhook URL");
        if (DiscordChannelLookup.IsPlaceholder(ch.WebhookUrl))
            return new IDiscordAnnouncer.Result(
                false, 0, $"channel '{channelName}' has a placeholder webhook URL — set a real one via /integrations");

        var payload = new DiscordWebhookPayload
        {
            Username = "Windrose Server Manager",
            Embeds = new List<DiscordEmbed>
            {
                new()
                {
                    // A blank title falls back to a default heading rather than sending an
                    // untitled embed.
                    Title = string.IsNullOrWhiteSpace(title) ? "📣 Announcement" : title,
                    Description = message,
                    Color = DiscordEmbedFormatter.Blue,
                    Timestamp = DateTimeOffset.UtcNow.ToString("o"),
                    Footer = new DiscordEmbedFooter { Text = "Manual announcement" },
                },
            },
        };

        var r = await _poster.PostAsync(ch.WebhookUrl, payload, ct).ConfigureAwait(false);
        // The poster's success flag, HTTP status and response body pass through unchanged.
        return new IDiscordAnnouncer.Result(r.Ok, r.StatusCode, r.Body);
    }
}
