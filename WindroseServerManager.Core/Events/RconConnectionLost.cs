/*
 * Immutable record for a lost RCON connection, carrying the endpoint, a reason string and the
 * Timestamp.
 */
using System;

namespace WindroseServerManager.Core.Events;

public sealed record RconConnectionLost(DateTimeOffset Timestamp, string Endpoint, string Reason) : ServerEvent(Timestamp);
