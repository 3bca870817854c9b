/*
 * In-process publish/subscribe hub. Publish appends each event to a bounded history, then calls
 * every registered handler synchronously on the publisher's thread. Subscribe returns a token
 * whose disposal unregisters the handler, and RecentEvents hands back a copy of the history.
 */
using System.Collections.Concurrent;
using WindroseServerManager.Core.Events;

namespace WindroseServerManager.Web.Infrastructure;

internal sealed class InMemoryEventBus : IEventBus
{
    // Retain the most recent 200 events so new subscribers (fresh browser tabs) have
    // something to scroll back through without having to wait for the next heartbeat.
    private const int MaxRetained = 200;

    private readonly ConcurrentDictionary<Guid, Action<ServerEvent>> _handlers = new();
    private readonly LinkedList<ServerEvent> _recent = new();
    private readonly object _recentLock = new();
    private readonly ILogger<InMemoryEventBus> _log;

    public InMemoryEventBus(ILogger<InMemoryEventBus> log) => _log = log;

    public void Publish(ServerEvent evt)
    {
        lock (_recentLock)
        {
            // With MaxRetained at 200, the 201st event evicts the oldest, so the history never
            // holds more than 200.
            _recent.AddLast(evt);
            while (_recent.Count > MaxRetained) _recent.RemoveFirst();
        }

        // Handlers run outside the history lock, and one that throws is logged while the rest
        // still run.
        foreach (var (id, handler) in _handlers)
        {
            try { handler(evt); }
            catch (Exception ex)
            {
                _log.LogError(ex, "Event subscriber {SubscriberId} threw on {EventType}", id, evt.GetType().Name);
            }
        }
    }

    public IDisposable Subscribe(Action<ServerEvent> handler)
    {
        // A fresh Guid per call means subscribing the same delegate twice yields two independent
        // entries.
        var id = Guid.NewGuid();
        _handlers[id] = handler;
        return new Subscription(this, id);
    }

    public IReadOnlyList<ServerEvent> RecentEvents()
    {
        lock (_recentLock) return _recent.ToArray();
    }

    private sealed class Subscription : IDisposable
    {
        private readonly InMemoryEventBus _bus;
        private readonly Guid _id;
        public Subscription(InMemoryEventBus bus, Guid id) { _bus = bus; _id = id; }
        public void Dispose() => _bus._handlers.TryRemove(_id, out _);
    }
}
