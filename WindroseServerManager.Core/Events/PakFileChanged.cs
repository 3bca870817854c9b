/*
 * Immutable server event carrying a changed pak file's path and its hash as a string.
 */
namespace WindroseServerManager.Core.Events;

public sealed record PakFileChanged(DateTimeOffset Timestamp, string Path, string Hash) : ServerEvent(Timestamp);
