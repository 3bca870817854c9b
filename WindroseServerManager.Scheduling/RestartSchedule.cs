/*
 * Data record for one persisted schedule: its cron expression, whether it restarts the server or
 * posts an announcement, and when it last fired.
 */
using System;

namespace WindroseServerManager.Scheduling;

public enum ScheduleKind
{
    Restart,
    Announcement,
}

public sealed class RestartSchedule
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Cron { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Defaults to Restart, the enum's zero value.
    /// </summary>
    public ScheduleKind Kind { get; set; }
    public string? Reason { get; set; }
    public int CountdownMinutes { get; set; }
    public DateTimeOffset? LastFiredAt { get; set; }
}
