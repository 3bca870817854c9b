/*
 * Renders an admin page, in interactive server mode, that posts a single Discord message to a
 * channel picked by the user. Every render rebuilds the channel list from the runtime store
 * snapshot and the configured settings, then binds the picker, title and message inputs to private
 * fields through change binders. The Send button calls OnSend, which passes the current values to
 * the announcer. OnSend records an audit entry only on success and sets a result banner that the
 * next render shows. It uses _busy to disable the button while a post is in flight.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Discord;
using WindroseServerManager.Web.Infrastructure;
using WindroseServerManager.Web.Components;

namespace WindroseServerManager.Web.Components.Pages;

[Route("/announce")]
[Announce.ServerRenderModeAttribute]
public class Announce : ComponentBase
{
    /// <summary>
    /// Written only after a post succeeds; failed or thrown sends leave no audit entry.
    /// </summary>
    [Inject] private AdminActionLog Audit { get; set; } = null!;
    [Inject] private IOptions<AppSettings> SettingsOpt { get; set; } = null!;
    [Inject] private DiscordChannelStore Store { get; set; } = null!;
    [Inject] private IDiscordAnnouncer Announcer { get; set; } = null!;

    /// <summary>
    /// Empty until the user picks a channel; while it is blank the Send button stays disabled.
    /// </summary>
    private string _channel = "";
    private string _title = "";
    private string _message = "";
    private bool _busy;
    /// <summary>
    /// An empty value hides the result banner; _lastError picks its colour.
    /// </summary>
    private string _lastResult = "";
    private bool _lastError;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Announce — Windrose Server Manager")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1><i class=\"bi bi-megaphone\"></i> Send announcement</h1>\n\n");
        builder.AddMarkupContent(5, "<p style=\"color: var(--color-text-muted);\">\n    One-shot Discord post to any configured channel. Use this for ad-hoc messages\n    (\"server going down for maintenance in 10 min\", \"new mod added\", etc.) without\n    setting up a recurring schedule.\n</p>");

        // Channels known to the runtime store plus those from settings, de-duplicated.
        var channels = Store.Snapshot().Select(c => c.Name)
            .Concat(SettingsOpt.Value.DiscordChannels.Select(c => c.Name))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        builder.OpenElement(6, "section");
        // With no channel names from either source, only the warning renders and none of the form
        // fields exist.
        if (channels.Count == 0)
        {
            builder.AddMarkupContent(7, "<div class=\"alert alert-warning\"><i class=\"bi bi-exclamation-triangle\"></i> <strong>No Discord channels configured.</strong>\n            Add at least one at <a href=\"/integrations\">/integrations</a> first.\n        </div>");
        }
        else
        {
            // Channel picker
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "style", "margin-bottom:8px;");
            builder.OpenElement(10, "label");
            builder.AddMarkupContent(11, "Channel:\n                ");
            builder.OpenElement(12, "select");
            builder.AddAttribute(13, "style", "width:300px;");
            // Together with the binder and SetUpdatesAttributeName below, this is the hand-written
            // form of @bind: the binder writes the chosen option back into _channel, and the
            // renderer treats "value" as something the browser changes itself.
            builder.AddAttribute(14, "value", BindConverter.FormatValue(_channel));
            builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _channel = value, _channel));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(16, "option");
            // Placeholder first option, so a fresh page shows no channel as selected.
            builder.AddAttribute(17, "value");
            builder.AddMarkupContent(18, "— pick a channel —");
            builder.CloseElement();
            // One option per name in case-insensitive alphabetical order; each option reuses
            // sequence numbers 19 to 21, which the diff handles because they sit inside a loop.
            foreach (var channel in channels)
            {
                builder.OpenElement(19, "option");
                builder.AddAttribute(20, "value", channel);
                builder.AddContent(21, channel);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Title
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "style", "margin-bottom:8px;");
            builder.OpenElement(24, "label");
            builder.AddMarkupContent(25, "Title (optional):\n                ");
            builder.OpenElement(26, "input");
            builder.AddAttribute(27, "type", "text");
            builder.AddAttribute(28, "placeholder", "📣 Announcement");
            builder.AddAttribute(29, "style", "width:400px;");
            builder.AddAttribute(30, "value", BindConverter.FormatValue(_title));
            // The binder runs on the change event, so _title updates when the input loses focus,
            // not on every keystroke.
            builder.AddAttribute(31, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _title = value, _title));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Message body
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "style", "margin-bottom:8px;");
            builder.OpenElement(34, "label");
            builder.AddMarkupContent(35, "Message:<br>\n                ");
            builder.OpenElement(36, "textarea");
            builder.AddAttribute(37, "placeholder", "Server going down for maintenance in 10 minutes.");
            builder.AddAttribute(38, "style", "width:600px; height:140px; font-family:inherit;");
            builder.AddAttribute(39, "value", BindConverter.FormatValue(_message));
            // Like the title, _message updates only on change, so the Send button's enabled state
            // follows the textarea's blur.
            builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _message = value, _message));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Send button
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "btn btn-primary");
            // Because the callback's receiver is this component, Blazor re-renders after OnSend's
            // first await and again when it completes, which shows "Sending..." during the post.
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSend));
            // Whitespace-only channel or message counts as empty; the title is not required.
            builder.AddAttribute(44, "disabled", _busy || string.IsNullOrWhiteSpace(_channel) || string.IsNullOrWhiteSpace(_message));
            builder.AddMarkupContent(45, "<i class=\"bi bi-send\"></i> ");
            builder.AddContent(46, _busy ? "Sending..." : "Send to Discord");
            builder.CloseElement();

            if (!string.IsNullOrEmpty(_lastResult))
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "alert " + (_lastError ? "alert-danger" : "alert-success"));
                builder.AddAttribute(49, "style", "margin-top:8px;");
                builder.AddContent(50, _lastResult);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n\n");
        builder.AddMarkupContent(52, "<section><h2>Tips</h2>\n    <ul><li>Discord embed Markdown works in the message body — <code>**bold**</code>, <code>*italic*</code>, <code>~~strike~~</code>, lists, etc.</li>\n        <li>Use <code>&lt;@USER_ID&gt;</code> to ping a user, <code>&lt;@&amp;ROLE_ID&gt;</code> to ping a role, or <code>@@everyone</code> if your webhook is configured to allow it.</li>\n        <li>For recurring announcements (every Sunday at noon, etc.), use <a href=\"/schedules\">/schedules</a> instead.</li>\n        <li>Sent messages appear in the audit log at <a href=\"/logs\">/logs</a> under <code>announce.send</code>.</li></ul></section>");
    }

    /// <summary>
    /// The announcer's result carries Ok, StatusCode and Error. On success the audit detail holds
    /// only the message length, not its text. For example, "Restart in 10" is logged as "len=13".
    /// </summary>
    private async Task OnSend()
    {
        _busy = true;
        // Clearing the old banner here means a banner from a previous send never stays visible
        // next to "Sending...".
        _lastResult = "";
        try
        {
            // The post is made with the values as they are now; edits made during the await do not
            // change the message being sent, nor what is audited and shown for it.
            string channel = _channel, message = _message;
            var r = await Announcer.SendAsync(channel, _title, message);
            if (r.Ok)
            {
                Audit.Log("announce.send", channel, $"len={message.Length}");
                _lastResult = $"✓ Posted to '{channel}' (HTTP {r.StatusCode})";
                _lastError = false;
                // The inputs are cleared only on success, so a failed message stays in place for a
                // retry; the channel choice is kept either way.
                _message = ""; _title = "";
            }
            else
            {
                _lastResult = $"✗ Failed: {r.Error} (HTTP {r.StatusCode})";
                _lastError = true;
            }
        }
        catch (Exception ex) { _lastResult = $"✗ {ex.GetType().Name}: {ex.Message}"; _lastError = true; }
        finally { _busy = false; }
    }

    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
