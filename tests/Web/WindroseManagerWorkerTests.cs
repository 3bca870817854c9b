/*
 * Tests WindroseManagerWorker one poll at a time through PollOnceAsync, with a scripted RCON
 * client, a real InMemoryEventBus and a PlayerNameStore file in a temp directory. FakeRcon answers
 * the info and showplayers commands with text that Online builds, so each test sets who is online,
 * polls, and reads back the events the bus retained. The first poll only records a baseline; later
 * polls compare the online list with the previous one to publish joins, leaves, count changes and
 * threshold crossings. The trackers and the profile store are checked against the same polls,
 * including failed and unreadable answers.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Core.Events;
using WindroseServerManager.Rcon;
using WindroseServerManager.Web.Infrastructure;

namespace WindroseServerManager.Web.Tests;

public sealed class WindroseManagerWorkerTests : IDisposable
{
    /// <summary>
    /// Three fixed account ids in the 32-character hex form that the player list carries.
    /// </summary>
    private const string A = "0123456789ABCDEF0123456789ABCDEF";
    private const string B = "FEDCBA9876543210FEDCBA9876543210";
    private const string C = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";

    private readonly string _dir = Directory.CreateTempSubdirectory("wsm-worker-").FullName;
    private readonly FakeRcon _rcon = new();
    private readonly InMemoryEventBus _bus = new(NullLogger<InMemoryEventBus>.Instance);
    private readonly PlayerNameStore _names;
    /// <summary>
    /// Thresholds 2 and 3 are the player counts whose crossings the threshold test expects, in both
    /// directions.
    /// </summary>
    private readonly AppSettings _settings = new() { Rcon = { Thresholds = { 2, 3 } } };
    private readonly WindroseManagerWorker _worker;

    public WindroseManagerWorkerTests()
    {
        _names = new PlayerNameStore(Path.Combine(_dir, "player-names.json"));
        // Monitor returns the same settings object on every read and never reports a change.
        _worker = new WindroseManagerWorker(_rcon, _bus, _names, new Monitor(_settings), NullLogger<WindroseManagerWorker>.Instance);
    }

    [Fact]
    public async Task First_poll_publishes_server_info_and_a_baseline_and_creates_profiles()
    {
        // B is listed in lower case yet expected back in upper case, so the worker normalises ids.
        _rcon.Online(A, B.ToLowerInvariant());

        await _worker.PollOnceAsync(default);

        var events = _bus.RecentEvents();
        // The event's own timestamp is reused so record equality ignores time; 2 and 8 come from
        // the "Players: 2/8" line.
        Assert.Equal(new ServerInfoUpdated(events[0].Timestamp, "Demo", "INV-1", "1.2", 2, 8), events[0]);
        Assert.Equal(new[] { A, B }, events.OfType<PlayerObservedAtBaseline>().Select(e => e.AccountId));
        Assert.DoesNotContain(events, e => e is PlayerJoined or PlayerCountChanged or PlayerCountThresholdCrossed);
        Assert.Equal(new[] { A, B }, _names.Snapshot().Select(p => p.AccountId).Order());
    }

    [Fact]
    public async Task Later_polls_publish_joins_and_leaves_with_names_and_new_profiles()
    {
        _rcon.Online(A, B);
        await _worker.PollOnceAsync(default);
        // A is named before leaving so its PlayerLeft event carries the name.
        _names.Label(A, "Anne", "");

        // A leaves, B stays and C joins; the count stays at 2, so no PlayerCountChanged is
        // expected.
        _rcon.Online(B, C);
        await _worker.PollOnceAsync(default);

        var joined = Assert.Single(_bus.RecentEvents().OfType<PlayerJoined>());
        Assert.Equal(C, joined.AccountId);
        Assert.NotNull(_names.GetProfile(C));
        var left = Assert.Single(_bus.RecentEvents().OfType<PlayerLeft>());
        Assert.Equal((A, "Anne", DisconnectReason.Unknown), (left.AccountId, left.DisplayName, left.DisconnectReason));
        Assert.True(left.SessionDuration >= TimeSpan.Zero);
        Assert.DoesNotContain(_bus.RecentEvents(), e => e is PlayerCountChanged);
    }

    [Fact]
    public async Task Count_changes_cross_each_threshold_up_and_down()
    {
        _rcon.Online(A);
        await _worker.PollOnceAsync(default);

        // Going from 1 to 3 crosses 2 and then 3 upward; going from 3 to 0 crosses 2 and then 3
        // downward.
        _rcon.Online(A, B, C);
        await _worker.PollOnceAsync(default);
        _rcon.Online();
        await _worker.PollOnceAsync(default);

        var events = _bus.RecentEvents();
        Assert.Equal(new[] { (1, 3), (3, 0) }, events.OfType<PlayerCountChanged>().Select(e => (e.From, e.To)));
        Assert.Equal(
            new[] { (2, PlayerCountDirection.Up), (3, PlayerCountDirection.Up), (2, PlayerCountDirection.Down), (3, PlayerCountDirection.Down) },
            events.OfType<PlayerCountThresholdCrossed>().Select(e => (e.Threshold, e.Direction)));
    }

    [Fact]
    public async Task A_failed_or_unreadable_poll_changes_nothing()
    {
        _rcon.Online(A);
        await _worker.PollOnceAsync(default);
        int before = _bus.RecentEvents().Count;

        _rcon.Fail = true;
        // A poll whose RCON call throws publishes nothing, not even ServerInfoUpdated.
        await _worker.PollOnceAsync(default);
        Assert.Equal(before, _bus.RecentEvents().Count);

        _rcon.Fail = false;
        // An info answer without a Players line and a showplayers error still give a
        // ServerInfoUpdated, with -1 standing for both unknown counts.
        _rcon.Info = "Server Name: Demo";
        _rcon.Players = "Unknown command 'showplayers'.";
        await _worker.PollOnceAsync(default);
        var info = Assert.IsType<ServerInfoUpdated>(_bus.RecentEvents()[^1]);
        Assert.Equal((-1, -1), (info.PlayerCount, info.MaxPlayerCount));

        // With A back online, no join or leave appears, so the unreadable poll left the known
        // online list as it was.
        _rcon.Online(A);
        await _worker.PollOnceAsync(default);
        Assert.DoesNotContain(_bus.RecentEvents(), e => e is PlayerLeft or PlayerJoined or PlayerCountChanged);
    }

    [Fact]
    public async Task The_dashboard_status_and_the_online_list_follow_the_polls()
    {
        using var status = new ServerStatusTracker(_bus);
        _rcon.Online(A);
        await _worker.PollOnceAsync(default);
        // Built late, the list replays what the bus retained.
        using var online = new PlayerListTracker(_bus);
        _rcon.Online(B);
        await _worker.PollOnceAsync(default);
        // An answer without the counts keeps the last known ones.
        _rcon.Info = "Server Name: Demo";
        await _worker.PollOnceAsync(default);

        // The count 1 comes from the poll with B alone; the poll whose answer lacked the counts
        // did not replace it.
        Assert.Equal(("Demo", 1, 8), (status.ServerName, status.PlayerCount, status.MaxPlayerCount));
        Assert.Equal(new[] { B }, online.Snapshot().Select(p => p.AccountId));
        _bus.Publish(new RconConnected(DateTimeOffset.UtcNow, "x"));
        _bus.Publish(new RconAuthFailed(DateTimeOffset.UtcNow, "x"));
        // RconAuthFailed coming after RconConnected leaves the status disconnected.
        Assert.False(status.RconConnected);
    }

    [Fact]
    public async Task An_unreadable_profiles_file_is_set_aside_before_the_next_poll_saves()
    {
        var path = Path.Combine(_dir, "profiles.json");
        // Truncated JSON that the store cannot parse.
        File.WriteAllText(path, "[{\"AccountId\": ");
        var worker = new WindroseManagerWorker(_rcon, _bus, new PlayerNameStore(path), new Monitor(_settings), NullLogger<WindroseManagerWorker>.Instance);
        _rcon.Online(A);

        await worker.PollOnceAsync(default);

        // The unreadable file is moved aside unchanged to .corrupt, and the next save writes a
        // fresh file holding only A.
        Assert.Equal("[{\"AccountId\": ", File.ReadAllText(path + ".corrupt"));
        Assert.Equal(A, new PlayerNameStore(path).Snapshot().Single().AccountId);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private sealed class FakeRcon : IRconClient
    {
        public bool Fail;
        public string Info = "";
        public string Players = "";

        public void Online(params string[] ids)
        {
            // Builds both answers from the ids, e.g. Online(A) gives "Players: 1/8" and a list
            // line "1. " followed by A.
            Info = $"Server Name: Demo\nInvite Code: INV-1\nVersion: 1.2\nPlayers: {ids.Length}/8\n";
            Players = $"Players online: {ids.Length}\nCurrent Players:\n" + string.Concat(ids.Select((id, i) => $"{i + 1}. {id}\n"));
        }

        /// <summary>
        /// A command other than info or showplayers throws, so an unplanned call fails the test.
        /// </summary>
        public Task<string> ExecuteAsync(string command, CancellationToken ct = default) =>
            Fail ? Task.FromException<string>(new IOException("connection refused"))
                : Task.FromResult(command == "info" ? Info : command == "showplayers" ? Players : throw new NotSupportedException(command));
    }

    /// <summary>
    /// Serves a fixed AppSettings in place of the options system.
    /// </summary>
    private sealed class Monitor(AppSettings value) : IOptionsMonitor<AppSettings>
    {
        public AppSettings CurrentValue => value;
        public AppSettings Get(string? name) => value;
        public IDisposable? OnChange(Action<AppSettings, string?> listener) => null;
    }
}
