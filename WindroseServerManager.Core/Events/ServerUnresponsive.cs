/*
 * Immutable record for an unresponsive server, holding its Pid and the UnresponsiveFor duration
 * with the Timestamp.
 */
using System;

namespace WindroseServerManager.Core.Events;

public sealed record ServerUnresponsive(DateTimeOffset Timestamp, int Pid, TimeSpan UnresponsiveFor) : ServerEvent(Timestamp);
