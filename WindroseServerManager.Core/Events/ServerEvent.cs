namespace WindroseServerManager.Core.Events;

/// <summary>
/// Base type for every lifecycle transition emitted by the manager.
/// Pure data – no I/O, no Process.
/// A typed event about something that happened to the server or the manager.
/// All concrete events derive from this record and carry the time they occurred.
/// </summary>
public abstract record ServerEvent(DateTimeOffset Timestamp);

/// <summary>Spawn succeeded; carries the process id and executable path.</summary>
public sealed record ServerStarted(DateTimeOffset Timestamp, int Pid, string ExecutablePath)
    : ServerEvent(Timestamp);

/// <summary>
/// Process exited in response to a stop request or operator-initiated close.
/// <see cref="ExitCode"/> is the OS-reported code.
/// </summary>
public sealed record ServerStopped(DateTimeOffset Timestamp, int ExitCode)
    : ServerEvent(Timestamp);

/// <summary>
/// Process exited without operator request.
/// </summary>
public sealed record ServerCrashed(DateTimeOffset Timestamp, int ExitCode, TimeSpan UptimeBeforeCrash)
    : ServerEvent(Timestamp);

/// <summary>
/// Spawn rejected before the process was started. <see cref="Reason"/>
/// is operator-facing; do not include stack traces.
/// </summary>
public sealed record ServerStartFailed(DateTimeOffset Timestamp, string Reason)
    : ServerEvent(Timestamp);
