using System;
using System.Threading;
using System.Threading.Tasks;
using Cronos;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WindroseServerManager.Core.Events;
using WindroseServerManager.Process;

namespace WindroseServerManager.Scheduling;

/// <summary>
/// Background service that sleeps until the earliest next occurrence among the enabled
/// <see cref="RestartSchedule"/>s (or until woken by a schedule change), and fires the
/// schedule once its next-occurrence time has passed.
///
/// Restarts route through <see cref="IProcessSupervisor.RestartServerAsync"/> with
/// <see cref="RestartReason.Manual"/>.
/// </summary>
public sealed class SchedulerService : BackgroundService
{
    private readonly ScheduleStore _store;
    private readonly IProcessSupervisor _supervisor;
    private readonly IEventBus _bus;
    private readonly ILogger<SchedulerService> _log;
    /// <summary>
    /// Max count 1 means repeated wakes collapse into one pending signal.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);   // wake signal for "schedule added"
    // The instant that fired last and the schedules fired for it, so that another schedule due at
    // it still fires once and none fires twice.
    private DateTimeOffset? _instant;
    private readonly HashSet<string> _firedAtInstant = new();

    public SchedulerService(
        ScheduleStore store,
        IProcessSupervisor supervisor,
        IEventBus bus,
        ILogger<SchedulerService> log)
    {
        _store = store;
        _supervisor = supervisor;
        _bus = bus;
        _log = log;
    }

    /// <summary>Wake the loop now (e.g. after schedules change) so the next check happens immediately.</summary>
    public void Wake()
    {
        // A second release before the loop consumes the first throws; the loop wakes once either
        // way.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { /* already woken */ }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("SchedulerService started, store at {Path}", _store.FilePath);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Find the next earliest occurrence; sleep until then or until the cron list changes.
                var (next, schedule) = ComputeNext();
                // Once no schedule is left due at the instant that fired last, that instant is over.
                if (next != _instant) { _instant = null; _firedAtInstant.Clear(); }
                if (next is null)
                {
                    // No schedules — idle for ~an hour or until someone pokes the wake signal.
                    await WaitOrWake(TimeSpan.FromHours(1), stoppingToken).ConfigureAwait(false);
                    continue;
                }

                // Next occurrence is taken from now, so a wake just after a fire time skips that
                // occurrence.
                var wait = next.Value - DateTimeOffset.UtcNow;
                var woken = false;
                if (wait > TimeSpan.Zero)
                {
                    // Sleep until the next fire time, but wake early on a "schedules changed" signal
                    // so newly-added cron entries get recomputed promptly.
                    woken = await WaitOrWake(wait, stoppingToken).ConfigureAwait(false);
                }

                // We may have woken early because of a schedule change; in that case loop and
                // recompute. Fire once the wait for the target time has run out.
                if (schedule is null) continue;
                // Reached after an early wake; looping recomputes instead of firing ahead of time. A
                // timeout that ends a hair before the fire time (its milliseconds are truncated) still
                // fires: recomputing from a now past that time would skip the occurrence.
                if (woken && next.Value > DateTimeOffset.UtcNow) continue;

                // Only one schedule fires per pass; another due at the same instant is picked up
                // on the next computation.
                _instant = next;
                _firedAtInstant.Add(schedule.Id);
                await FireScheduleAsync(schedule, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Failures are published and logged, then the loop pauses 10 seconds so a
                // repeating error does not spin.
                _bus.Publish(new ManagerError(DateTimeOffset.UtcNow, "SchedulerService", ex.GetType().Name, ex.Message, ex.StackTrace));
                _log.LogError(ex, "Scheduler loop threw");
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Find the earliest next-occurrence across all enabled schedules. Returns the schedule
    /// AND the time, or (null, null) when there are no active schedules.
    /// </summary>
    public (DateTimeOffset? At, RestartSchedule? Schedule) ComputeNext()
    {
        DateTimeOffset? best = null;
        RestartSchedule? bestSchedule = null;

        // Works on a copy, so store changes during the scan do not affect it.
        foreach (var s in _store.Snapshot())
        {
            if (!s.Enabled || string.IsNullOrWhiteSpace(s.Cron)) continue;

            DateTimeOffset? occ;
            try
            {
                var expr = CronExpression.Parse(s.Cron);
                // Occurrences follow local wall-clock time, including daylight-saving shifts,
                // though the result is a UTC offset.
                var from = DateTimeOffset.UtcNow;
                var inclusive = false;
                if (_instant is { } t)
                {
                    // One still due at the instant that fired last fires at it; one fired for it
                    // waits for its next occurrence, even if the clock has not quite reached it.
                    inclusive = !_firedAtInstant.Contains(s.Id) && expr.GetNextOccurrence(t, TimeZoneInfo.Local, true) == t;
                    if (inclusive || from < t) from = t;
                }
                occ = expr.GetNextOccurrence(from, TimeZoneInfo.Local, inclusive);
            }
            catch (Exception ex)
            {
                // One bad expression is skipped so it cannot stop the other schedules.
                _log.LogWarning(ex, "Skipping schedule {Name} ({Id}) — invalid cron '{Cron}'", s.Name, s.Id, s.Cron);
                continue;
            }

            // GetNextOccurrence returns null when no occurrence exists in the cron's lookahead window
            // (very rare for normal cron expressions). Skip those.
            if (occ is null) continue;

            // Strict less-than keeps the earlier schedule in store order on a tie.
            if (best is null || occ < best)
            {
                best = occ;
                bestSchedule = s;
            }
        }

        return (best, bestSchedule);
    }

    private async Task FireScheduleAsync(RestartSchedule s, CancellationToken ct)
    {
        _log.LogInformation("Firing schedule {Name} ({Id}) — {Kind}", s.Name, s.Id, s.Kind);
        // Recorded before running, so a failed restart or announcement still counts as fired.
        _store.RecordFired(s.Id, DateTimeOffset.UtcNow);

        try
        {
            switch (s.Kind)
            {
                case ScheduleKind.Restart:
                {
                    // Zero or negative minutes means restart with no countdown.
                    TimeSpan? countdown = s.CountdownMinutes > 0
                        ? TimeSpan.FromMinutes(s.CountdownMinutes)
                        : null;
                    var msg = string.IsNullOrWhiteSpace(s.Reason) ? s.Name : $"{s.Name}: {s.Reason}";
                    await _supervisor
                        .RestartServerAsync(RestartReason.Manual, msg, countdown, ct)
                        .ConfigureAwait(false);
                    return;
                }
                case ScheduleKind.Announcement:
                {
                    // Reason is used alone here; the restart message instead prefixes the name.
                    var text = string.IsNullOrWhiteSpace(s.Reason) ? s.Name : s.Reason!;
                    // Publish on the event bus so any subscribed channel renders it.
                    _bus.Publish(new ScheduledAnnouncementFired(
                        DateTimeOffset.UtcNow, s.Name, text, "announcements"));
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Task failures are reported per schedule and do not reach the loop's error handler.
            _bus.Publish(new ScheduledTaskFailed(DateTimeOffset.UtcNow, s.Name, $"{ex.GetType().Name}: {ex.Message}"));
        }
    }

    private async Task<bool> WaitOrWake(TimeSpan d, CancellationToken ct)
    {
        if (d <= TimeSpan.Zero) return false;
        try
        {
            // True when woken by a schedule change, false when the time ran out.
            return await _wake.WaitAsync(d, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
    }
}
