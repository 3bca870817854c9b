using System;
using System.Collections.Generic;

namespace WindroseServerManager.Core.Events;

/// <summary>Filesystem changed under the configured save root.</summary>
public sealed record SaveFileChanged(DateTimeOffset Timestamp, string Path)
    : ServerEvent(Timestamp);

/// <summary>
/// Removal of a connected player by the actor in By, with no ban recorded.
/// </summary>
public sealed record PlayerKicked(DateTimeOffset Timestamp, string By, string AccountId)
    : ServerEvent(Timestamp);

/// <summary>
/// A ban that a player issues through the Manager, with the actor in By and the free-text Reason.
/// As with every record here, two events with equal fields compare equal, so deduplicating by
/// equality merges repeats in the same instant.
/// </summary>
public sealed record PlayerBanned(DateTimeOffset Timestamp, string By, string AccountId, string Reason)
    : ServerEvent(Timestamp);

/// <summary>
/// Lifts a ban for AccountId, recorded against the actor in By.
/// </summary>
public sealed record PlayerUnbanned(DateTimeOffset Timestamp, string By, string AccountId)
    : ServerEvent(Timestamp);

/// <summary>The banlist was changed outside the Manager.</summary>
public sealed record BanlistExternallyModified(
    DateTimeOffset Timestamp,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Removed)
    : ServerEvent(Timestamp);

/// <summary>The Manager itself finished startup or is shutting down.</summary>
public sealed record ManagerStarted(DateTimeOffset Timestamp, string Version)
    : ServerEvent(Timestamp);

/// <summary>
/// Counterpart of ManagerStarted, raised when shutting down, with Reason describing why.
/// </summary>
public sealed record ManagerStopped(DateTimeOffset Timestamp, string Reason)
    : ServerEvent(Timestamp);

/// <summary>An exception was caught by a component and recovered.</summary>
public sealed record ManagerError(
    DateTimeOffset Timestamp,
    string Component,
    string ExceptionType,
    string Message,
    string StackTrace) : ServerEvent(Timestamp);
