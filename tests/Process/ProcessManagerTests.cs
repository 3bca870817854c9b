using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Core.Events;

namespace WindroseServerManager.Process.Tests;

public sealed class ProcessManagerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("wsm-proc-").FullName;
    private readonly RecordingBus _bus = new();
    private readonly AppSettings _settings = new();
    private readonly ProcessManager _pm;

    public ProcessManagerTests()
    {
        _settings.ServerInstall.InstallRoot = _root;
        _pm = new ProcessManager(_bus, new Monitor(_settings), NullLogger<ProcessManager>.Instance);
    }

    public void Dispose()
    {
        _settings.Process.AutoRestartOnCrash = false;
        if (_pm.IsRunning)
            _pm.StopServerAsync().Wait();
        Directory.Delete(_root, true);
    }

    private void WriteLauncher(string body)
    {
        var path = Path.Combine(_root, "WindroseServer.exe");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public async Task Start_runs_the_launcher_in_InstallRoot_and_stop_ends_it()
    {
        WriteLauncher("echo \"$@\" > args.txt\nexec sleep 60");
        _settings.Process.Arguments = "-log -port 7777";

        await _pm.StartServerAsync();

        Assert.True(_pm.IsRunning);
        var started = Assert.Single(_bus.Of<ServerStarted>());
        Assert.Equal(_pm.ManagedPid, started.Pid);
        await Until(() => File.Exists(Path.Combine(_root, "args.txt")));
        Assert.Equal("-log -port 7777", File.ReadAllText(Path.Combine(_root, "args.txt")).Trim());
        await Assert.ThrowsAsync<InvalidOperationException>(_pm.StartServerAsync);

        await _pm.StopServerAsync();

        Assert.False(_pm.IsRunning);
        Assert.Null(_pm.ManagedPid);
        Assert.Single(_bus.Of<ServerStopped>());
        Assert.Empty(_bus.Of<ServerCrashed>());
    }

    [Fact]
    public async Task Start_without_the_launcher_publishes_ServerStartFailed_and_throws()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(_pm.StartServerAsync);

        Assert.Contains("WindroseServer.exe", ex.Message);
        Assert.Equal(ex.Message, Assert.Single(_bus.Of<ServerStartFailed>()).Reason);
        Assert.False(_pm.IsRunning);
    }

    [Fact]
    public async Task Cancelled_countdown_restart_aborts_and_leaves_the_server_running()
    {
        WriteLauncher("exec sleep 60");
        await _pm.StartServerAsync();
        var pid = _pm.ManagedPid;

        var restart = _pm.RestartServerAsync(RestartReason.Scheduled, "mods", TimeSpan.FromSeconds(11));
        var tick = await _bus.WaitFor<RestartCountdown>();
        Assert.True(_pm.RestartPending);
        Assert.NotNull(_pm.RestartScheduledFor);
        _pm.CancelPendingRestart();
        await restart.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(TimeSpan.FromSeconds(10), tick.Remaining);
        Assert.Equal(RestartReason.Scheduled, Assert.Single(_bus.Of<RestartScheduled>()).Reason);
        var aborted = Assert.Single(_bus.Of<RestartAborted>());
        Assert.Equal((RestartAbortReason.Manual, RestartReason.Scheduled), (aborted.Reason, aborted.OriginalReason));
        Assert.Empty(_bus.Of<RestartTriggered>());
        Assert.False(_pm.RestartPending);
        Assert.Equal(pid, _pm.ManagedPid);
    }

    [Fact]
    public async Task Crashes_are_restarted_until_the_crashloop_limit()
    {
        WriteLauncher("sleep 0.3\nexit 3");
        _settings.Process.CrashloopMaxRestarts = 2;
        _settings.Process.CrashloopWindowSeconds = 60;

        await _pm.StartServerAsync();
        var loop = await _bus.WaitFor<ServerCrashloop>();
        await Task.Delay(500);

        Assert.Equal(3, loop.CrashCount);
        Assert.All(_bus.Of<ServerCrashed>(), c => Assert.Equal(3, c.ExitCode));
        Assert.Equal(3, _bus.Of<ServerCrashed>().Count);
        Assert.Equal(3, _bus.Of<ServerStarted>().Count);
        Assert.All(_bus.Of<RestartTriggered>(), t => Assert.Equal(RestartReason.Crash, t.Reason));
        Assert.Equal(2, _bus.Of<RestartCompleted>().Count);
        Assert.False(_pm.IsRunning);
    }

    private sealed class Monitor(AppSettings value) : IOptionsMonitor<AppSettings>
    {
        public AppSettings CurrentValue => value;
        public AppSettings Get(string? name) => value;
        public IDisposable? OnChange(Action<AppSettings, string?> listener) => null;
    }

    private sealed class RecordingBus : IEventBus
    {
        private readonly List<ServerEvent> _events = new();

        public void Publish(ServerEvent evt) { lock (_events) _events.Add(evt); }
        public IDisposable Subscribe(Action<ServerEvent> handler) => throw new NotSupportedException();
        public IReadOnlyList<ServerEvent> RecentEvents() { lock (_events) return _events.ToList(); }
        public List<T> Of<T>() => RecentEvents().OfType<T>().ToList();

        public async Task<T> WaitFor<T>()
        {
            await Until(() => Of<T>().Count > 0);
            return Of<T>()[0];
        }
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition(), "condition not met within 5 s");
    }
}
