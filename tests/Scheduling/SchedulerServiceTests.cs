/*
 * Runs SchedulerService over a real ScheduleStore file in a per-test temp directory, with
 * recording fakes in place of the process supervisor and the event bus. One test starts the hosted
 * service with an every-minute restart and an every-minute announcement, waits for both to fire,
 * then checks each fired once and that the firing was saved to disk. The other test calls
 * ComputeNext directly to check which schedule is picked as the next one. The fakes only record
 * calls, into concurrent queues, because the service calls them from its own background work while
 * the test thread polls.
 */
using Microsoft.Extensions.Logging.Abstractions;
using WindroseServerManager.Core.Events;
using WindroseServerManager.Process;

namespace WindroseServerManager.Scheduling.Tests;

public sealed class SchedulerServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp directory, so stores from tests running side by side
    /// never share a file; Dispose removes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("wsm-sched-").FullName;
    private readonly RecordingSupervisor _supervisor = new();
    private readonly RecordingBus _bus = new();

    public void Dispose() => Directory.Delete(_dir, true);

    private SchedulerService Service(ScheduleStore store) =>
        new(store, _supervisor, _bus, NullLogger<SchedulerService>.Instance);

    [Fact]
    public async Task At_a_shared_fire_time_a_restart_goes_through_the_supervisor_and_an_announcement_onto_the_bus_once_each()
    {
        var store = new ScheduleStore(Path.Combine(_dir, "schedules.json"));
        var restart = store.Add(new RestartSchedule
        {
            Name = "Nightly", Cron = "* * * * *", Kind = ScheduleKind.Restart, Reason = "maintenance", CountdownMinutes = 5,
        });
        store.Add(new RestartSchedule { Name = "Hello", Cron = "* * * * *", Kind = ScheduleKind.Announcement, Reason = "Reset at noon" });
        // A "* * * * *" schedule fires at the next minute boundary, which can be up to 60 seconds
        // away, so 70 seconds covers one firing; the token bounds the wait loop so a schedule that
        // never fires fails the test instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(70));
        var service = Service(store);
        await service.StartAsync(cts.Token);

        while (!cts.IsCancellationRequested && (_supervisor.Calls.IsEmpty || _bus.Events.IsEmpty))
            await Task.Delay(200);
        // The extra second gives a duplicate firing time to show up before Assert.Single checks
        // each queue.
        await Task.Delay(1000);
        await service.StopAsync(CancellationToken.None);

        var call = Assert.Single(_supervisor.Calls);
        // The restart reaches the supervisor as Manual with "Name: Reason" as its message, e.g.
        // Nightly and maintenance give "Nightly: maintenance", and CountdownMinutes 5 becomes a
        // five-minute countdown.
        Assert.Equal((RestartReason.Manual, "Nightly: maintenance", (TimeSpan?)TimeSpan.FromMinutes(5)), call);
        var announced = Assert.IsType<ScheduledAnnouncementFired>(Assert.Single(_bus.Events));
        Assert.Equal("Reset at noon", announced.Template);
        // A fresh store loaded from the same path shows LastFiredAt was written to the file, not
        // only kept in memory.
        Assert.NotNull(new ScheduleStore(store.FilePath).Snapshot().Single(s => s.Id == restart.Id).LastFiredAt);
    }

    [Fact]
    public void The_next_fire_skips_disabled_and_invalid_schedules_and_takes_the_earliest()
    {
        var store = new ScheduleStore(Path.Combine(_dir, "s.json"));
        store.Add(new RestartSchedule { Name = "broken", Cron = "not a cron" });
        store.Add(new RestartSchedule { Name = "off", Cron = "* * * * *", Enabled = false });
        store.Add(new RestartSchedule { Name = "yearly", Cron = "0 0 1 1 *" });
        store.Add(new RestartSchedule { Name = "hourly", Cron = "0 * * * *" });

        // The unparsable cron and the disabled schedule must be passed over without throwing; of
        // the two left, "0 * * * *" comes within the hour and "0 0 1 1 *" only at the next New
        // Year.
        var (at, schedule) = Service(store).ComputeNext();

        Assert.Equal("hourly", schedule!.Name);
        Assert.True(at > DateTimeOffset.UtcNow && at <= DateTimeOffset.UtcNow.AddHours(1));
    }

    private sealed class RecordingSupervisor : IProcessSupervisor
    {
        /// <summary>
        /// Written from the service's background work and read by the test thread, hence a
        /// concurrent queue.
        /// </summary>
        public readonly System.Collections.Concurrent.ConcurrentQueue<(RestartReason, string?, TimeSpan?)> Calls = new();
        public bool IsRunning => true;
        public int? ManagedPid => null;
        public DateTimeOffset? StartedAt => null;
        public bool RestartPending => false;
        public DateTimeOffset? RestartScheduledFor => null;
        public Task StartServerAsync() => Task.CompletedTask;
        public Task StopServerAsync() => Task.CompletedTask;
        public Task RestartServerAsync(RestartReason reason, string? message, TimeSpan? countdown, CancellationToken ct = default)
        {
            Calls.Enqueue((reason, message, countdown));
            return Task.CompletedTask;
        }
        public void CancelPendingRestart() { }
    }

    private sealed class RecordingBus : IEventBus
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<ServerEvent> Events = new();
        public void Publish(ServerEvent evt) => Events.Enqueue(evt);
        /// <summary>
        /// The service under test is not expected to subscribe; if it did, this would throw.
        /// </summary>
        public IDisposable Subscribe(Action<ServerEvent> handler) => throw new NotSupportedException();
        public IReadOnlyList<ServerEvent> RecentEvents() => Events.ToArray();
    }
}
