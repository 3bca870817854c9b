/*
 * Immutable server event pairing a log file's path before and after rotation, timestamped through
 * ServerEvent.
 */
namespace WindroseServerManager.Core.Events;

public sealed record LogFileRotated(DateTimeOffset Timestamp, string OldPath, string NewPath) : ServerEvent(Timestamp);
