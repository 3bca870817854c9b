/*
 * Owns at most one server process and the state that surrounds it: the running process, its start
 * time, whether a stop was requested, a pending countdown and recent crash times, all guarded by
 * one lock. StartServerAsync launches the launcher and StopServerAsync kills its process tree.
 * Both paths end in HandleExit, which tells a requested stop from a crash and may schedule an
 * automatic restart. RestartServerAsync can first run an announced countdown that
 * CancelPendingRestart ends early, then stops and starts the server. Each step is published on the
 * event bus.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Core.Events;
using WindroseServerManager.Core.Safety;
using OsProcess = System.Diagnostics.Process;

namespace WindroseServerManager.Process;

/// <summary>
/// Runs the dedicated server's launcher under InstallRoot, reports its lifecycle on the event bus,
/// restarts it after a crash until the crash-loop limit is reached, and carries out restarts with
/// an optional countdown.
/// </summary>
public sealed class ProcessManager : IProcessSupervisor
{
    /// <summary>
    /// Joined to the full InstallRoot path to build the executable that gets launched.
    /// </summary>
    private const string LauncherName = "WindroseServer.exe";

    /// <summary>Warning points announced during a countdown, when they fall inside it.</summary>
    private static readonly TimeSpan[] WarningPoints =
    {
        TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(10),
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(1), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10),
    };

    private readonly IEventBus _bus;
    private readonly IOptionsMonitor<AppSettings> _settings;
    private readonly ILogger<ProcessManager> _log;
    private readonly object _gate = new();
    /// <summary>
    /// Times of recent crashes; HandleExit prunes entries older than the crash-loop window before
    /// counting them.
    /// </summary>
    private readonly List<DateTimeOffset> _crashTimes = new();

    private OsProcess? _process;
    private DateTimeOffset? _startedAt;
    /// <summary>
    /// Lets HandleExit treat an exit as a requested stop rather than a crash; it is cleared on each
    /// start.
    /// </summary>
    private bool _stopRequested;
    /// <summary>
    /// Non-null only while a countdown runs, which is what allows a single pending restart at a
    /// time.
    /// </summary>
    private CancellationTokenSource? _pendingRestart;
    private DateTimeOffset? _restartScheduledFor;

    public ProcessManager(IEventBus bus, IOptionsMonitor<AppSettings> settings, ILogger<ProcessManager> log)
    {
        _bus = bus;
        _settings = settings;
        _log = log;
    }

    public bool IsRunning { get { lock (_gate) return _process is not null; } }
    public int? ManagedPid { get { lock (_gate) return _process?.Id; } }
    public DateTimeOffset? StartedAt { get { lock (_gate) return _startedAt; } }
    public bool RestartPending { get { lock (_gate) return _pendingRestart is not null; } }
    public DateTimeOffset? RestartScheduledFor { get { lock (_gate) return _restartScheduledFor; } }

    /// <summary>
    /// All work is synchronous and done under the lock, so two concurrent starts cannot both launch
    /// a process. The already-running check sits outside the try, so it throws without publishing
    /// ServerStartFailed.
    /// </summary>
    public Task StartServerAsync()
    {
        var settings = _settings.CurrentValue;
        var root = settings.ServerInstall.InstallRoot;
        lock (_gate)
        {
            if (_process is not null)
                throw new InvalidOperationException($"The server is already running (PID {_process.Id}).");
            try
            {
                if (string.IsNullOrWhiteSpace(root))
                    throw new InvalidOperationException("ServerInstall:InstallRoot is not set.");
                var executable = Path.Combine(Path.GetFullPath(root), LauncherName);
                DeploymentGuard.AssertSafeTarget(executable, root, "Start");
                if (!File.Exists(executable))
                    throw new FileNotFoundException($"{LauncherName} was not found in InstallRoot '{root}'.");

                var process = new OsProcess
                {
                    StartInfo = new ProcessStartInfo(executable, settings.Process.Arguments)
                    {
                        WorkingDirectory = root,
                        UseShellExecute = false,
                    },
                    EnableRaisingEvents = true,
                };
                // Attached before Start so that an immediate exit still reaches HandleExit;
                // EnableRaisingEvents is needed for Exited to fire.
                process.Exited += (_, _) => HandleExit(process);
                process.Start();

                _process = process;
                _startedAt = DateTimeOffset.UtcNow;
                _stopRequested = false;
                _log.LogInformation("Started {Executable} (PID {Pid})", executable, process.Id);
                _bus.Publish(new ServerStarted(_startedAt.Value, process.Id, executable));
            }
            catch (Exception ex)
            {
                var reason = $"Could not start the server: {ex.Message}";
                _log.LogError("{Reason}", reason);
                _bus.Publish(new ServerStartFailed(DateTimeOffset.UtcNow, reason));
                throw new InvalidOperationException(reason, ex);
            }
        }
        return Task.CompletedTask;
    }

    public async Task StopServerAsync()
    {
        OsProcess process;
        lock (_gate)
        {
            // Only the flag is set under the lock; killing and waiting happen outside it so
            // HandleExit can take the lock from the Exited thread.
            process = _process ?? throw new InvalidOperationException("The server is not running.");
            _stopRequested = true;
        }
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // It exited on its own in the meantime.
        }
        await process.WaitForExitAsync().ConfigureAwait(false);
        // Called directly so ServerStopped is published before this method returns; the identity
        // check in HandleExit turns the later Exited call into a no-op.
        HandleExit(process);
    }

    public async Task RestartServerAsync(RestartReason reason, string? message, TimeSpan? countdown, CancellationToken ct = default)
    {
        // A null, zero or negative countdown skips straight to the restart.
        if (countdown is { } wait && wait > TimeSpan.Zero)
        {
            CancellationTokenSource cts;
            DateTimeOffset at;
            lock (_gate)
            {
                if (_pendingRestart is not null)
                    throw new InvalidOperationException("A restart is already pending.");
                // Linked to the caller's token, so either the caller or CancelPendingRestart can
                // end the wait.
                cts = _pendingRestart = CancellationTokenSource.CreateLinkedTokenSource(ct);
                at = (_restartScheduledFor = DateTimeOffset.UtcNow + wait).Value;
            }
            try
            {
                _bus.Publish(new RestartScheduled(DateTimeOffset.UtcNow, at, reason, message));
                // Points are relative to the fixed target time, so delays do not drift: for a
                // 12-minute wait the warnings fall at 10, 5, 3, 2 and 1 minutes, then 30 and 10
                // seconds, while 30 and 15 minutes are skipped.
                foreach (var point in WarningPoints.Where(p => p < wait))
                {
                    await DelayUntil(at - point, cts.Token).ConfigureAwait(false);
                    _bus.Publish(new RestartCountdown(DateTimeOffset.UtcNow, point, reason, message));
                }
                await DelayUntil(at, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                _log.LogInformation("Pending {Reason} restart cancelled", reason);
                _bus.Publish(new RestartAborted(DateTimeOffset.UtcNow, RestartAbortReason.Manual, reason));
                return;
            }
            finally
            {
                // Clears the pending state on every exit path, so a later restart can be
                // scheduled.
                lock (_gate)
                {
                    _pendingRestart = null;
                    _restartScheduledFor = null;
                }
                cts.Dispose();
            }
        }

        var triggeredAt = DateTimeOffset.UtcNow;
        _bus.Publish(new RestartTriggered(triggeredAt, reason, message));
        try
        {
            // A server that is not running is simply started.
            if (IsRunning)
                await StopServerAsync().ConfigureAwait(false);
            await StartServerAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _bus.Publish(new RestartFailed(DateTimeOffset.UtcNow, ex.Message));
            throw;
        }
        // The duration covers stop plus start, measured from the RestartTriggered time.
        _bus.Publish(new RestartCompleted(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow - triggeredAt));
    }

    public void CancelPendingRestart()
    {
        lock (_gate)
            _pendingRestart?.Cancel();
    }

    private static Task DelayUntil(DateTimeOffset when, CancellationToken ct)
    {
        // A target already in the past returns at once, so late warning points fire immediately
        // instead of throwing.
        var delay = when - DateTimeOffset.UtcNow;
        return delay > TimeSpan.Zero ? Task.Delay(delay, ct) : Task.CompletedTask;
    }

    /// <summary>
    /// Called from the Exited event and after a stop; whichever comes first reports the exit.
    /// </summary>
    private void HandleExit(OsProcess process)
    {
        var now = DateTimeOffset.UtcNow;
        bool restart = false;
        lock (_gate)
        {
            // A stale or repeated call for a process that is no longer current does nothing.
            if (_process != process)
                return;
            var uptime = now - (_startedAt ?? now);
            _process = null;
            _startedAt = null;
            if (_stopRequested)
            {
                _log.LogInformation("Server stopped (exit code {ExitCode})", process.ExitCode);
                _bus.Publish(new ServerStopped(now, process.ExitCode));
                return;
            }

            _log.LogWarning("Server exited unexpectedly (exit code {ExitCode})", process.ExitCode);
            _bus.Publish(new ServerCrashed(now, process.ExitCode, uptime));
            var p = _settings.CurrentValue.Process;
            if (!p.AutoRestartOnCrash)
                return;
            var window = TimeSpan.FromSeconds(p.CrashloopWindowSeconds);
            // Example: with a 300-second window and a limit of 3, crashes at 0, 60 and 120 s each
            // restart, and a fourth at 180 s finds three entries and reports a crash loop of 4.
            _crashTimes.RemoveAll(t => now - t > window);
            if (_crashTimes.Count >= p.CrashloopMaxRestarts)
            {
                _log.LogError("Crash loop: {Count} crashes within {Window}; not restarting", _crashTimes.Count + 1, window);
                _bus.Publish(new ServerCrashloop(now, _crashTimes.Count + 1, window));
            }
            else
            {
                restart = true;
            }
            // The current crash is recorded even when no restart follows, so it counts toward
            // later windows.
            _crashTimes.Add(now);
        }
        if (restart)
        {
            // Started after the lock is released and off the Exited thread; the null countdown
            // makes the restart immediate.
            _ = Task.Run(async () =>
            {
                try
                {
                    await RestartServerAsync(RestartReason.Crash, null, null).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Nothing awaits this task, so a failure is only logged.
                    _log.LogError(ex, "Automatic restart after a crash failed");
                }
            });
        }
    }
}
