/*
 * Renders the Discord webhook admin page by building the render tree by hand. Each render takes a
 * snapshot of the channel store and merges its names with the channel names in the app settings.
 * It compares those names with the names used by routing rules to warn about missing channels. It
 * then draws an add/edit form, a table of stored channels with masked URLs, and a read-only
 * summary of the routing rules. The form state sits in private fields that both the render code
 * and the handlers share. The edit and suggestion handlers fill those fields, and OnSave writes to
 * the store and the audit log before it clears them. JavaScript interop handles scrolling to the
 * form and the confirm dialog before a delete.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Discord;
using WindroseServerManager.Web.Components.Layout;
using WindroseServerManager.Web.Infrastructure;

namespace WindroseServerManager.Web.Components.Pages;

/// <summary>
/// Served at /integrations and rendered in interactive server mode through the nested attribute
/// class at the bottom, so button clicks run the handlers below over the live circuit.
/// </summary>
[Route("/integrations")]
[Integrations.InteractiveServerRenderMode]
public class Integrations : ComponentBase
{
    /// <summary>
    /// True only from OnEdit until OnSave succeeds or OnCancelEdit runs; it locks the name input,
    /// retitles the form and buttons, and highlights the matching table row.
    /// </summary>
    private bool   _editing;
    /// <summary>
    /// Both form values are bound through onchange binders and kept as typed; they are trimmed only
    /// when OnSave stores them.
    /// </summary>
    private string _name        = "";
    private string _webhookUrl  = "";
    /// <summary>
    /// An empty message hides the result banner; _isError picks the red or green style, and the
    /// pick, edit and cancel handlers clear the message.
    /// </summary>
    private string _message     = "";
    private bool   _isError;

    [Inject] private IJSRuntime               JS { get; set; } = null!;
    [Inject] private AdminActionLog           Audit { get; set; } = null!;
    [Inject] private IOptions<AppSettings>    SettingsOpt { get; set; } = null!;
    /// <summary>
    /// Supplies the stored channels for each render and takes the add, update and remove calls from
    /// the handlers.
    /// </summary>
    [Inject]
    private DiscordChannelStore             Store { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed per source position and repeat inside loops, which Blazor's
    /// diffing expects; new markup needs its own unused numbers and must not reuse or reorder the
    /// existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Integrations — Windrose Server Manager")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1><i class=\"bi bi-plug\"></i> Discord webhooks</h1>\n\n");
        builder.AddMarkupContent(5, "<p>\n    Routing rules reference channels by <strong>Name</strong>. Channels added here override\n    entries in <code>appsettings.json</code>. Webhook URLs persist in\n    <code>data/discord-channels.json</code> (gitignored). Edit routing → channel mappings at\n    <a href=\"/routing\">/routing</a>.\n</p>");

        // Taken once per render and used for both the configured-name set and the channel table,
        // so the two agree within one render.
        var channels = Store.Snapshot();
        // Names from the store and from settings are merged case-insensitively and blank names are
        // skipped; for example, "Alerts" in the store and "alerts" in settings count as one
        // configured name.
        var configured = channels.Concat(SettingsOpt.Value.DiscordChannels)
            .Select(c => c.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Collects every channel name used by any rule, drops blanks and the "*" wildcard, and
        // removes case-insensitive duplicates while keeping the first spelling. Rules with
        // ["Ops","*"] and ["ops","Chat"] give ["Chat","Ops"].
        var referenced = SettingsOpt.Value.Routing
            .SelectMany(r => r.Channels)
            .Where(n => !string.IsNullOrWhiteSpace(n) && n != "*")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Because "*" was already filtered out, a wildcard never shows up as a missing channel.
        var missing = referenced.Where(n => !configured.Contains(n)).ToList();

        if (missing.Count > 0)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "alert alert-warning");
            builder.AddMarkupContent(8, "<i class=\"bi bi-exclamation-triangle\"></i>\n        ");
            builder.OpenElement(9, "strong");
            builder.AddContent(10, "Routing rules reference ");
            builder.AddContent(11, missing.Count);
            builder.AddContent(12, " channel(s) you haven't configured yet:");
            builder.CloseElement();
            foreach (var missingName in missing)
            {
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "style", "margin-left:6px; padding:2px 8px; background:white; border:1px solid var(--color-warning); border-radius:3px;");
                builder.OpenElement(15, "code");
                builder.AddContent(16, missingName);
                builder.CloseElement();
                builder.AddMarkupContent(17, "\n                ");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "btn btn-sm btn-warning");
                builder.AddAttribute(20, "style", "margin-left:4px; padding:0 6px;");
                // The foreach variable is a fresh copy on each iteration, so each "use" button
                // passes its own name to OnPickSuggested.
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPickSuggested(missingName)));
                builder.AddContent(22, "use");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(23, "<div style=\"margin-top:6px; font-size:0.9em;\">Click <strong>use</strong> to prefill the form below — then paste the webhook URL and save.</div>");
            builder.CloseElement();
        }

        // Add / edit form
        builder.OpenElement(24, "section");
        builder.AddAttribute(25, "id", "form-section");
        // The id must match the element that ScrollToFormAsync looks up.
        builder.AddAttribute(26, "style", _editing ? "border:2px solid var(--color-warning);" : "");
        builder.OpenElement(27, "h2");
        builder.AddContent(28, _editing ? "Editing channel: " + _name : "Add channel");
        if (_editing)
        {
            builder.AddMarkupContent(29, "<span style=\"font-size:0.7em; color: var(--color-warning); margin-left:8px;\"><i class=\"bi bi-pencil-fill\"></i> edit mode\n            </span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n\n    ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "style", "margin-bottom:8px;");
        builder.OpenElement(33, "label");
        builder.AddMarkupContent(34, "Name:\n            ");
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "type", "text");
        builder.AddAttribute(37, "list", "channel-suggestions");
        builder.AddAttribute(38, "placeholder", "pick from suggestions or type custom");
        // Disabled while editing, so the name saved is the one OnEdit loaded.
        builder.AddAttribute(39, "disabled", _editing);
        builder.AddAttribute(40, "style", "width:300px;");
        builder.AddAttribute(41, "value", BindConverter.FormatValue(_name));
        // The binder updates _name only on the change event, when the input commits or loses
        // focus, so the Save button's enabled state follows after that, not on every keystroke.
        builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n            ");
        builder.OpenElement(44, "datalist");
        builder.AddAttribute(45, "id", "channel-suggestions");
        // Suggestions list every name that routing rules use, including ones that are already
        // configured.
        foreach (var suggestion in referenced)
        {
            builder.OpenElement(46, "option");
            builder.AddAttribute(47, "value", suggestion);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n        ");
        builder.AddMarkupContent(49, "<span style=\"color: var(--color-text-muted); margin-left:8px; font-size:0.9em;\">\n            (referenced by routing rules; case-insensitive — name not editable while editing)\n        </span>");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n    ");

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "style", "margin-bottom:8px;");
        builder.OpenElement(53, "label");
        builder.AddMarkupContent(54, "Webhook URL:\n            ");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "type", "text");
        builder.AddAttribute(57, "placeholder", "https://discord.com/api/webhooks/...");
        builder.AddAttribute(58, "style", "width:560px; font-family:ui-monospace, monospace; font-size:0.9em;");
        builder.AddAttribute(59, "value", BindConverter.FormatValue(_webhookUrl));
        builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, value => _webhookUrl = value, _webhookUrl));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n\n    ");

        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "class", "btn btn-success");
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSave));
        // OnSave does not check for blank values itself; this disabled state is what keeps empty
        // names or URLs out of the store.
        builder.AddAttribute(65, "disabled", string.IsNullOrWhiteSpace(_name) || string.IsNullOrWhiteSpace(_webhookUrl));
        builder.AddMarkupContent(66, "<i class=\"bi bi-check-lg\"></i> ");
        builder.AddContent(67, _editing ? "Save changes" : "Add channel");
        builder.CloseElement();
        if (_editing)
        {
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "class", "btn btn-neutral");
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelEdit));
            builder.AddMarkupContent(71, "<i class=\"bi bi-x-lg\"></i> Cancel");
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(_message))
        {
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "alert " + (_isError ? "alert-danger" : "alert-success"));
            builder.AddAttribute(74, "style", "margin-top:8px;");
            builder.AddContent(75, _message);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n\n");

        // Configured channels
        builder.OpenElement(77, "section");
        builder.OpenElement(78, "h2");
        builder.AddContent(79, "Configured channels (");
        // Counts only the stored channels; channels defined only in the app settings are not
        // listed in this table.
        builder.AddContent(80, channels.Count);
        builder.AddContent(81, ")");
        builder.CloseElement();
        if (channels.Count == 0)
        {
            builder.AddMarkupContent(82, "<p><em>None yet. Add one above.</em></p>");
        }
        else
        {
            builder.OpenElement(83, "table");
            builder.AddMarkupContent(84, "<thead><tr><th>Name</th>\n                    <th>Webhook URL</th>\n                    <th>Status</th>\n                    <th>Routing</th>\n                    <th></th></tr></thead>\n            ");
            builder.OpenElement(85, "tbody");
            foreach (var ch in channels)
            {
                // A URL counts as ready when it is not blank and does not contain the placeholder
                // marker; a URL containing "REPLACE/ME" in any letter case shows as a placeholder.
                bool ready = !string.IsNullOrWhiteSpace(ch.WebhookUrl)
                             && !ch.WebhookUrl.Contains("REPLACE/ME", StringComparison.OrdinalIgnoreCase);
                // A rule is counted once if it names this channel case-insensitively or contains
                // an exact "*" entry, even when both are true.
                int ruleCount = SettingsOpt.Value.Routing.Count(r =>
                    r.Channels.Contains(ch.Name, StringComparer.OrdinalIgnoreCase) || r.Channels.Contains("*"));

                builder.OpenElement(86, "tr");
                // Highlights the row of the channel being edited, compared case-insensitively.
                builder.AddAttribute(87, "style", _editing && string.Equals(ch.Name, _name, StringComparison.OrdinalIgnoreCase) ? "background: var(--color-warning-bg);" : "");
                builder.OpenElement(88, "td");
                builder.OpenElement(89, "code");
                builder.AddContent(90, ch.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(91, "\n                        ");
                builder.OpenElement(92, "td");
                builder.AddAttribute(93, "style", "font-family:ui-monospace, monospace; font-size:0.85em; color: var(--color-text-muted);");
                builder.AddContent(94, MaskUrl(ch.WebhookUrl));
                builder.CloseElement();
                builder.AddMarkupContent(95, "\n                        ");
                builder.OpenElement(96, "td");
                builder.AddAttribute(97, "style", "color:" + (ready ? "var(--color-success)" : "var(--color-orange)") + ";");
                builder.AddContent(98, ready ? "✓ ready" : "✗ placeholder/empty");
                builder.CloseElement();
                builder.AddMarkupContent(99, "\n                        ");
                builder.OpenElement(100, "td");
                builder.AddContent(101, ruleCount);
                builder.AddContent(102, " rule(s)");
                builder.CloseElement();
                builder.AddMarkupContent(103, "\n                        ");
                builder.OpenElement(104, "td");
                builder.OpenElement(105, "button");
                builder.AddAttribute(106, "class", "btn btn-sm btn-primary");
                // The lambda captures this row's channel object, which OnEdit copies into the form
                // fields.
                builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEdit(ch)));
                builder.AddAttribute(108, "title", "Edit");
                builder.AddMarkupContent(109, "<i class=\"bi bi-pencil\"></i> Edit");
                builder.CloseElement();
                builder.AddMarkupContent(110, "\n                            ");
                builder.OpenElement(111, "button");
                builder.AddAttribute(112, "class", "btn btn-sm btn-danger");
                builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDelete(ch.Name)));
                builder.AddAttribute(114, "title", "Delete");
                builder.AddMarkupContent(115, "<i class=\"bi bi-trash\"></i>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(116, "\n\n");

        // Routing summary
        builder.OpenElement(117, "section");
        builder.AddMarkupContent(118, "<h2><i class=\"bi bi-diagram-3\"></i> Active routing rules summary</h2>\n    ");
        builder.AddMarkupContent(119, "<p style=\"color: var(--color-text-muted); font-size:0.9em;\">\n        Read-only snapshot. Edit individual rules at <a href=\"/routing\">/routing</a>.\n    </p>");
        if (SettingsOpt.Value.Routing.Count == 0)
        {
            builder.AddMarkupContent(120, "<p><em>No routing rules configured. Events fire on the bus but nothing posts to Discord.</em></p>");
        }
        else
        {
            builder.OpenElement(121, "table");
            builder.AddMarkupContent(122, "<thead><tr><th>Event type</th>\n                    <th>Channels</th>\n                    <th>Status</th></tr></thead>\n            ");
            builder.OpenElement(123, "tbody");
            // Rules are sorted by event type with the default comparer; the order here does not
            // change the stored settings.
            foreach (var rule in SettingsOpt.Value.Routing.OrderBy(r => r.EventType))
            {
                builder.OpenElement(124, "tr");
                builder.OpenElement(125, "td");
                builder.OpenElement(126, "code");
                builder.AddContent(127, rule.EventType);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(128, "\n                        ");
                builder.OpenElement(129, "td");
                foreach (var channelName in rule.Channels)
                {
                    // A "*" entry matches every channel, so it is shown as configured, as it is
                    // never reported missing above.
                    bool isConfigured = channelName == "*" || configured.Contains(channelName);
                    builder.OpenElement(130, "span");
                    builder.AddAttribute(131, "style", "margin-right:6px; padding:1px 6px; border-radius:3px; background:"
                        + (isConfigured ? "var(--color-success-bg)" : "var(--color-warning-bg)")
                        + "; color:" + (isConfigured ? "var(--color-success)" : "var(--color-orange)") + ";");
                    builder.AddContent(132, channelName);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(133, "\n                        ");
                builder.OpenElement(134, "td");
                // A rule whose channel list is empty passes All and is shown as "all configured".
                if (rule.Channels.All(c => c == "*" || configured.Contains(c)))
                {
                    builder.AddMarkupContent(135, "<span style=\"color: var(--color-success);\">✓ all configured</span>");
                }
                else
                {
                    builder.AddMarkupContent(136, "<span style=\"color: var(--color-orange);\">✗ missing channel(s)</span>");
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Blank URLs become "(empty)", and placeholder URLs, URLs without a slash and URLs ending in a
    /// slash come back unchanged. Otherwise the text up to the last '/' is kept and the final
    /// segment is masked. A 12-character token "abcdefghijkl" becomes "abcd••••ijkl", and a token
    /// of 8 characters or fewer is masked in full.
    /// </summary>
    private static string MaskUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "(empty)";
        if (url.Contains("REPLACE/ME", StringComparison.OrdinalIgnoreCase)) return url;

        int slash = url.LastIndexOf('/');
        if (slash < 0 || slash >= url.Length - 1) return url;

        string prefix = url.Substring(0, slash + 1);
        string token = url.Substring(slash + 1);
        string masked = token.Length <= 8
            ? new string('•', token.Length)
            : token.Substring(0, 4) + new string('•', token.Length - 8) + token.Substring(token.Length - 4);
        return prefix + masked;
    }

    /// <summary>
    /// Leaves edit mode so the save is logged as an add, clears the URL and message, and then
    /// scrolls to the form.
    /// </summary>
    private async Task OnPickSuggested(string name)
    {
        _name = name;
        _webhookUrl = "";
        _editing = false;
        _message = "";
        await ScrollToFormAsync();
    }

    /// <summary>
    /// Copies the stored name and full, unmasked URL into the form and enters edit mode.
    /// </summary>
    private async Task OnEdit(DiscordChannel ch)
    {
        _name = ch.Name;
        _webhookUrl = ch.WebhookUrl;
        _editing = true;
        _message = "";
        await ScrollToFormAsync();
    }

    private void OnCancelEdit()
    {
        _editing = false;
        _name = "";
        _webhookUrl = "";
        _message = "";
    }

    /// <summary>
    /// Runs scrollIntoView through eval on the element with id "form-section". Any JS failure is
    /// swallowed so that a failed scroll cannot fail the click handler that called it.
    /// </summary>
    private async Task ScrollToFormAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("eval", "document.getElementById('form-section').scrollIntoView({behavior:'smooth',block:'start'})");
        }
        catch
        {
        }
    }

    /// <summary>
    /// On success the form is reset and edit mode ends; on an exception the fields are kept so the
    /// user can correct them, and the exception text is shown in red.
    /// </summary>
    private void OnSave()
    {
        try
        {
            Store.AddOrUpdate(new DiscordChannel { Name = _name.Trim(), WebhookUrl = _webhookUrl.Trim() });
            // The audit action is chosen before _editing is cleared further down; clearing it
            // earlier would log every save as an add.
            Audit.Log(_editing ? "discord.channel.update" : "discord.channel.add", _name.Trim(), null);
            _message = "✓ Saved '" + _name + "'";
            _isError = false;
            _editing = false;
            _name = "";
            _webhookUrl = "";
        }
        catch (Exception ex)
        {
            _message = "✗ " + ex.Message;
            _isError = true;
        }
    }

    /// <summary>
    /// Nothing happens unless the user confirms. If Remove returns false, nothing is logged and the
    /// previous message stays on screen.
    /// </summary>
    private async Task OnDelete(string name)
    {
        if (!await Confirm("Remove channel '" + name + "'? Routing rules referencing it will silently no-op."))
            return;

        if (Store.Remove(name))
        {
            Audit.Log("discord.channel.remove", name, null);
            _message = "✓ Removed '" + name + "'";
            _isError = false;
        }
    }

    /// <summary>
    /// If the JS call throws (for example during prerender or after the circuit drops), this
    /// returns false, so nothing is deleted without a prompt.
    /// </summary>
    private async Task<bool> Confirm(string message)
    {
        try
        {
            return await JS.InvokeAsync<bool>("confirm", message);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Nested so that the [Integrations.InteractiveServerRenderMode] attribute on the class
    /// resolves to this type.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
