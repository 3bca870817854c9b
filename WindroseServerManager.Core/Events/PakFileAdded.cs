/*
 * Immutable server event carrying the path of a newly added pak file, timestamped through
 * ServerEvent.
 */
namespace WindroseServerManager.Core.Events;

public sealed record PakFileAdded(DateTimeOffset Timestamp, string Path) : ServerEvent(Timestamp);
