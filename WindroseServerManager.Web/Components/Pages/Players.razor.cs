/*
 * Lists the players who are online now and every stored player profile, with RCON actions for each
 * online player and inline editing of profile labels. Each render pulls fresh snapshots from
 * IPlayerList and IPlayerNameLookup. A ten-second timer started in OnInitialized forces re-renders
 * so the list and session times stay current, until Dispose stops it. Kick and ban first ask for
 * browser confirmation through JS interop, then write an AdminActionLog entry, then send the
 * command over IRconClient. The reply or error goes into _lastResult and _lastError for the alert
 * under the online table. Profile edits keep one row's draft name and notes in fields until they
 * are saved or cancelled.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WindroseServerManager.Core;
using WindroseServerManager.Rcon;

namespace WindroseServerManager.Web.Components.Pages;

[Route("/players")]
[Players.InteractiveServerRenderMode]
public class Players : ComponentBase, IDisposable
{
    /// <summary>
    /// Picks the alert colour; it is only read while _lastResult is non-empty.
    /// </summary>
    private bool _lastError;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private WindroseServerManager.Web.Infrastructure.AdminActionLog Audit { get; set; } = default!;
    /// <summary>
    /// Last getpos reply per AccountId, shown in the Position column. Entries stay for the life of
    /// the component, including those for players who have since left.
    /// </summary>
    private readonly Dictionary<string, string> _positions = new();
    private string _lastResult = "";
    /// <summary>
    /// AccountId of the single profile row in edit mode, or null when no row is being edited.
    /// Starting an edit on another row replaces it and its drafts.
    /// </summary>
    private string? _editingId;
    private string _editName = "";
    private string _editNotes = "";
    [Inject] private IRconClient Rcon { get; set; } = default!;
    [Inject] private IPlayerNameLookup Names { get; set; } = default!;
    [Inject] private IPlayerList PlayerList { get; set; } = default!;
    /// <summary>
    /// Thread-pool timer. Its callback goes through InvokeAsync because StateHasChanged has to run
    /// on the renderer's dispatcher.
    /// </summary>
    private System.Threading.Timer? _refreshTimer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Players — Windrose Server Manager")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1><i class=\"bi bi-people\"></i> Players</h1>");

        // Both snapshots are taken once per render, so counts and rows within one render come from
        // the same data.
        var online = PlayerList.Snapshot();
        var profiles = Names.Snapshot();

        // Online players
        builder.OpenElement(5, "section");
        builder.OpenElement(6, "h2");
        builder.AddContent(7, "Online now (");
        builder.AddContent(8, online.Count);
        builder.AddContent(9, ")");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n    ");
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "style", "color: var(--color-text-muted); font-size:0.9em;");
        builder.AddMarkupContent(13, "\n        Last updated: ");
        // Shows "never" while the player list has no update time.
        builder.AddContent(14, PlayerList.LastUpdatedAt?.ToLocalTime().ToString("HH:mm:ss") ?? "never");
        builder.CloseElement();

        if (online.Count == 0)
        {
            builder.AddMarkupContent(15, "<p><em>Nobody is online right now.</em></p>");
        }
        else
        {
            builder.OpenElement(16, "table");
            builder.AddMarkupContent(17, "<thead><tr><th>Name</th>\n                    <th>Account ID</th>\n                    <th>Joined</th>\n                    <th>Session</th>\n                    <th>Position</th>\n                    <th>Actions</th></tr></thead>\n            ");
            builder.OpenElement(18, "tbody");
            foreach (var p in online)
            {
                // Session length is recomputed on every render; the ten-second timer keeps it
                // moving while nobody clicks.
                var session = DateTimeOffset.UtcNow - p.JoinedAt;
                // An empty or null display name falls through to the muted "unlabeled" text below.
                var name = Names.GetDisplayName(p.AccountId);

                builder.OpenElement(19, "tr");

                builder.OpenElement(20, "td");
                if (!string.IsNullOrEmpty(name))
                {
                    builder.OpenElement(21, "strong");
                    builder.AddContent(22, name);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(23, "<em style=\"color: var(--color-text-muted);\">unlabeled</em>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(24, "\n                        ");

                builder.OpenElement(25, "td");
                builder.AddAttribute(26, "style", "font-family:ui-monospace, monospace; font-size:0.8em;");
                builder.OpenElement(27, "code");
                builder.AddContent(28, p.AccountId);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(29, "\n                        ");

                builder.OpenElement(30, "td");
                builder.AddContent(31, p.JoinedAt.ToLocalTime().ToString("HH:mm:ss"));
                builder.CloseElement();
                builder.AddMarkupContent(32, "\n                        ");

                builder.OpenElement(33, "td");
                builder.AddContent(34, FormatDuration(session));
                builder.CloseElement();
                builder.AddMarkupContent(35, "\n                        ");

                builder.OpenElement(36, "td");
                builder.AddAttribute(37, "style", "font-family:ui-monospace, monospace; font-size:0.8em;");
                // Shows an em dash until getpos has been run for this player.
                builder.AddContent(38, _positions.GetValueOrDefault(p.AccountId) ?? "—");
                builder.AddMarkupContent(39, "\n                            ");
                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "class", "btn btn-sm btn-primary");
                // The foreach variable is fresh on each iteration, so every button's lambda acts
                // on its own row's AccountId.
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnGetPos(p.AccountId)));
                builder.AddAttribute(43, "style", "margin-left:4px;");
                builder.AddMarkupContent(44, "<i class=\"bi bi-arrow-clockwise\"></i>");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(45, "\n                        ");

                builder.OpenElement(46, "td");
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", "btn btn-sm btn-orange");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnKick(p.AccountId)));
                builder.AddMarkupContent(50, "<i class=\"bi bi-box-arrow-right\"></i> Kick");
                builder.CloseElement();
                builder.AddMarkupContent(51, "\n                            ");
                builder.OpenElement(52, "button");
                builder.AddAttribute(53, "class", "btn btn-sm btn-danger");
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBan(p.AccountId)));
                builder.AddMarkupContent(55, "<i class=\"bi bi-slash-circle\"></i> Ban");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_lastResult))
        {
            builder.OpenElement(56, "div");
            // Red after a failed RCON call, green after a reply.
            builder.AddAttribute(57, "class", "alert " + (_lastError ? "alert-danger" : "alert-success"));
            builder.AddAttribute(58, "style", "margin-top:8px;");
            builder.AddContent(59, _lastResult);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n\n");

        // Player profiles
        builder.OpenElement(61, "section");
        builder.OpenElement(62, "h2");
        builder.AddMarkupContent(63, "<i class=\"bi bi-person-vcard\"></i> Player profiles (");
        builder.AddContent(64, profiles.Count);
        builder.AddContent(65, ")");
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n    ");
        builder.AddMarkupContent(67, "<p style=\"color: var(--color-text-muted); font-size:0.9em;\">\n        Every AccountId the manager has seen, ever. Click <i class=\"bi bi-pencil\"></i> to label one — the friendly name then shows in Discord embeds, the online list, and the audit log.\n    </p>");

        if (profiles.Count == 0)
        {
            builder.AddMarkupContent(68, "<p><em>No player profiles yet. Profiles are auto-created the first time a new AccountId joins.</em></p>");
        }
        else
        {
            builder.OpenElement(69, "table");
            builder.AddMarkupContent(70, "<thead><tr><th>Name</th>\n                    <th>Account ID</th>\n                    <th>Sessions</th>\n                    <th>First seen</th>\n                    <th>Last seen</th>\n                    <th>Hostname hints</th>\n                    <th>Notes</th>\n                    <th></th></tr></thead>\n            ");
            builder.OpenElement(71, "tbody");
            foreach (var p in profiles)
            {
                // Only the row whose AccountId matches _editingId swaps its name and notes cells
                // for inputs and its last cell for save and cancel buttons.
                var editing = _editingId == p.AccountId;

                builder.OpenElement(72, "tr");

                builder.OpenElement(73, "td");
                if (editing)
                {
                    builder.OpenElement(74, "input");
                    builder.AddAttribute(75, "type", "text");
                    builder.AddAttribute(76, "placeholder", "display name");
                    builder.AddAttribute(77, "style", "width:160px;");
                    builder.AddAttribute(78, "value", BindConverter.FormatValue(_editName));
                    // The binder writes _editName on the input's change event, so the draft
                    // updates when the field is committed rather than on every keystroke.
                    builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editName = value, _editName));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }
                else if (!string.IsNullOrEmpty(p.DisplayName))
                {
                    builder.OpenElement(80, "strong");
                    builder.AddContent(81, p.DisplayName);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(82, "<em style=\"color: var(--color-text-muted);\">unlabeled</em>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(83, "\n                        ");

                builder.OpenElement(84, "td");
                builder.AddAttribute(85, "style", "font-family:ui-monospace, monospace; font-size:0.75em;");
                builder.OpenElement(86, "code");
                builder.AddContent(87, p.AccountId);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(88, "\n                        ");

                builder.OpenElement(89, "td");
                builder.AddContent(90, p.SessionCount);
                builder.CloseElement();
                builder.AddMarkupContent(91, "\n                        ");

                builder.OpenElement(92, "td");
                // Shows month, day and time only, with no year, in the server's local time zone.
                builder.AddContent(93, p.FirstSeenAt.ToLocalTime().ToString("MM-dd HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(94, "\n                        ");

                builder.OpenElement(95, "td");
                builder.AddContent(96, p.LastSeenAt.ToLocalTime().ToString("MM-dd HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(97, "\n                        ");

                builder.OpenElement(98, "td");
                builder.AddAttribute(99, "style", "font-size:0.85em;");
                // Hints are joined with commas; an empty list shows a muted dash instead.
                if (p.HostnameHints.Count > 0)
                {
                    builder.AddContent(100, string.Join(", ", p.HostnameHints));
                }
                else
                {
                    builder.AddMarkupContent(101, "<span style=\"color: var(--color-text-muted);\">—</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(102, "\n                        ");

                builder.OpenElement(103, "td");
                builder.AddAttribute(104, "style", "font-size:0.85em;");
                if (editing)
                {
                    builder.OpenElement(105, "input");
                    builder.AddAttribute(106, "type", "text");
                    builder.AddAttribute(107, "placeholder", "notes (optional)");
                    builder.AddAttribute(108, "style", "width:200px;");
                    builder.AddAttribute(109, "value", BindConverter.FormatValue(_editNotes));
                    builder.AddAttribute(110, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _editNotes = value, _editNotes));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }
                else
                {
                    // Null notes render as empty text.
                    builder.AddContent(111, p.Notes ?? "");
                }
                builder.CloseElement();
                builder.AddMarkupContent(112, "\n                        ");

                builder.OpenElement(113, "td");
                if (editing)
                {
                    builder.OpenElement(114, "button");
                    builder.AddAttribute(115, "class", "btn btn-sm btn-success");
                    // Saving uses the row's AccountId, together with whatever drafts the inputs
                    // last committed.
                    builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSaveProfile(p.AccountId)));
                    builder.AddMarkupContent(117, "<i class=\"bi bi-check-lg\"></i>");
                    builder.CloseElement();
                    builder.AddMarkupContent(118, "\n                                ");
                    builder.OpenElement(119, "button");
                    builder.AddAttribute(120, "class", "btn btn-sm btn-neutral");
                    builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelEdit));
                    builder.AddMarkupContent(122, "<i class=\"bi bi-x-lg\"></i>");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(123, "button");
                    builder.AddAttribute(124, "class", "btn btn-sm btn-primary");
                    // Passes the whole profile so OnEditProfile can seed the drafts from its
                    // current name and notes.
                    builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEditProfile(p)));
                    builder.AddMarkupContent(126, "<i class=\"bi bi-pencil\"></i>");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The first tick comes after ten seconds, then one every ten seconds. A tick only
        // re-renders; the fresh data comes from the snapshots read during rendering.
        _refreshTimer = new System.Threading.Timer(_ =>
            InvokeAsync(StateHasChanged),
            null,
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Stops the timer so it no longer schedules renders for a component that has left the page.
    /// </summary>
    public void Dispose() => _refreshTimer?.Dispose();

    /// <summary>
    /// Uses the coarsest unit that applies. For example, 3 h 5 min gives "3h 5m", 90 s gives "1m"
    /// because TotalMinutes 1.5 is truncated, and 45 s gives "45s".
    /// </summary>
    private static string FormatDuration(TimeSpan d)
    {
        if (d.TotalHours >= 1) return $"{(int)d.TotalHours}h {d.Minutes}m";
        if (d.TotalMinutes >= 1) return $"{(int)d.TotalMinutes}m";
        return $"{(int)d.TotalSeconds}s";
    }

    /// <summary>
    /// Sends getpos for one player and stores the trimmed reply. Success clears the alert. Failure
    /// shows the error and keeps any earlier position for that player.
    /// </summary>
    private async Task OnGetPos(string accountId)
    {
        try
        {
            var resp = await Rcon.ExecuteAsync("getpos " + accountId);
            _positions[accountId] = resp.Trim();
            _lastResult = "";
        }
        catch (Exception ex) { _lastResult = "getpos failed: " + ex.Message; _lastError = true; }
    }

    private async Task OnKick(string accountId)
    {
        // A declined or failed confirmation returns before anything is logged or sent.
        if (!await Confirm("Kick player " + accountId + "?")) return;
        // The audit entry is written before the RCON call, so it is recorded even when the kick
        // then fails.
        Audit.Log("player.kick", accountId);
        try { var resp = await Rcon.ExecuteAsync("kick " + accountId); _lastResult = "kick: " + resp.Trim(); _lastError = false; }
        catch (Exception ex) { _lastResult = "kick failed: " + ex.Message; _lastError = true; }
    }

    private async Task OnBan(string accountId)
    {
        if (!await Confirm("BAN player " + accountId + "? They'll be kicked AND added to the persistent banlist.")) return;
        Audit.Log("player.ban", accountId, "via /players quick action");
        // The ban command puts a fixed reason word after the AccountId; the reply is trimmed and
        // shown in the alert.
        try { var resp = await Rcon.ExecuteAsync("ban " + accountId + " kicked-by-manager"); _lastResult = "ban: " + resp.Trim(); _lastError = false; }
        catch (Exception ex) { _lastResult = "ban failed: " + ex.Message; _lastError = true; }
    }

    private void OnEditProfile(PlayerProfile p)
    {
        // The drafts start from the stored values, with null name or notes turned into empty
        // strings for the inputs.
        _editingId = p.AccountId;
        _editName  = p.DisplayName ?? "";
        _editNotes = p.Notes ?? "";
    }

    /// <summary>
    /// Discards the drafts without touching the stored profile.
    /// </summary>
    private void OnCancelEdit()
    {
        _editingId = null;
        _editName  = "";
        _editNotes = "";
    }

    private void OnSaveProfile(string accountId)
    {
        // Stores the drafts through Names.Label, then audit-logs only the new name, not the notes,
        // before leaving edit mode.
        Names.Label(accountId, _editName, _editNotes);
        Audit.Log("player.label", accountId, "name='" + _editName + "'");
        _editingId = null;
        _editName  = "";
        _editNotes = "";
    }

    /// <summary>
    /// Any exception from the browser confirm dialog counts as refusal. The kick or ban then
    /// does not proceed without a prompt.
    /// </summary>
    private async Task<bool> Confirm(string msg)
    {
        // Calls the browser's global confirm function, which resolves to true only when the user
        // chooses OK.
        try { return await JS.InvokeAsync<bool>("confirm", msg); }
        catch { return false; }
    }

    /// <summary>
    /// Nested attribute that puts this component in the interactive server render mode, so its
    /// timer-driven re-renders and click handlers run on the server.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
