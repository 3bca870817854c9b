namespace WindroseServerManager.Discord;

/// <summary>
/// The body of a webhook post. DiscordWebhookPoster writes it with the webhook API's lower-case
/// names and leaves unset members out.
/// </summary>
internal sealed class DiscordWebhookPayload
{
    public string? Username { get; set; }
    public List<DiscordEmbed>? Embeds { get; set; }
}

internal sealed class DiscordEmbed
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    /// <summary>24-bit RGB packed into an int.</summary>
    public int Color { get; set; }
    /// <summary>ISO 8601 time shown under the embed.</summary>
    public string? Timestamp { get; set; }
    public DiscordEmbedFooter? Footer { get; set; }
    public List<DiscordEmbedField>? Fields { get; set; }
}

internal sealed class DiscordEmbedFooter
{
    public string Text { get; set; } = "";
}

internal sealed class DiscordEmbedField
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public bool Inline { get; set; }
}
