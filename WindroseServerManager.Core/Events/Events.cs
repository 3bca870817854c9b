/*
 * Declares three immutable positional records that pass Timestamp to the ServerEvent base record.
 * Being records, they compare by value and can be copied with with-expressions.
 */
namespace WindroseServerManager.Core.Events;

public sealed record DiscordWebhookFailed(
    DateTimeOffset Timestamp,
    string ChannelName,
    int StatusCode,
    string ResponseBody)
    : ServerEvent(Timestamp);

public sealed record AdminActionPerformed(
    DateTimeOffset Timestamp,
    string By,
    string Action,
    string Target,
    string Detail)
    : ServerEvent(Timestamp);

public sealed record ServerInfoUpdated(
    DateTimeOffset Timestamp,
    string ServerName,
    string InviteCode,
    string Version,
    int PlayerCount,
    int MaxPlayerCount)
    : ServerEvent(Timestamp);
