using WindroseServerManager.Core.Events;

namespace WindroseServerManager.Process;

/// <summary>
/// Starts, stops and restarts the dedicated server process, as the dashboard and the scheduler
/// ask.
/// </summary>
public interface IProcessSupervisor
{
    bool IsRunning { get; }
    int? ManagedPid { get; }
    DateTimeOffset? StartedAt { get; }
    bool RestartPending { get; }
    DateTimeOffset? RestartScheduledFor { get; }

    Task StartServerAsync();
    Task StopServerAsync();

    /// <summary>
    /// With a countdown, waits it out (announcing on the bus) before restarting; returns when the
    /// restart is done or the pending restart was cancelled.
    /// </summary>
    Task RestartServerAsync(RestartReason reason, string? message, TimeSpan? countdown, CancellationToken ct = default);

    void CancelPendingRestart();
}
