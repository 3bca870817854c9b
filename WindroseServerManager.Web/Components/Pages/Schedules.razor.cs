using Cronos;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WindroseServerManager.Scheduling;

namespace WindroseServerManager.Web.Components.Pages;

public partial class Schedules : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private SchedulerService Scheduler { get; set; } = default!;
    [Inject] private ScheduleStore Store { get; set; } = default!;

    // Form state — builder-mode cron parts.
    private string _name = "";
    private string _kind = ScheduleKind.Restart.ToString();
    private string _frequency = "Daily"; // Hourly | Daily | Weekly | Custom
    private int _minute;          // for Hourly/Daily/Weekly
    private int _hour = 4;        // for Daily/Weekly
    private int _dayOfWeek;       // for Weekly (0=Sun..6=Sat)
    private string _customCron = "";
    private string _reason = "";
    private int _countdownMinutes = 5;
    private string _message = "";
    private bool _isError;

    // ---------- Cron builder ----------

    /// <summary>Build the cron expression from the current form state.</summary>
    private string CurrentCron => _frequency switch
    {
        "Hourly"  => $"{Clamp(_minute, 0, 59)} * * * *",
        "Daily"   => $"{Clamp(_minute, 0, 59)} {Clamp(_hour, 0, 23)} * * *",
        "Weekly"  => $"{Clamp(_minute, 0, 59)} {Clamp(_hour, 0, 23)} * * {Clamp(_dayOfWeek, 0, 6)}",
        "Custom"  => _customCron,
        _         => "",
    };

    /// <summary>
    /// Keeps builder fields inside cron ranges even if the number inputs are bypassed, e.g. minute
    /// 75 becomes 59.
    /// </summary>
    private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

    /// <summary>Parse the expression to compute the next fire time. Null = invalid.</summary>
    private static DateTimeOffset? TryNext(string cron)
    {
        if (string.IsNullOrWhiteSpace(cron)) return null;
        try
        {
            CronExpression expr = CronExpression.Parse(cron);
            // Times are matched in the server's local time zone, so "0 4 * * *" fires at 04:00
            // server-local, even across daylight-saving shifts.
            return expr.GetNextOccurrence(DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        }
        catch { return null; }
    }

    /// <summary>
    /// Next occurrence after the first one, for the "Then" preview; the search starts one second
    /// past the first fire so it does not return the same instant again.
    /// </summary>
    private static DateTimeOffset? TrySecondNext(string cron)
    {
        DateTimeOffset? first = TryNext(cron);
        if (first is null) return null;
        try
        {
            CronExpression expr = CronExpression.Parse(cron);
            // Search from just after first, not from first itself, so the next match comes back and
            // not first again.
            return expr.GetNextOccurrence(first.Value.AddSeconds(1), TimeZoneInfo.Local);
        }
        catch { return null; }
    }

    // ---------- Add ----------

    private void OnAdd()
    {
        try
        {
            string cron = CurrentCron;
            // Validate by parsing — throws FormatException on bad input.
            CronExpression.Parse(cron);

            ScheduleKind kind = Enum.Parse<ScheduleKind>(_kind);
            Store.Add(new RestartSchedule
            {
                Name = _name.Trim(),
                Cron = cron,
                Kind = kind,
                Reason = string.IsNullOrWhiteSpace(_reason) ? null : _reason.Trim(),
                CountdownMinutes = kind == ScheduleKind.Restart ? _countdownMinutes : 0,
                Enabled = true,
            });
            // Wake the scheduler so it picks up the new timing now, not at its next poll.
            Scheduler.Wake(); // pick up new schedule instantly
            _message = $"✓ Added '{_name}' ({_kind})";
            _isError = false;
            // Frequency and timing fields are kept so similar schedules can be added quickly.
            _name = ""; _reason = "";
        }
        catch (Exception ex)
        {
            _message = "✗ " + ex.Message;
            _isError = true;
        }
    }

    // ---------- Delete / toggle ----------

    private async Task OnDelete(string id)
    {
        bool confirmed = await TryConfirm("Delete this schedule? It will not fire again.");
        if (!confirmed) return;

        if (Store.Remove(id))
        {
            Scheduler.Wake();
            _message = "✓ Deleted";
            _isError = false;
        }
    }

    private async Task<bool> TryConfirm(string m)
    {
        // If the browser call fails, the answer is taken as declined and nothing is deleted.
        try { return await JS.InvokeAsync<bool>("confirm", m); }
        catch { return false; }
    }

    private void OnToggleEnabled(string id, bool enabled)
    {
        RestartSchedule? sched = Store.Snapshot().FirstOrDefault(s => s.Id == id);
        if (sched is null) return;
        // The snapshot entry is changed in place and then passed to Update to be saved.
        sched.Enabled = enabled;
        Store.Update(sched);
        Scheduler.Wake(); // disabled schedules don't fire
    }
}
