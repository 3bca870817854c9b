using Microsoft.AspNetCore.Http;
using WindroseServerManager.Core.Events;

namespace WindroseServerManager.Web.Infrastructure;

/// <summary>
/// Records which authenticated admin performed a mutating action. Pulls the caller from the current
/// <see cref="HttpContext"/> (populated by the cookie auth handler) and publishes an
/// <see cref="AdminActionPerformed"/> event - which includes `tick-all` drive-by kicks AND
/// manual `announce` / `wsm restart` triggers from the web UI.
/// </summary>
public sealed class AdminActionLog
{
    private readonly IEventBus _bus;
    private readonly IHttpContextAccessor _http;

    public AdminActionLog(IEventBus bus, IHttpContextAccessor http)
    {
        _bus = bus;
        _http = http;
    }

    /// <summary>
    /// Publish an <see cref="AdminActionPerformed"/> attributed to the current HTTP caller.
    /// <paramref name="action"/> is a short machine-readable verb ("kick", "announce", "restart", ...).
    /// <paramref name="target"/> is who/what it applied to (account id, player name, or empty for global ops).
    /// </summary>
    public void Log(string action, string? target = null, string? detail = null)
    {
        // With no current request or no authenticated name, the action is still published and
        // attributed to "anonymous" rather than dropped.
        var name = _http.HttpContext?.User?.Identity?.Name;
        if (string.IsNullOrEmpty(name)) name = "anonymous";
        // Timestamp is taken in UTC at publish time, not when the action began.
        _bus.Publish(new AdminActionPerformed(DateTimeOffset.UtcNow, name, action, target, detail));
    }
}
