/*
 * Immutable server event carrying the path of a removed pak file, timestamped through ServerEvent.
 */
namespace WindroseServerManager.Core.Events;

public sealed record PakFileRemoved(DateTimeOffset Timestamp, string Path) : ServerEvent(Timestamp);
