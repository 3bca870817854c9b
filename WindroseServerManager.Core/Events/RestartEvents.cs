namespace WindroseServerManager.Core.Events;

/// <summary>
/// Fired when a restart is scheduled.
/// </summary>
public sealed record RestartScheduled(
    DateTimeOffset Timestamp,
    DateTimeOffset At,
    RestartReason Reason,
    string? Message = null) : ServerEvent(Timestamp);

/// <summary>
/// Fired on each warning tick with the time remaining until the restart.
/// </summary>
public sealed record RestartCountdown(
    DateTimeOffset Timestamp,
    TimeSpan Remaining,
    RestartReason Reason,
    string? Message = null) : ServerEvent(Timestamp);

/// <summary>
/// Fired when the restart actually begins.
/// </summary>
public sealed record RestartTriggered(
    DateTimeOffset Timestamp,
    RestartReason Reason,
    string? Message = null) : ServerEvent(Timestamp);

/// <summary>
/// Fired when a scheduled restart is aborted before it completes.
/// </summary>
public sealed record RestartAborted(
    DateTimeOffset Timestamp,
    RestartAbortReason Reason,
    RestartReason OriginalReason) : ServerEvent(Timestamp);

/// <summary>
/// Fired when the restart completes.
/// </summary>
public sealed record RestartCompleted(
    DateTimeOffset Timestamp,
    TimeSpan DowntimeSeconds) : ServerEvent(Timestamp);

/// <summary>
/// Fired when a restart attempt fails.
/// </summary>
public sealed record RestartFailed(
    DateTimeOffset Timestamp,
    string Reason) : ServerEvent(Timestamp);

/// <summary>
/// Fired when a scheduled announcement template fires.
/// </summary>
public sealed record ScheduledAnnouncementFired(
    DateTimeOffset Timestamp,
    string TaskName,
    string Template,
    string DiscordChannel) : ServerEvent(Timestamp);
