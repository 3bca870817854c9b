using WindroseServerManager.Core;
using WindroseServerManager.Core.Events;

namespace WindroseServerManager.Web.Infrastructure;

/// <summary>
/// Folds <see cref="IEventBus"/> session events into an in-memory online-roster snapshot.
/// Replays <see cref="IEventBus.RecentEvents()"/> + subscribes to ongoing publishes so a fresh dashboard
/// sees the current roster immediately rather than waiting for the next session-open.
/// </summary>
internal sealed class PlayerListTracker : IPlayerList, IDisposable
{
    private readonly Dictionary<string, PlayerInfo> _players = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private readonly IDisposable _sub;

    public DateTimeOffset? LastUpdatedAt { get; private set; }

    public PlayerListTracker(IEventBus bus)
    {
        // Backfill from the recent-events ring so players who connected before this tracker
        // was created still show up. Subscribing first misses nothing published in between; the
        // lock holds those events back until the backfill is done.
        lock (_gate)
        {
            _sub = bus.Subscribe(Handle);
            foreach (var e in bus.RecentEvents()) Handle(e);
        }
    }

    public IReadOnlyList<PlayerInfo> Snapshot()
    {
        lock (_gate)
        {
            // Ordered by join time so the roster stays stable between snapshots.
            return _players.Values.OrderBy(p => p.JoinedAt).ToArray();
        }
    }

    private void Handle(ServerEvent evt)
    {
        lock (_gate)
        {
            switch (evt)
            {
                case PlayerJoined j:
                    // A repeated join for an account overwrites its entry, resetting the join time
                    // and hostname.
                    _players[j.AccountId] = new PlayerInfo(j.AccountId, j.Timestamp, j.ClientHostname);
                    LastUpdatedAt = j.Timestamp;
                    break;
                case PlayerObservedAtBaseline o:
                    // Seed an entry using the log's first observation time as a best-effort join
                    // stamp, so players whose session-open line scrolled before this process
                    // booted still show up on the dashboard. An existing entry is left as it is.
                    if (!_players.ContainsKey(o.AccountId))
                        _players[o.AccountId] = new PlayerInfo(o.AccountId, o.Timestamp, null);
                    LastUpdatedAt = o.Timestamp;
                    break;
                case PlayerLeft l:
                    // Removing an account that isn't tracked does nothing.
                    _players.Remove(l.AccountId);
                    LastUpdatedAt = l.Timestamp;
                    break;
                case PlayerSessionDataAvailable ds:
                    // Late-resolve the hostname for an already-tracked player, matched by the
                    // account id carried in RemoteAddr.
                    var addr = ds.RemoteAddr;
                    if (addr is null) break;
                    if (!addr.Contains("AccountId=")) break;
                    // The id is taken after the first '=' in the string, so it is correct only
                    // when nothing before AccountId= contains '='.
                    var i = addr.IndexOf('=');
                    // Skips strings whose '=' is the first character or has nothing after it.
                    if (i <= 0 || i >= addr.Length - 1) break;
                    var acct = addr[(i + 1)..].Trim();
                    // Only fills a missing hostname; a known one is never replaced, and unknown
                    // accounts are not added.
                    if (_players.TryGetValue(acct, out var existing) && existing.Hostname is null && ds.ClientHostname is not null)
                        _players[acct] = existing with { Hostname = ds.ClientHostname };
                    break;
            }
        }
    }

    public void Dispose() => _sub.Dispose();
}

/// <summary>
/// Picks up <see cref="PlayerNameObserved"/> events from the log reader and forwards them to the
/// core's <see cref="IPlayerNameLookup.RecordObservedName"/> so dashboard lookups resolve display
/// names for unmapped ids. Also replays recent events on subscribe so names observed before
/// this subscriber started are still recorded.
/// </summary>
internal sealed class PlayerNameObservedSubscriber : IDisposable
{
    private readonly IDisposable _subscription;

    public PlayerNameObservedSubscriber(IEventBus bus, IPlayerNameLookup names)
    {
        // Subscribing before replaying misses no name published in between, though it can record
        // the same name twice.
        _subscription = bus.Subscribe(e => Handle(e, names));
        foreach (var e in bus.RecentEvents()) Handle(e, names);
    }

    private static void Handle(ServerEvent evt, IPlayerNameLookup names)
    {
        if (evt is PlayerNameObserved n) names.RecordObservedName(n.AccountId, n.Name);
    }

    public void Dispose() => _subscription.Dispose();
}
