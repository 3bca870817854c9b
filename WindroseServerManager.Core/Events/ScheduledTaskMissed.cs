/*
 * Immutable server event recording a missed scheduled task's name and why it was missed.
 */
namespace WindroseServerManager.Core.Events;

public sealed record ScheduledTaskMissed(
    DateTimeOffset Timestamp,
    string TaskName,
    ScheduledTaskMissReason Reason) : ServerEvent(Timestamp);
