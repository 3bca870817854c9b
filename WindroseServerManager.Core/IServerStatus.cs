namespace WindroseServerManager.Core;

/// <summary>
/// Read-only snapshot of the manager's state, exposed for the dashboard.
/// </summary>
public interface IServerStatus
{
    /// <summary>
    /// The two timestamps below stay null until the first successful connect or poll. Comparing
    /// them with the current time shows how stale the data is.
    /// </summary>
    bool RconConnected { get; }
    DateTimeOffset? LastRconConnectedAt { get; }
    DateTimeOffset? LastSuccessfulPollAt { get; }

    /// <summary>Latest server description snapshot. Null before first read.</summary>
    string? ServerName { get; }
    string? InviteCode { get; }
    string? Version { get; }

    /// <summary>Current/Max players reported by the server description.</summary>
    int? PlayerCount { get; }
    /// <summary>
    /// Both counts are null until a description has been read, so check them before computing free
    /// slots.
    /// </summary>
    int? MaxPlayerCount { get; }

    /// <summary>When this manager process started, for uptime display.</summary>
    DateTimeOffset ManagerStartedAt { get; }
}
