using System;

namespace WindroseServerManager.Core.Events;

/// <summary>
/// A typed event about something that happened to the server or the manager.
/// All concrete events derive from this record and carry the time they occurred.
/// </summary>
public abstract record ServerEvent(DateTimeOffset Timestamp);
