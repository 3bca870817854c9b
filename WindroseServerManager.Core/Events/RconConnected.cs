/*
 * Immutable record for an RCON connection, holding the endpoint and forwarding Timestamp to the
 * ServerEvent base.
 */
using System;

namespace WindroseServerManager.Core.Events;

public sealed record RconConnected(DateTimeOffset Timestamp, string Endpoint) : ServerEvent(Timestamp);
