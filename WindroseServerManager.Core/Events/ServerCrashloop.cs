/*
 * Immutable record for a server crash loop, pairing a crash count with the window duration it
 * covers.
 */
using System;

namespace WindroseServerManager.Core.Events;

public sealed record ServerCrashloop(DateTimeOffset Timestamp, int CrashCount, TimeSpan WindowDuration) : ServerEvent(Timestamp);
