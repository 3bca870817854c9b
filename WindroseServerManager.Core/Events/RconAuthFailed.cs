/*
 * Immutable positional record for a failed RCON authentication, passing Timestamp to the
 * ServerEvent base alongside the endpoint string.
 */
using System;

namespace WindroseServerManager.Core.Events;

public sealed record RconAuthFailed(DateTimeOffset Timestamp, string Endpoint) : ServerEvent(Timestamp);
