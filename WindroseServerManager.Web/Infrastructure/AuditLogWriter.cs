using System.Text;
using System.Text.Json;
using WindroseServerManager.Core.Events;

namespace WindroseServerManager.Web.Infrastructure;

/// <summary>
/// Writes one JSON line per <see cref="AdminActionPerformed"/> event to a persistent
/// <c>audit.log</c> so the audit trail survives process restarts and has a forensic record
/// that can't be rotated out by the 200-event <see cref="IEventBus.RecentEvents"/> ring buffer.
/// Every mutating admin action (tick-all, kick/ban/unban, announce, wsm restart) already publishes
/// this event; this subscriber just persists it.
/// </summary>
internal sealed class AuditLogWriter : IDisposable
{
    private readonly object _writeGate = new();
    private readonly string _path;
    private readonly IDisposable _subscription;

    public string FilePath => _path;

    public AuditLogWriter(IEventBus bus, string? path = null)
    {
        // A relative default path resolves against the process working directory, so the file
        // lands under data/ wherever the host is started.
        _path = path ?? Path.Combine("data", "audit.log");
        var dir = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, so directory creation is skipped.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        _subscription = bus.Subscribe(Handle);
    }

    private void Handle(ServerEvent evt)
    {
        // Every event on the bus reaches this handler; everything except admin actions is ignored.
        if (evt is not AdminActionPerformed a) return;
        // Null target or detail is written as JSON null, and each record is a single line so the
        // file can be read line by line.
        var message = JsonSerializer.Serialize(new
        {
            ts = a.Timestamp.ToString("o"),
            by = a.By,
            action = a.Action,
            target = a.Target,
            detail = a.Detail,
        });
        // File appends are cheap individually but still serialize to avoid interleaved
        // bytes when two admin actions race.
        lock (_writeGate)
        {
            // An exception here is caught and logged by the bus, so a failed write loses that one
            // record without stopping other subscribers.
            File.AppendAllText(_path, message + Environment.NewLine, Encoding.UTF8);
        }
    }

    public void Dispose() => _subscription.Dispose();
}
