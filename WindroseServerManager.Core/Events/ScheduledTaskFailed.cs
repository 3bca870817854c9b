/*
 * Immutable server event recording a failed scheduled task's name and its error text.
 */
namespace WindroseServerManager.Core.Events;

public sealed record ScheduledTaskFailed(
    DateTimeOffset Timestamp,
    string TaskName,
    string Error) : ServerEvent(Timestamp);
