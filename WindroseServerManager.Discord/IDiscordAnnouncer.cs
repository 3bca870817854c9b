namespace WindroseServerManager.Discord;

/// <summary>Posts a one-off announcement to a named Discord channel.</summary>
public interface IDiscordAnnouncer
{
    Task<Result> SendAsync(string channelName, string title, string message, CancellationToken ct = default);

    /// <summary>StatusCode is 0 when no HTTP answer came back; Error carries the reason or the response body.</summary>
    public sealed record Result(bool Ok, int StatusCode, string Error);
}
