using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using WindroseServerManager.Core;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Core.Events;
using WindroseServerManager.Process;
using WindroseServerManager.Web.Infrastructure;

namespace WindroseServerManager.Web.Components.Pages;

public partial class Home : IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Inject] private IEnumerable<IHostedService> HostedServices { get; set; } = null!;

    [Inject] private IOptions<AppSettings> SettingsOpt { get; set; } = null!;

    /// <summary>
    /// Each start, stop, restart or cancel action is logged here before the supervisor call runs,
    /// so the entry exists even if the call then fails; stop and immediate restart log only after
    /// the user confirms.
    /// </summary>
    [Inject] private AdminActionLog Audit { get; set; } = null!;

    [Inject] private IProcessSupervisor Supervisor { get; set; } = null!;

    [Inject] private IServerStatus Status { get; set; } = null!;

    [Inject] private IEventBus Bus { get; set; } = null!;

    /// <summary>
    /// Newest events sit at the head and the list holds at most MaxOnPage entries; it is changed
    /// only in OnInitialized and inside InvokeAsync, so all changes run on the renderer's context.
    /// </summary>
    private readonly LinkedList<ServerEvent> _recent = new();
    private const int MaxOnPage = 50;

    private AppSettings Settings => SettingsOpt.Value;

    private string _busyMessage = "";
    private string _lastActionResult = "";
    private string _restartReason = "";
    /// <summary>
    /// Zero or a negative value means restart immediately, behind a confirmation prompt; a positive
    /// value schedules a delayed restart.
    /// </summary>
    private int _restartDelayMinutes = 0;

    /// <summary>
    /// Holds the bus subscription so Dispose can stop further callbacks once the page is gone.
    /// </summary>
    private IDisposable? _sub;
    private bool _busy;
    private bool _lastActionError;
    private System.Threading.Timer? _autoRefreshTimer;

    // --- Button handlers --------------------------------------------

    private async Task OnStartClicked()
    {
        Audit.Log("server.start");
        await RunSupervisorOp("Starting server...", async () =>
        {
            await Supervisor.StartServerAsync();
        });
    }

    private async Task OnStopClicked()
    {
        var confirmed = await Confirm("Stop the dedicated server now? Connected players will be disconnected.");
        if (!confirmed) return;
        Audit.Log("server.stop");
        await RunSupervisorOp("Stopping server...", async () =>
        {
            await Supervisor.StopServerAsync();
        });
    }

    private async Task OnRestartClicked()
    {
        // A blank or whitespace-only reason is sent to the supervisor as null rather than as an
        // empty string.
        var reason = string.IsNullOrWhiteSpace(_restartReason) ? null : _restartReason;
        // For example, 5 becomes a five-minute TimeSpan, while 0 yields null and the restart
        // happens right away.
        var delay = _restartDelayMinutes > 0
            ? TimeSpan.FromMinutes(_restartDelayMinutes)
            : (TimeSpan?)null;
        // Only an immediate restart asks for confirmation; a delayed one goes ahead without a
        // prompt. An unknown player count is shown as 0.
        if (delay is null)
        {
            var confirmed = await Confirm($"Restart server NOW? {Status.PlayerCount ?? 0} player(s) will be kicked.");
            if (!confirmed) return;
        }
        var msg = delay is null
            ? "Restarting server (10-180s)..."
            : $"Restart in {_restartDelayMinutes}m + boot time...";
        // With no reason and no delay, the detail reads "reason='(none)', delay=0m".
        Audit.Log("server.restart", detail: $"reason='{reason ?? "(none)"}', delay={(delay?.TotalMinutes ?? 0):F0}m");
        await RunSupervisorOp(msg, async () =>
        {
            await Supervisor.RestartServerAsync(RestartReason.Manual, reason, delay);
        });
    }

    /// <summary>
    /// Runs synchronously and leaves the busy state untouched; the message only says cancellation
    /// was requested, since the outcome arrives later as an event.
    /// </summary>
    private void OnCancelRestartClicked()
    {
        Audit.Log("server.restart.cancel");
        Supervisor.CancelPendingRestart();
        _lastActionResult = "Cancellation requested — RestartAborted event will fire when the in-flight delay returns.";
        _lastActionError = false;
    }

    private async Task<bool> Confirm(string message)
    {
        // If the JS confirm call throws, this returns false, so the action does not go ahead
        // without the prompt being shown.
        try { return await JS.InvokeAsync<bool>("confirm", message); }
        catch { return false; }
    }

    /// <summary>
    /// Marks the page busy and re-renders before awaiting, so the busy message shows while the
    /// operation runs. Any exception is turned into the result text and is not rethrown. The
    /// finally block always clears the busy state and renders again.
    /// </summary>
    private async Task RunSupervisorOp(string message, Func<Task> op)
    {
        _busy = true;
        _busyMessage = message;
        _lastActionResult = "";
        _lastActionError = false;
        StateHasChanged();
        try
        {
            await op();
            _lastActionResult = "✓ done — watch the event stream for details";
            _lastActionError = false;
        }
        catch (Exception ex)
        {
            // For example, an InvalidOperationException with message "x" is shown as "✗
            // InvalidOperationException: x".
            _lastActionResult = $"✗ {ex.GetType().Name}: {ex.Message}";
            _lastActionError = true;
        }
        finally
        {
            _busy = false;
            _busyMessage = "";
            StateHasChanged();
        }
    }

    /// <summary>
    /// For example, 90 seconds ago gives "1m ago". A future time yields a negative span, which is
    /// under one second, so it shows "just now".
    /// </summary>
    private static string FormatRelative(DateTimeOffset? t)
    {
        if (t is null) return "never";
        var d = DateTimeOffset.UtcNow - t.Value;
        if (d.TotalSeconds    < 1)   return "just now";
        if (d.TotalMinutes    < 1)   return $"{(int)d.TotalSeconds}s ago";
        if (d.TotalHours      < 1)   return $"{(int)d.TotalMinutes}m ago";
        return $"{(int)d.TotalHours}h ago";
    }

    /// <summary>
    /// For example, 3725 seconds gives "1h 2m" and 90000 seconds gives "1d 1h"; the seconds are
    /// dropped once the span reaches an hour.
    /// </summary>
    private static string FormatDuration(TimeSpan d)
    {
        if (d.TotalSeconds   < 60) return $"{(int)d.TotalSeconds}s";
        if (d.TotalMinutes   < 60) return $"{(int)d.TotalMinutes}m {d.Seconds}s";
        if (d.TotalHours     < 24) return $"{(int)d.TotalHours}h {d.Minutes}m";
        return $"{(int)d.TotalDays}d {d.Hours}h";
    }

    // --- Event bus subscription -------------------------------------

    protected override void OnInitialized()
    {
        // Each backfilled event is pushed to the front, so the last one enumerated ends up first.
        // Trimming after every push keeps at most MaxOnPage entries.
        foreach (var ev in Bus.RecentEvents())
        {
            _recent.AddFirst(ev);
            while (_recent.Count > MaxOnPage)
                _recent.RemoveLast();
        }
        // Subscribing after the backfill means live events are placed ahead of the backfilled
        // ones.
        _sub = Bus.Subscribe(OnEvent);
        // Periodic refresh so uptime + connection-age keep ticking even
        // when no events are firing.
        _autoRefreshTimer = new System.Threading.Timer(_ =>
        {
            // The returned task is discarded because the timer callback cannot await it.
            _ = InvokeAsync(StateHasChanged);
        }, null, dueTime: TimeSpan.FromSeconds(5), period: TimeSpan.FromSeconds(5));
    }

    private void OnEvent(ServerEvent evt)
    {
        // Bus dispatches on an arbitrary thread; InvokeAsync hops back
        // onto the Blazor renderer's sync context before changing the list and re-rendering.
        _ = InvokeAsync(() =>
        {
            _recent.AddFirst(evt);
            while (_recent.Count > MaxOnPage)
                _recent.RemoveLast();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Ends the subscription and stops the timer, so neither can trigger further renders.
    /// </summary>
    public void Dispose()
    {
        _sub?.Dispose();
        _autoRefreshTimer?.Dispose();
    }
}
