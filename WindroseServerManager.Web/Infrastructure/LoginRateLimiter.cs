using System.Collections.Concurrent;

namespace WindroseServerManager.Web.Infrastructure;

/// <summary>
/// Simple in-memory per-client-IP failed-attempt counter for the login endpoint. After
/// <see cref="Settings.MaxFailuresPerWindow"/> failures within <see cref="Settings.Window"/>, the IP
/// is locked out for <see cref="Settings.LockoutDuration"/>. A successful sign-in (the caller then
/// calls <see cref="RecordSuccess"/>) wipes the record so a legit admin who happened to typo a few
/// times isn't stuck for longer than the backoff window.
///
/// <para>
/// State is process-local - a restart clears it, and a distributed deploy would want a shared
/// store - but for a single-operator server host this closes the 100-guesses-a-second hole
/// without adding a Redis dependency.
/// </para>
/// </summary>
public sealed class LoginRateLimiter
{
    public sealed record Settings(int MaxFailuresPerWindow, TimeSpan Window, TimeSpan LockoutDuration);

    /// <summary>
    /// Keys compare case-insensitively, so address strings that differ only in letter case share
    /// one record.
    /// </summary>
    private readonly ConcurrentDictionary<string, IpState> _state = new(StringComparer.OrdinalIgnoreCase);
    private readonly Settings _s;

    public LoginRateLimiter() : this(DefaultSettings) { }

    public LoginRateLimiter(Settings s) => _s = s;

    /// <summary>True if the IP has exhausted its failure budget and is currently locked out.</summary>
    public bool IsLockedOut(string ip)
    {
        // An empty address is never tracked or locked out.
        if (string.IsNullOrEmpty(ip)) return false;
        if (!_state.TryGetValue(ip, out var state)) return false;
        // An expired lockout stays stored but no longer counts; RecordFailure recalculates it on
        // the next failure.
        return state.LockoutUntil is { } until && DateTimeOffset.UtcNow < until;
    }

    /// <summary>
    /// Register a failed sign-in. Returns the current failure count in the rolling window so the
    /// caller can decide whether to lock out.
    /// </summary>
    public int RecordFailure(string ip)
    {
        if (string.IsNullOrEmpty(ip)) return 0;
        var now = DateTimeOffset.UtcNow;
        // The List inside IpState is not thread-safe, so concurrent failures from one address
        // take turns on it.
        var state = _state.GetOrAdd(ip, _ => new IpState());
        lock (state)
        {
            state.Failures.Add(now);

            // Prune attempts outside the window, then re-check the lockout budget and extend the
            // lockout if the window is still saturated.
            var cutoff = now - _s.Window;
            state.Failures.RemoveAll(t => t < cutoff);
            // With defaults, the fifth failure within 15 minutes sets LockoutUntil to now plus 15
            // minutes; every further failure while the window holds five or more pushes it forward
            // again.
            if (state.Failures.Count >= _s.MaxFailuresPerWindow)
                state.LockoutUntil = now + _s.LockoutDuration;
            return state.Failures.Count;
        }
    }

    /// <summary>Forget any failures for an IP that just signed in successfully.</summary>
    public void RecordSuccess(string ip)
    {
        if (string.IsNullOrEmpty(ip)) return;
        // Clears both the failure history and any active lockout.
        _state.TryRemove(ip, out _);
    }

    /// <summary>
    /// How long until the lockout expires for this IP, if it's locked out right now. Returns null
    /// when the caller isn't currently rate-limited - useful for the 429 response's Retry-After.
    /// </summary>
    public TimeSpan? LockoutRemaining(string ip)
    {
        // Unlike the other methods, a null address is not screened out here and goes straight to
        // the dictionary lookup.
        if (!_state.TryGetValue(ip, out var state)) return null;
        if (state.LockoutUntil is not { } until) return null;
        var remaining = until - DateTimeOffset.UtcNow;
        // A lockout that has already passed reports null rather than a zero or negative span.
        return remaining > TimeSpan.Zero ? remaining : null;
    }

    // 5 failed attempts per 15 min IP window, 15 min lockout.
    private static readonly Settings DefaultSettings = new(
        MaxFailuresPerWindow: 5,
        Window: TimeSpan.FromMinutes(15),
        LockoutDuration: TimeSpan.FromMinutes(15));

    private sealed class IpState
    {
        public List<DateTimeOffset> Failures { get; init; } = new();
        public DateTimeOffset? LockoutUntil { get; set; }
    }
}
