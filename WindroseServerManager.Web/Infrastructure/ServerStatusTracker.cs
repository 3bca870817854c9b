using WindroseServerManager.Core;
using WindroseServerManager.Core.Events;

namespace WindroseServerManager.Web.Infrastructure;

/// <summary>
/// Singleton bus subscriber deriving the live server status: RCON
/// connected/last-connected, last successful poll, and the latest
/// ServerName/InviteCode/Version and player counts. Seeded from the bus
/// history so the first subscriber sees the state that predates it.
/// </summary>
internal sealed class ServerStatusTracker : IServerStatus, IDisposable
{
    private readonly IDisposable _subscription;
    private readonly object _gate = new();

    public bool RconConnected { get; private set; }
    public DateTimeOffset? LastRconConnectedAt { get; private set; }
    public DateTimeOffset? LastSuccessfulPollAt { get; private set; }
    public string? ServerName { get; private set; }
    public string? InviteCode { get; private set; }
    public string? Version { get; private set; }

    /// <summary>The game's player count; <c>null</c> until first reported.</summary>
    public int? PlayerCount { get; private set; }

    /// <summary>The game's player cap; <c>null</c> until known.</summary>
    public int? MaxPlayerCount { get; private set; }

    public DateTimeOffset ManagerStartedAt { get; }

    public ServerStatusTracker(IEventBus bus)
    {
        ManagerStartedAt = DateTimeOffset.UtcNow;
        // Subscribing before replaying history means no event published in between is missed, and
        // the lock holds those back until the replay has put the earlier state in place.
        lock (_gate)
        {
            _subscription = bus.Subscribe(HandleEvent);
            foreach (ServerEvent evt in bus.RecentEvents())
                HandleEvent(evt);
        }
    }

    private void HandleEvent(ServerEvent evt)
    {
        lock (_gate)
        switch (evt)
        {
            case RconConnected c:
                RconConnected = true;
                LastRconConnectedAt = c.Timestamp;
                break;
            case RconReconnected r:
                RconConnected = true;
                LastRconConnectedAt = r.Timestamp;
                break;
            case RconConnectionLost:
            // A failed login counts as disconnected, but LastRconConnectedAt keeps the time of the
            // last success.
            case RconAuthFailed:
                RconConnected = false;
                break;
            case ServerInfoUpdated u:
                LastSuccessfulPollAt = u.Timestamp;
                // Empty values from a poll keep the previous name, invite code and version instead
                // of blanking them.
                ServerName = string.IsNullOrEmpty(u.ServerName) ? ServerName : u.ServerName;
                InviteCode = string.IsNullOrEmpty(u.InviteCode) ? InviteCode : u.InviteCode;
                Version = string.IsNullOrEmpty(u.Version) ? Version : u.Version;
                // Negative counts mean the value was not reported, so the last known count stays
                // in place.
                if (u.PlayerCount >= 0) PlayerCount = u.PlayerCount;
                if (u.MaxPlayerCount >= 0) MaxPlayerCount = u.MaxPlayerCount;
                break;
        }
    }

    public void Dispose() => _subscription.Dispose();
}
