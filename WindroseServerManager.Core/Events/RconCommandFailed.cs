/*
 * Immutable record for a failed RCON command, keeping the command text and error message with its
 * Timestamp.
 */
using System;

namespace WindroseServerManager.Core.Events;

public sealed record RconCommandFailed(DateTimeOffset Timestamp, string Command, string Error) : ServerEvent(Timestamp);
