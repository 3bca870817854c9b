/*
 * Immutable record for an RCON reconnection, holding the endpoint and the DownFor duration with
 * its Timestamp.
 */
using System;

namespace WindroseServerManager.Core.Events;

public sealed record RconReconnected(DateTimeOffset Timestamp, string Endpoint, TimeSpan DownFor) : ServerEvent(Timestamp);
