/*
 * Immutable server event reporting a changed config file by its kind and full path, with the
 * timestamp passed to the ServerEvent base.
 */
namespace WindroseServerManager.Core.Events;

public sealed record ConfigFileChanged(DateTimeOffset Timestamp, ConfigFileKind File, string FullPath)
    : ServerEvent(Timestamp);
