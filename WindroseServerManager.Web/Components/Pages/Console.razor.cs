/*
 * Provides a free-form RCON console. Each submitted command is trimmed, written to the admin audit
 * log and sent through the injected client. Its reply or error is then pushed onto an in-memory
 * history shown newest first. The history lives only in this component instance, so it is gone
 * when the circuit ends. _busy is shared between the submit handler and the render code: it greys
 * out the Run button and turns away a second submit while one is awaited.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WindroseServerManager.Web.Infrastructure;
using WindroseServerManager.Rcon;

namespace WindroseServerManager.Web.Components.Pages;

[Route("/console")]
[RenderModeInteractiveServer]
public class Console : ComponentBase
{
    private string _command = "";
    private bool _busy;
    /// <summary>
    /// Newest entry sits at index 0; entries are only ever added, never removed.
    /// </summary>
    private readonly List<HistoryEntry> _history = new();

    [Inject] private AdminActionLog Audit { get; set; } = null!;
    [Inject] private IRconClient Rcon { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            titleBuilder.AddMarkupContent(2, "RCON console — Windrose Server Manager")));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.AddMarkupContent(4, "<h1>Manual RCON console</h1>\n\n");
        __builder.AddMarkupContent(5, "<p>\n    Sends the typed command directly to <code>WindroseRCON</code>. Available commands per the DLL:\n    <code>help</code>, <code>info</code>, <code>showplayers</code>, <code>kick &lt;account_id&gt;</code>,\n    <code>ban &lt;account_id&gt; [reason]</code>, <code>unban &lt;account_id&gt;</code>,\n    <code>banlist</code>, <code>getpos &lt;account_id&gt;</code>.\n</p>\n\n");

        __builder.OpenElement(6, "form");
        __builder.AddAttribute(7, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, OnSubmit));
        // Stops the browser's own form post, so Enter or Run only triggers OnSubmit over the
        // circuit.
        __builder.AddEventPreventDefaultAttribute(8, "onsubmit", true);
        __builder.OpenElement(9, "input");
        __builder.AddAttribute(10, "type", "text");
        __builder.AddAttribute(11, "placeholder", "e.g. info");
        __builder.AddAttribute(12, "autofocus");
        __builder.AddAttribute(13, "style", "width:400px; padding:6px; font-family:monospace;");
        __builder.AddAttribute(14, "value", BindConverter.FormatValue(_command));
        __builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, value => _command = value, _command));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\n    ");
        __builder.OpenElement(17, "button");
        __builder.AddAttribute(18, "type", "submit");
        __builder.AddAttribute(19, "disabled", _busy);
        __builder.AddAttribute(20, "style", $"padding:6px 14px; margin-left:6px; background:#3498db; color:white; border:none; border-radius:4px; cursor:{(_busy ? "not-allowed" : "pointer")};");
        __builder.AddContent(21, _busy ? "..." : "Run");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\n\n");
        __builder.AddMarkupContent(23, "<h2>History</h2>");

        // The early return ends rendering after the placeholder, so anything meant to appear in
        // every case must be added above this check.
        if (_history.Count == 0)
        {
            __builder.AddMarkupContent(24, "<p><em>No commands yet.</em></p>");
            return;
        }

        foreach (var entry in _history)
        {
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "style", "margin-bottom:12px; border:1px solid var(--color-border); border-radius:4px; padding:8px; background:var(--color-bg-elev);");
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "style", "font-family:monospace; font-weight:bold; color:#3498db;");
            __builder.OpenElement(29, "span");
            __builder.AddAttribute(30, "style", "color:var(--color-text-muted);");
            __builder.AddContent(31, "[");
            __builder.AddContent(32, entry.At.ToLocalTime().ToString("HH:mm:ss"));
            __builder.AddContent(33, "]");
            __builder.CloseElement();
            __builder.AddContent(34, " > ");
            __builder.AddContent(35, entry.Command);
            __builder.CloseElement();
            __builder.AddMarkupContent(36, "\n            ");
            __builder.OpenElement(37, "pre");
            __builder.AddAttribute(38, "style", $"margin:6px 0 0 0; padding:6px; background:white; border:1px solid var(--color-border-soft); font-size:0.9em; white-space:pre-wrap; color:{(entry.IsError ? "#e74c3c" : "#222")};");
            __builder.AddContent(39, entry.Response);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Clears the input before awaiting, so the box is already empty while the command runs.
    /// Example: "  info " is sent, logged and recorded as "info". A failure becomes an error entry
    /// whose text is the exception's type name, a colon, and its message.
    /// </summary>
    private async Task OnSubmit()
    {
        if (string.IsNullOrWhiteSpace(_command) || _busy) return;
        var cmd = _command.Trim();
        _command = "";
        _busy = true;

        // Logged with no account and before execution, so commands that then fail are audited too.
        Audit.Log("rcon.console", null, cmd);
        try
        {
            var response = await Rcon.ExecuteAsync(cmd);
            _history.Insert(0, new HistoryEntry(DateTimeOffset.UtcNow, cmd, response, IsError: false));
        }
        catch (Exception ex)
        {
            _history.Insert(0, new HistoryEntry(DateTimeOffset.UtcNow, cmd, $"{ex.GetType().Name}: {ex.Message}", IsError: true));
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// IsError switches the reply text to red in the history view; At is stored in UTC and shown as
    /// local HH:mm:ss.
    /// </summary>
    private record HistoryEntry(DateTimeOffset At, string Command, string Response, bool IsError);
}
