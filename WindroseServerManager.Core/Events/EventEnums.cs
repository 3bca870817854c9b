namespace WindroseServerManager.Core.Events;

public enum PlayerCountDirection
{
    Up,
    Down
}

public enum RestartReason
{
    Scheduled,
    Crash,
    Manual,
    PakChange,
    Empty
}

/// <summary>
/// Gives the reason a pending restart was not carried out.
/// </summary>
public enum RestartAbortReason
{
    PlayersOnline,
    RecentlyRestarted,
    Manual
}

/// <summary>
/// Gives the reason a scheduled task did not run at its time.
/// </summary>
public enum ScheduledTaskMissReason
{
    ServerDown,
    Overlap
}

/// <summary>
/// Which well-known file a config change refers to.
/// </summary>
public enum ConfigFileKind
{
    SettingsIni,
    ServerDescription,
    BanList
}
