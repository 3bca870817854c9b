/*
 * Defines immutable event records for player sessions and player counts. Each record passes its
 * Timestamp to the ServerEvent base and compares by value. Any optional DisplayName defaults to
 * null when omitted.
 */
namespace WindroseServerManager.Core.Events;

public sealed record PlayerJoined(
    DateTimeOffset Timestamp,
    string AccountId,
    string? ClientHostname,
    string? DisplayName = null)
    : ServerEvent(Timestamp);

public sealed record PlayerLeft(
    DateTimeOffset Timestamp,
    string AccountId,
    TimeSpan SessionDuration,
    DisconnectReason DisconnectReason,
    string? DisplayName = null)
    : ServerEvent(Timestamp);

public sealed record PlayerCountChanged(
    DateTimeOffset Timestamp,
    int From,
    int To)
    : ServerEvent(Timestamp);

/// <summary>
/// Carries only the crossed Threshold and its direction, not the From and To counts that
/// PlayerCountChanged holds.
/// </summary>
public sealed record PlayerCountThresholdCrossed(
    DateTimeOffset Timestamp,
    int Threshold,
    PlayerCountDirection Direction)
    : ServerEvent(Timestamp);

/// <summary>
/// Identifies the session by BlPlayerSessionId rather than by AccountId.
/// </summary>
public sealed record PlayerSessionDataAvailable(
    DateTimeOffset Timestamp,
    string BlPlayerSessionId,
    string? ClientHostname,
    string? RemoteAddr)
    : ServerEvent(Timestamp);

public sealed record PlayerObservedAtBaseline(
    DateTimeOffset Timestamp,
    string AccountId,
    string? DisplayName = null)
    : ServerEvent(Timestamp);

/// <summary>
/// Unlike DisplayName elsewhere, Name is required and non-nullable.
/// </summary>
public sealed record PlayerNameObserved(
    DateTimeOffset Timestamp,
    string AccountId,
    string Name)
    : ServerEvent(Timestamp);
