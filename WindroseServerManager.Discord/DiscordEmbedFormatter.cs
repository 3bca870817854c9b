/*
 * Converts server-manager events into Discord embeds. Format stamps the event time and the event's
 * runtime type name into the timestamp and footer. A type switch then picks a title, a description
 * or a field list, and one of the colour constants. Events with no matching case still get an
 * embed, built from the type name and the event's own string form. FormatDuration renders
 * TimeSpans for the player-left, countdown and restart-complete cases. The class keeps no state,
 * so calls are independent and can run in any order.
 */
using System;
using System.Collections.Generic;
using WindroseServerManager.Core.Events;

namespace WindroseServerManager.Discord;

/// <summary>
/// Turns domain events into Discord embeds with sensible colours + fields.
/// Green for up / good news, red for down / bad, yellow for user-issued
/// commands, grey for background housekeeping.
/// </summary>
internal static class DiscordEmbedFormatter
{
    // Discord embed colours are packed as 24-bit RGB ints.
    private const int Green = 0x2ECC71;
    private const int Red = 0xE74C3C;
    private const int Yellow = 0xF1C40F;
    /// <summary>
    /// Unlike the other colours this one is internal, so other code in the same assembly can
    /// reference it; here it marks player joins, player leaves and scheduled announcements.
    /// </summary>
    internal const int Blue = 0x3498DB;
    private const int Cyan = 0x1ABC9C;
    private const int Grey = 0x95A5A6;
    private const int Orange = 0xE67E22;

    /// <summary>
    /// Builds a fresh embed on every call. Each case sets only the members it needs, and everything
    /// else keeps the DiscordEmbed defaults.
    /// </summary>
    public static DiscordEmbed Format(ServerEvent evt)
    {
        // The "o" round-trip format yields an ISO 8601 string with offset, which is the form
        // Discord accepts for embed timestamps; the footer shows the concrete event class name,
        // such as ServerCrashed.
        var embed = new DiscordEmbed
        {
            Timestamp = evt.Timestamp.ToString("o"),
            Footer = new DiscordEmbedFooter { Text = evt.GetType().Name }
        };

        // Each case binds the event as e to read its type-specific properties; the text uses
        // Discord Markdown, with backticks for code spans, double asterisks for bold and
        // underscores for italics.
        switch (evt)
        {
            // ---------- Lifecycle ----------
            case ManagerStarted e:
                embed.Title = "Manager started";
                embed.Description = $"Version `{e.Version}`";
                embed.Color = Green;
                break;

            case ManagerStopped e:
                embed.Title = "Manager stopped";
                embed.Description = e.Reason;
                embed.Color = Grey;
                break;

            case ManagerError e:
                embed.Title = "Manager error";
                embed.Description = $"`{e.Component}` — {e.ExceptionType}: {e.Message}";
                embed.Color = Red;
                break;

            // ---------- Server-process state ----------
            case ServerStarted e:
                embed.Title = "Server process started";
                embed.Description = $"PID `{e.Pid}`";
                embed.Color = Cyan;
                break;

            case ServerReady e:
                embed.Title = "Server is up and accepting connections";
                // F1 keeps one decimal, so a TimeToReady of 12.34 s prints as "ready in 12.3s".
                embed.Description = $"PID `{e.Pid}` — ready in {e.TimeToReady.TotalSeconds:F1}s";
                embed.Color = Green;
                break;

            case ServerStopped e:
                embed.Title = "Server stopped";
                embed.Description = $"Exit code `{e.ExitCode}`";
                embed.Color = Grey;
                break;

            case ServerCrashed e:
                embed.Title = "Server CRASHED";
                // TotalMinutes is used instead of Minutes so long uptimes are not wrapped at the
                // hour: 90 minutes prints as 90.0, where Minutes would give 30.
                embed.Description = $"Exit code `{e.ExitCode}` after {e.UptimeBeforeCrash.TotalMinutes:F1} min uptime";
                embed.Color = Red;
                break;

            case ServerCrashloop e:
                embed.Title = "🚨 SERVER CRASHLOOP — auto-restart gave up";
                // F0 rounds the window to whole minutes; the doubled backslashes in the C# literal
                // come out as single backslashes in the rendered path hints.
                embed.Description =
                    $"{e.CrashCount} crashes within {e.WindowDuration.TotalMinutes:F0} min. "
                    + "**Manual intervention required** — investigate crash dumps under `R5\\Saved\\Logs\\` and `ue4ss\\` before restarting.";
                embed.Color = Red;
                break;

            case ServerStartFailed e:
                embed.Title = "Server failed to start";
                embed.Description = e.Reason;
                embed.Color = Red;
                break;

            case ServerUnresponsive e:
                embed.Title = "Server unresponsive";
                // F0 rounds to whole seconds, so 44.6 s of silence shows as 45s.
                embed.Description = $"PID `{e.Pid}` — RCON silent for {e.UnresponsiveFor.TotalSeconds:F0}s";
                embed.Color = Orange;
                break;

            // ---------- RCON connection health ----------
            case RconConnected e:
                embed.Title = "RCON connected";
                embed.Description = $"`{e.Endpoint}`";
                embed.Color = Green;
                break;

            case RconReconnected e:
                embed.Title = "RCON reconnected";
                embed.Description = $"`{e.Endpoint}` — was down {e.DownFor.TotalSeconds:F0}s";
                embed.Color = Green;
                break;

            case RconConnectionLost e:
                embed.Title = "RCON connection lost";
                embed.Description = $"`{e.Endpoint}` — {e.Reason}";
                embed.Color = Orange;
                break;

            case RconAuthFailed e:
                embed.Title = "RCON auth failed";
                embed.Description = $"`{e.Endpoint}` — check Password in appsettings.Local.json";
                embed.Color = Red;
                break;

            case RconCommandFailed e:
                embed.Title = "RCON command failed";
                embed.Description = $"`{e.Command}` — {e.Error}";
                embed.Color = Orange;
                break;

            // ---------- Players ----------
            case PlayerJoined e:
                // Blank or whitespace-only names count as missing, so the title falls back to the
                // unlabeled form and the dashboard hint below is added.
                var joinName = string.IsNullOrWhiteSpace(e.DisplayName) ? null : e.DisplayName;
                embed.Title = joinName is not null ? $"Player joined: {joinName}" : "Player joined (unlabeled)";
                // The list starts with the Account field so that the optional Hostname field can
                // be appended after it; inline fields share a row in Discord.
                embed.Fields = new List<DiscordEmbedField>
                {
                    new() { Name = "Account", Value = $"`{e.AccountId}`", Inline = true }
                };
                if (!string.IsNullOrWhiteSpace(e.ClientHostname))
                    embed.Fields.Add(new DiscordEmbedField { Name = "Hostname", Value = e.ClientHostname, Inline = true });
                if (joinName is null)
                    embed.Description = "_New player — label them in the dashboard at /players to see a friendly name here next time._";
                embed.Color = Blue;
                break;

            case PlayerLeft e:
                // Uses the same blank-name rule as joins, but a leave never adds the labelling
                // hint.
                var leftName = string.IsNullOrWhiteSpace(e.DisplayName) ? null : e.DisplayName;
                embed.Title = leftName is not null ? $"Player left: {leftName}" : "Player left (unlabeled)";
                // All three fields are always present. SessionDuration goes through
                // FormatDuration, so 3700 s of play shows as "1h 1m".
                embed.Fields = new List<DiscordEmbedField>
                {
                    new() { Name = "Account", Value = $"`{e.AccountId}`", Inline = true },
                    new() { Name = "Session", Value = FormatDuration(e.SessionDuration), Inline = true },
                    new() { Name = "Reason", Value = e.DisconnectReason.ToString(), Inline = true }
                };
                embed.Color = Blue;
                break;

            case PlayerCountChanged e:
                embed.Title = "Player count changed";
                embed.Description = $"{e.From} → **{e.To}**";
                embed.Color = Cyan;
                break;

            case PlayerCountThresholdCrossed e:
                embed.Title = $"Player count crossed threshold {e.Threshold} ({e.Direction})";
                // Only an upward crossing is green; any other Direction value falls through to
                // grey.
                embed.Color = e.Direction == PlayerCountDirection.Up ? Green : Grey;
                break;

            // ---------- RCON-sourced session data ----------
            case PlayerSessionDataAvailable e:
                embed.Title = "Player session data";
                // A null ClientHostname is replaced by an italic n/a.
                embed.Fields = new List<DiscordEmbedField>
                {
                    new() { Name = "Session ID", Value = $"`{e.BlPlayerSessionId}`", Inline = true },
                    new() { Name = "Hostname", Value = e.ClientHostname ?? "_n/a_", Inline = true }
                };
                // Remote is added only when the address is non-null and non-empty, and it is not
                // inline, so it takes a full row of its own.
                if (!string.IsNullOrEmpty(e.RemoteAddr))
                    embed.Fields.Add(new DiscordEmbedField { Name = "Remote", Value = e.RemoteAddr, Inline = false });
                embed.Color = Cyan;
                break;

            // ---------- Restarts ----------
            case RestartScheduled e:
                embed.Title = "Restart scheduled";
                // <t:SECONDS:R> is Discord timestamp markup that each viewer's client renders as a
                // relative time, such as "in 5 minutes". A non-blank Message is bolded and the
                // reason moves into parentheses.
                embed.Description = string.IsNullOrWhiteSpace(e.Message)
                    ? $"At <t:{e.At.ToUnixTimeSeconds()}:R> — reason: {e.Reason}"
                    : $"At <t:{e.At.ToUnixTimeSeconds()}:R> — **{e.Message}** ({e.Reason})";
                embed.Color = Yellow;
                break;

            case RestartCountdown e:
                // Use seconds-precision title so you can see it counting down.
                embed.Title = $"Restart in {FormatDuration(e.Remaining)}";
                // Uses the same message and reason layout as the scheduled and triggered cases. A
                // Remaining of 90 s makes the title "Restart in 1m 30s".
                embed.Description = string.IsNullOrWhiteSpace(e.Message)
                    ? $"Reason: {e.Reason}"
                    : $"**{e.Message}** ({e.Reason})";
                embed.Color = Orange;
                break;

            case RestartTriggered e:
                embed.Title = "Restart triggered";
                embed.Description = string.IsNullOrWhiteSpace(e.Message)
                    ? $"Reason: {e.Reason}"
                    : $"**{e.Message}** ({e.Reason})";
                embed.Color = Orange;
                break;

            case RestartAborted e:
                embed.Title = "Restart aborted";
                embed.Description = $"Original: {e.OriginalReason} — aborted because: {e.Reason}";
                embed.Color = Yellow;
                break;

            case RestartCompleted e:
                embed.Title = "Restart complete";
                // DowntimeSeconds is passed straight to FormatDuration as a TimeSpan, so 45 s of
                // downtime reads "Downtime: 45s".
                embed.Description = $"Downtime: {FormatDuration(e.DowntimeSeconds)}";
                embed.Color = Green;
                break;

            case RestartFailed e:
                embed.Title = "Restart FAILED";
                embed.Description = e.Reason;
                embed.Color = Red;
                break;

            // ---------- Scheduler ----------
            case ScheduledAnnouncementFired e:
                embed.Title = "Scheduled announcement";
                embed.Description = e.Template;
                embed.Color = Blue;
                break;

            case ScheduledTaskFailed e:
                embed.Title = $"Scheduled task failed: {e.TaskName}";
                embed.Description = e.Error;
                embed.Color = Red;
                break;

            // ---------- Admin ----------
            case PlayerKicked e:
                embed.Title = "Player kicked";
                // The actor in By is bolded. Kicks and unbans show only the account and the actor,
                // while bans also add the reason.
                embed.Description = $"Account `{e.AccountId}` by **{e.By}**";
                embed.Color = Yellow;
                break;

            case PlayerBanned e:
                embed.Title = "Player banned";
                embed.Description = $"Account `{e.AccountId}` by **{e.By}** — reason: {e.Reason}";
                embed.Color = Red;
                break;

            case PlayerUnbanned e:
                embed.Title = "Player unbanned";
                embed.Description = $"Account `{e.AccountId}` by **{e.By}**";
                embed.Color = Green;
                break;

            // ---------- Config / log-file / audit ----------
            case ConfigFileChanged e:
                embed.Title = "Config file changed externally";
                embed.Description = $"`{e.File}` at `{e.FullPath}`";
                embed.Color = Yellow;
                break;

            case LogFileRotated e:
                embed.Title = "Server log rotated";
                embed.Description = $"`{e.OldPath}` → `{e.NewPath}`";
                embed.Color = Cyan;
                break;

            case AdminActionPerformed e:
                embed.Title = $"🛠 {e.Action}";
                // Target and Detail are optional, and each is appended only when non-null. Detail
                // goes on its own line, so By "ops" with only Detail "x" gives "by **ops**", a
                // newline, then "x".
                embed.Description = $"by **{e.By}**"
                    + (e.Target is null ? "" : $" · target `{e.Target}`")
                    + (e.Detail is null ? "" : $"\n{e.Detail}");
                embed.Color = Cyan;
                break;

            default:
                // The fallback keeps event types without a dedicated case visible: the title names
                // the type and the description is whatever the event's ToString returns.
                embed.Title = $"Event: {evt.GetType().Name}";
                embed.Description = evt.ToString();
                embed.Color = Grey;
                break;
        }

        return embed;
    }

    /// <summary>
    /// Human-friendly duration formatter shared by all embeds that show
    /// uptimes / countdowns / session lengths. Granularity picks itself
    /// based on magnitude:
    ///
    ///   &lt;60s → "12s"
    ///   &lt;60m → "3m 12s"
    ///   &lt;24h → "1h 12m"
    ///   ≥24h   → "2d 3h"
    /// </summary>
    private static string FormatDuration(TimeSpan d)
    {
        // F0 rounds rather than truncates, so 59.6 s prints as "60s"; negative spans also land in
        // this branch.
        if (d.TotalSeconds < 60) return $"{d.TotalSeconds:F0}s";
        // The cast keeps whole minutes and Seconds supplies the remainder. For 192 s, TotalMinutes
        // is 3.2, giving "3m 12s"; fractions of a second are dropped.
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes}m {d.Seconds}s";
        // 4320 s is 1.2 h, giving "1h 12m"; seconds are dropped from this tier up.
        if (d.TotalHours < 24) return $"{(int)d.TotalHours}h {d.Minutes}m";
        // From 24 h up, minutes are dropped too, so 2 days 3 hours 40 minutes gives "2d 3h".
        return $"{(int)d.TotalDays}d {d.Hours}h";
    }
}
