/*
 * Polls the game server over RCON on a timer and turns the answers into bus events. Each round
 * sends info and showplayers one after the other; the info text becomes ServerInfoUpdated, and the
 * account ids from showplayers are compared with the set held in _online. The first successful
 * round only records who is there, and later rounds publish joins, leaves, count changes and
 * threshold crossings. If either command fails, the round publishes nothing and leaves _online as
 * it was.
 */
using Microsoft.Extensions.Options;
using WindroseServerManager.Core;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Core.Events;
using WindroseServerManager.Rcon;

namespace WindroseServerManager.Web.Infrastructure;

/// <summary>
/// Status and player poller: every <c>Rcon.PollIntervalSeconds</c> it reads <c>info</c> and
/// <c>showplayers</c> over RCON and publishes server info, joins, leaves and player-count changes on
/// the bus. A failed poll changes nothing; the client has already published the failure.
/// </summary>
internal sealed class WindroseManagerWorker : BackgroundService
{
    private readonly IRconClient _rcon;
    private readonly IEventBus _bus;
    private readonly IPlayerNameLookup _names;
    private readonly IOptionsMonitor<AppSettings> _settings;
    private readonly ILogger<WindroseManagerWorker> _log;
    /// <summary>
    /// Account id → join time (baseline time for players already online). Null until the first
    /// successful poll.
    /// </summary>
    private Dictionary<string, DateTimeOffset>? _online;

    public WindroseManagerWorker(
        IRconClient rcon,
        IEventBus bus,
        IPlayerNameLookup names,
        IOptionsMonitor<AppSettings> settings,
        ILogger<WindroseManagerWorker> log)
    {
        _rcon = rcon;
        _bus = bus;
        _names = names;
        _settings = settings;
        _log = log;
    }

    /// <summary>
    /// The first poll runs at once, and the interval is reread each round, so a changed setting
    /// applies from the next wait.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await PollOnceAsync(stoppingToken);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_settings.CurrentValue.Rcon.PollIntervalSeconds), stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Stopping during a poll makes PollOnceAsync return quietly; the delay then throws
                // and the loop ends here.
                break;
            }
        }
    }

    internal async Task PollOnceAsync(CancellationToken ct)
    {
        string info;
        ShowPlayersParser.Result players;
        try
        {
            info = await _rcon.ExecuteAsync("info", ct);
            // Both answers are needed before anything is published, so a failed showplayers also
            // suppresses the info event of that round.
            players = ShowPlayersParser.Parse(await _rcon.ExecuteAsync("showplayers", ct));
        }
        catch (Exception ex)
        {
            _log.LogDebug("Status poll failed: {Reason}", ex.Message);
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Published before the header check, so server info still goes out when the player list is
        // unusable.
        PublishInfo(info, now);

        // Without the header the answer is not a player list (an error text, say), so nobody is
        // taken to have left.
        if (players.HeaderCount is null)
        {
            _log.LogWarning("showplayers answer has no player header; ignored");
            return;
        }

        // Case-insensitive like _online, so ids differing only in case count as one player.
        HashSet<string> ids = new(players.AccountIds, StringComparer.OrdinalIgnoreCase);
        // On the first successful round players are taken as already online: no PlayerJoined and
        // no count change, and their session time runs from now rather than from their real join.
        if (_online is null)
        {
            _online = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
            foreach (string id in ids)
            {
                _online[id] = now;
                _names.RecordSighting(id, now);
                _bus.Publish(new PlayerObservedAtBaseline(now, id, _names.GetDisplayName(id)));
            }
            return;
        }

        int before = _online.Count;
        foreach (string id in ids.Where(id => !_online.ContainsKey(id)))
        {
            _online[id] = now;
            _names.RecordSighting(id, now);
            _bus.Publish(new PlayerJoined(now, id, null, _names.GetDisplayName(id)));
        }
        // Keys are copied with ToList because the loop removes entries from _online.
        foreach (string id in _online.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            // A poll cannot see why someone left, hence the reason Unknown; the duration is now
            // minus the recorded join time.
            _bus.Publish(new PlayerLeft(now, id, now - _online[id], DisconnectReason.Unknown, _names.GetDisplayName(id)));
            _online.Remove(id);
        }

        int after = _online.Count;
        // Equal counts publish nothing more, even when one player left and another joined in the
        // same interval; those joins and leaves are already published above.
        if (after == before)
        {
            return;
        }
        _bus.Publish(new PlayerCountChanged(now, before, after));
        foreach (int threshold in _settings.CurrentValue.Rcon.Thresholds)
        {
            // One event per threshold crossed, so a jump can cross several. Example with threshold
            // 5: 4 to 6 is Up, 5 to 3 is Down, 5 to 7 is nothing.
            if (before < threshold && after >= threshold)
            {
                _bus.Publish(new PlayerCountThresholdCrossed(now, threshold, PlayerCountDirection.Up));
            }
            else if (before >= threshold && after < threshold)
            {
                _bus.Publish(new PlayerCountThresholdCrossed(now, threshold, PlayerCountDirection.Down));
            }
        }
    }

    /// <summary>
    /// Reads the <c>Key: value</c> lines of the <c>info</c> answer; a count it lacks is -1.
    /// </summary>
    private void PublishInfo(string info, DateTimeOffset now)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in info.Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                // Splits at the first colon, so a value keeps any later colons; Trim also drops a
                // trailing carriage return, and a repeated key keeps its last value.
                values[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        int count = -1, max = -1;
        if (values.TryGetValue("Players", out string? players))
        {
            string[] parts = players.Split('/');
            // TryParse leaves 0 on failure, hence the reset. "3/10" gives 3 and 10, "3" gives 3
            // and -1, and "x/10" gives -1 and 10.
            if (!int.TryParse(parts[0].Trim(), out count)) count = -1;
            if (parts.Length < 2 || !int.TryParse(parts[1].Trim(), out max)) max = -1;
        }
        // Keys missing from the answer are sent as empty strings.
        _bus.Publish(new ServerInfoUpdated(
            now,
            values.GetValueOrDefault("Server Name", ""),
            values.GetValueOrDefault("Invite Code", ""),
            values.GetValueOrDefault("Version", ""),
            count,
            max));
    }
}
