/*
 * Groups mutable settings into one section class each, collected under AppSettings. Collections
 * start empty, and no property default is null except R5LogPath. Durations are plain ints whose
 * unit is carried in the property name: seconds, minutes or days.
 */
namespace WindroseServerManager.Core.Config;

/// <summary>
/// Root configuration object.
/// Every field has a safe default so a partial (or empty) config is
/// accepted without the app crashing.
/// </summary>
public sealed class AppSettings
{
    public ServerInstallSettings ServerInstall { get; set; } = new();
    public RconSettings Rcon { get; set; } = new();
    public ProcessSettings Process { get; set; } = new();
    public AuthSettings Auth { get; set; } = new();
    public AgentSettings Agent { get; set; } = new();
    public HubSettings Hub { get; set; } = new();
    public List<DiscordChannel> DiscordChannels { get; set; } = new();
    public List<ScheduledTask> Schedules { get; set; } = new();
    public List<EventRoutingRule> Routing { get; set; } = new();
}

public sealed class ServerInstallSettings
{
    public string InstallRoot { get; set; } = "";
    /// <summary>
    /// Unlike InstallRoot, which defaults to an empty string, R5LogPath stays null unless set, so
    /// readers must test it for null rather than for emptiness.
    /// </summary>
    public string? R5LogPath { get; set; }
}

public sealed class RconSettings
{
    /// <summary>
    /// By default RCON targets the local loopback address on port 25575, with an empty password.
    /// </summary>
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 25575;
    public string Password { get; set; } = "";
    public int PollIntervalSeconds { get; set; } = 30;
    public int CommandTimeoutSeconds { get; set; } = 10;
    public int ReconnectBackoffSeconds { get; set; } = 5;
    public List<int> Thresholds { get; set; } = new();
}

public sealed class ProcessSettings
{
    public string Arguments { get; set; } = "";
    public bool AutoRestartOnCrash { get; set; } = true;
    /// <summary>
    /// The defaults are a 300-second window and 3 restarts. MinMinutesBetweenRestarts is in minutes
    /// rather than seconds (30 by default), so the units differ within this class.
    /// </summary>
    public int CrashloopWindowSeconds { get; set; } = 300;
    public int CrashloopMaxRestarts { get; set; } = 3;
    public int MinMinutesBetweenRestarts { get; set; } = 30;
}

public sealed class AgentSettings
{
    public bool Headless { get; set; }
}

/// <summary>
/// Optional connection to a central hub. Disabled by default.
/// </summary>
public sealed class HubSettings
{
    public bool Enabled { get; set; }
    public string Url { get; set; } = "";
    public string AgentToken { get; set; } = "";
    public string AgentName { get; set; } = "";
    /// <summary>
    /// Both backoff bounds are in seconds: 2 at the start and 60 at most by default.
    /// </summary>
    public int InitialReconnectBackoffSeconds { get; set; } = 2;
    public int MaxReconnectBackoffSeconds { get; set; } = 60;
}

public sealed class AuthSettings
{
    public bool Required { get; set; }
    public string Password { get; set; } = "";
    /// <summary>
    /// Counted in days, 7 by default.
    /// </summary>
    public int CookieLifetimeDays { get; set; } = 7;
}

public sealed class DiscordChannel
{
    public string Name { get; set; } = "";
    public string WebhookUrl { get; set; } = "";
}

public sealed class ScheduledTask
{
    public string Name { get; set; } = "";
    public string Cron { get; set; } = "";
    public string Kind { get; set; } = "";
    /// <summary>
    /// Created with the default string comparer, so parameter keys are case-sensitive.
    /// </summary>
    public Dictionary<string, string> Params { get; set; } = new();
}

public sealed class EventRoutingRule
{
    public string EventType { get; set; } = "";
    public List<string> Channels { get; set; } = new();
}
