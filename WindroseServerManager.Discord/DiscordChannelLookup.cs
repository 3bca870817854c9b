namespace WindroseServerManager.Discord;

using WindroseServerManager.Core.Config;

/// <summary>How the announcer and the event router find a channel's webhook.</summary>
internal static class DiscordChannelLookup
{
    /// <summary>Dashboard store wins over the configured list; falls back to AppSettings.</summary>
    public static DiscordChannel? Find(DiscordChannelStore store, AppSettings settings, string channelName) =>
        store.Snapshot().FirstOrDefault(c => string.Equals(c.Name, channelName, StringComparison.OrdinalIgnoreCase))
        ?? settings.DiscordChannels.FirstOrDefault(c =>
            string.Equals(c.Name, channelName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Seeded and example entries carry a REPLACE/ME webhook until a real one is set.</summary>
    public static bool IsPlaceholder(string webhookUrl) =>
        webhookUrl.Contains("REPLACE/ME", StringComparison.OrdinalIgnoreCase);
}
