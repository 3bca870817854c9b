/*
 * Immutable record for a ready server, holding its Pid and TimeToReady duration with the
 * Timestamp.
 */
using System;

namespace WindroseServerManager.Core.Events;

public sealed record ServerReady(DateTimeOffset Timestamp, int Pid, TimeSpan TimeToReady) : ServerEvent(Timestamp);
