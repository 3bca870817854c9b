namespace WindroseServerManager.Core.Events;

/// <summary>
/// RecentEvents lets a subscriber that joins late see events published before it subscribed.
/// </summary>
public interface IEventBus
{
    /// <summary>
    /// Deliver an event to all current subscribers.
    /// </summary>
    void Publish(ServerEvent evt);

    /// <summary>Subscribe a handler. Dispose the returned handle to unsubscribe.</summary>
    IDisposable Subscribe(Action<ServerEvent> handler);

    /// <summary>
    /// Snapshot of the most recent events.
    /// </summary>
    IReadOnlyList<ServerEvent> RecentEvents();
}

public enum DisconnectReason { Unknown, Clean, Timeout, Kicked, Banned }
