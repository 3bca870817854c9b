/*
 * Immutable server event recording a scheduled task's name and how long the run took.
 */
namespace WindroseServerManager.Core.Events;

public sealed record ScheduledTaskExecuted(
    DateTimeOffset Timestamp,
    string TaskName,
    TimeSpan Duration) : ServerEvent(Timestamp);
