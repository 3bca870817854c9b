/*
 * Renders a page listing every known event type next to the Discord channel names it routes to,
 * lets an operator edit one type's channels at a time, and resets all rules from settings. Each
 * render rebuilds the table from fresh snapshots of the rule store and channel store plus the
 * configured settings, so nothing shown is kept between renders. Editing runs through shared
 * component state: OnEdit records the type and a working copy of its channels, the checkboxes
 * change that copy through OnToggleChannel, and OnSaveEdit writes it to the rule store, logs an
 * audit entry and clears the edit state. OnCancelEdit clears the edit state without writing. Reset
 * asks for a browser confirmation before replacing the whole rule store with the settings' routing
 * list, and save and reset both report through a shared message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.JSInterop;
using WindroseServerManager.Core.Config;
using WindroseServerManager.Discord;

namespace WindroseServerManager.Web.Components.Pages;

/// <summary>
/// Served at /routing, with interactive server rendering chosen by the private nested attribute
/// below, so the button and checkbox handlers run on the server.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/routing")]
[InteractiveServerRenderMode]
public class Routing : Microsoft.AspNetCore.Components.ComponentBase
{
    /// <summary>
    /// Event type of the row in edit mode, or null when every row is read-only; it is compared with
    /// plain string equality, which matches because it is set from the same allTypes entry being
    /// rendered.
    /// </summary>
    private string _editingType;
    /// <summary>
    /// Chooses alert-danger over alert-success for the status message; both save and reset set it
    /// to false.
    /// </summary>
    private bool _isError;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        #pragma warning disable 1998
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(2, "Routing — Windrose Server Manager");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.AddMarkupContent(4, "<h1><i class=\"bi bi-diagram-3\"></i> Event routing</h1>\n\n");
        __builder.AddMarkupContent(5, "<p>\n    Each event type maps to one or more Discord channel names. The router reads from this\n    store first; <code>appsettings.json</code> entries are used as the initial seed and\n    fallback. <strong>Default groups events into 4 channels (server-status, player-activity,\n    announcements, admin-actions)</strong>; split or merge however you like — set channels per event,\n    leave channels empty to silence an event entirely, use <code>*</code> as the event type to\n    catch all.\n</p>");
        // One snapshot per render, so the table reflects store changes made by save or reset as
        // soon as the page re-renders.
        var rules = RuleStore.Snapshot();
        // Keyed ignoring case, so a type listed in settings as "PlayerJoin" still finds a stored
        // rule saved as "playerjoin".
        var ruleByType = rules.ToDictionary(
            r => r.EventType,
            r => r.Channels.ToList(),
            StringComparer.OrdinalIgnoreCase);
        // Union of stored and configured channel names, with blanks dropped, case-duplicates
        // merged and the result sorted; for "Alerts" from the store and "alerts" from settings,
        // Distinct keeps the first, so "Alerts" is shown.
        var knownChannels     = ChannelStore.Snapshot().Select(c => c.Name)
            .Concat(SettingsOpt.Value.DiscordChannels.Select(c => c.Name))
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Event types come from both settings and stored rules; a type found only in settings has
        // no entry in ruleByType and so shows with no channels.
        var allTypes = SettingsOpt.Value.Routing.Select(r => r.EventType)
            .Concat(rules.Select(r => r.EventType))
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Only a warning: the table still renders, and in edit mode a row then has no checkboxes
        // to offer.
        if (knownChannels.Count == 0)
        {
            __builder.AddMarkupContent(6, "<div class=\"alert alert-warning\"><i class=\"bi bi-exclamation-triangle\"></i> No Discord channels configured.\n        Add some at <a href=\"/integrations\">/integrations</a> first — routing rules need channels to point at.\n    </div>");
        }
        __builder.OpenElement(7, "section");
        __builder.OpenElement(8, "h2");
        __builder.AddContent(9, "Rules (");
        __builder.AddContent(10, allTypes.Count);
        __builder.AddContent(11, " event types known)");
        __builder.CloseElement();
        if (allTypes.Count == 0)
        {
            __builder.AddMarkupContent(12, "<p><em>No event types known yet. Defaults will appear after the first manager restart.</em></p>");
        }
        else
        {
            __builder.OpenElement(13, "table");
            __builder.AddMarkupContent(14, "<thead><tr><th>Event type</th>\n                    <th>Routes to channels</th>\n                    <th></th></tr></thead>\n            ");
            __builder.OpenElement(15, "tbody");
            foreach (var evType in allTypes)
            {
                // A type with no stored rule gets an empty list, which the read view shows as
                // silenced.
                var current = ruleByType.GetValueOrDefault(evType) ?? new List<string>();
                // At most one row is in edit mode, since only one type can match _editingType.
                bool isEditing = _editingType == evType;
                __builder.OpenElement(16, "tr");
                __builder.OpenElement(17, "td");
                __builder.OpenElement(18, "code");
                __builder.AddContent(19, evType);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(20, "\n                        ");
                __builder.OpenElement(21, "td");
                if (isEditing)
                {
                    __builder.OpenElement(22, "div");
                    __builder.AddAttribute(23, "style", "display:flex; flex-wrap:wrap; gap:8px;");
                    // Checkboxes are built from knownChannels, not from the rule, so a stored
                    // channel missing from both channel lists gets no checkbox but stays in the
                    // working copy and is saved back.
                    foreach (var ch in knownChannels)
                    {
                        // Membership ignores case, matching how OnToggleChannel adds and removes
                        // names.
                        bool isSelected = _editingChannels.Contains(ch, StringComparer.OrdinalIgnoreCase);
                        __builder.OpenElement(24, "label");
                        __builder.AddAttribute(25, "style", "display:inline-flex; align-items:center; gap:4px; padding:2px 8px; background:" + (isSelected ? "var(--color-success-bg)" : "var(--color-bg)") + "; border:1px solid var(--color-border); border-radius:3px; cursor:pointer;");
                        __builder.OpenElement(26, "input");
                        __builder.AddAttribute(27, "type", "checkbox");
                        __builder.AddAttribute(28, "checked", isSelected);
                        // A checkbox change event carries a bool, hence the cast; ch is the
                        // channel of this iteration, so each checkbox toggles its own name.
                        __builder.AddAttribute(29, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnToggleChannel(ch, (bool)e.Value)));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(30, "\n                                            ");
                        __builder.OpenElement(31, "code");
                        __builder.AddContent(32, ch);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(33, "\n                                ");
                    __builder.AddMarkupContent(34, "<div style=\"margin-top:4px; font-size:0.85em; color: var(--color-text-muted);\">\n                                    Tip: leave all unchecked to silence this event entirely.\n                                </div>");
                }
                else
                {
                    if (current.Count == 0)
                    {
                        __builder.AddMarkupContent(35, "<em style=\"color: var(--color-text-muted);\">— no channels (silenced)</em>");
                    }
                    else
                    {
                        foreach (var ch in current)
                        {
                            // Names absent from knownChannels get warning colours; a rule pointing
                            // at "old-chan" after that channel was removed shows orange.
                            bool known = knownChannels.Contains(ch, StringComparer.OrdinalIgnoreCase);
                            __builder.OpenElement(36, "span");
                            __builder.AddAttribute(37, "style", "margin-right:6px; padding:1px 6px; border-radius:3px; background:" + (known ? "var(--color-success-bg)" : "var(--color-warning-bg)") + "; color:" + (known ? "var(--color-success)" : "var(--color-orange)") + ";");
                            __builder.AddContent(38, ch);
                            __builder.CloseElement();
                        }
                    }
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(39, "\n                        ");
                __builder.OpenElement(40, "td");
                if (isEditing)
                {
                    __builder.OpenElement(41, "button");
                    __builder.AddAttribute(42, "class", "btn btn-sm btn-success");
                    __builder.AddAttribute(43, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnSaveEdit));
                    __builder.AddMarkupContent(44, "<i class=\"bi bi-check-lg\"></i> Save");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(45, "\n                                ");
                    __builder.OpenElement(46, "button");
                    __builder.AddAttribute(47, "class", "btn btn-sm btn-neutral");
                    __builder.AddAttribute(48, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnCancelEdit));
                    __builder.AddMarkupContent(49, "<i class=\"bi bi-x-lg\"></i>");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(50, "button");
                    __builder.AddAttribute(51, "class", "btn btn-sm btn-primary");
                    // Passes the rendered list; OnEdit copies it, so toggling never changes the
                    // list built for this render.
                    __builder.AddAttribute(52, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnEdit(evType, current)));
                    __builder.AddMarkupContent(53, "<i class=\"bi bi-pencil\"></i> Edit");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(54, "\n\n");
        __builder.OpenElement(55, "section");
        __builder.AddMarkupContent(56, "<h2>Reset</h2>\n    ");
        __builder.AddMarkupContent(57, "<p style=\"color: var(--color-text-muted); font-size:0.9em;\">\n        Clear dashboard-managed rules and fall back to <code>appsettings.json</code> defaults\n        (the original 4-channel grouping). Doesn't delete <code>appsettings.json</code> — just\n        removes <code>data/routing-rules.json</code>.\n    </p>\n    ");
        __builder.OpenElement(58, "button");
        __builder.AddAttribute(59, "class", "btn btn-warning");
        __builder.AddAttribute(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnResetToDefaults));
        __builder.AddMarkupContent(61, "<i class=\"bi bi-arrow-counterclockwise\"></i> Reset to appsettings defaults");
        __builder.CloseElement();
        // One message area serves both save and reset results and stays until another action
        // replaces it.
        if (!string.IsNullOrEmpty(_message))
        {
            __builder.OpenElement(62, "div");
            __builder.AddAttribute(63, "class", "alert " + (_isError ? "alert-danger" : "alert-success"));
            __builder.AddAttribute(64, "style", "margin-top:8px;");
            __builder.AddContent(65, _message);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        #pragma warning restore 1998
    }
    /// <summary>
    /// Enters edit mode for one type, working on a copy so Cancel leaves the stored rule untouched,
    /// and clears any earlier status message.
    /// </summary>
    private void OnEdit(string evType, List<string> current)
    {
        _editingType     = evType;
        _editingChannels = current.ToList();   // copy
        _message         = "";
    }
    /// <summary>
    /// Leaves the status message as it was; only the edit state is dropped.
    /// </summary>
    private void OnCancelEdit()
    {
        _editingType     = null;
        _editingChannels = new List<string>();
    }
    /// <summary>
    /// Adding skips a name already present in any casing, and removing deletes every casing; with
    /// ["Alerts"], unchecking "alerts" empties the list.
    /// </summary>
    private void OnToggleChannel(string ch, bool on)
    {
        if (on && !_editingChannels.Contains(ch, StringComparer.OrdinalIgnoreCase))
            _editingChannels.Add(ch);
        else if (!on)
            _editingChannels.RemoveAll(c => string.Equals(c, ch, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Returns without writing when no row is being edited. The store write comes before the audit
    /// entry and message, and the edit state is cleared last so the row returns to read mode
    /// showing the new snapshot.
    /// </summary>
    private void OnSaveEdit()
    {
        if (_editingType is null) return;
        RuleStore.SetChannelsForEvent(_editingType, _editingChannels);
        // The detail joins channel names with commas; an empty selection is logged as
        // "channels=[]", the silenced case.
        Audit.Log("routing.update", _editingType,
            $"channels=[{string.Join(",", _editingChannels)}]");
        _message     = $"✓ Updated routing for '{_editingType}'";
        _isError     = false;
        _editingType = null;
        _editingChannels = new List<string>();
    }
    /// <summary>
    /// Does nothing unless the user confirms; it does not touch the edit state, so a row left in
    /// edit mode stays open.
    /// </summary>
    private async System.Threading.Tasks.Task OnResetToDefaults()
    {
        var ok = await Confirm(
            "Reset all routing rules to appsettings.json defaults? Dashboard-edited rules will be lost.");
        if (!ok) return;
        // Replace the store with the settings-derived list (which is the initial seed).
        RuleStore.Replace(SettingsOpt.Value.Routing);
        // Reset has no single event type to name, so target and detail are null.
        Audit.Log("routing.reset", null, null);
        _message = "✓ Reset to appsettings defaults";
        _isError = false;
    }
    /// <summary>
    /// Shows the browser's built-in confirm dialog through JS interop and returns the user's OK or
    /// Cancel.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> Confirm(string m)
    {
        // If the JS confirm call throws (for example, no browser connection during prerender),
        // this returns false, so the reset does not go ahead. Callers cannot tell a declined
        // prompt from one that never ran.
        try { return await JS.InvokeAsync<bool>("confirm", m); }
        catch { return false; }
    }
    [Microsoft.AspNetCore.Components.Inject]
    private Microsoft.JSInterop.IJSRuntime JS { get; set; }

    [Microsoft.AspNetCore.Components.Inject]
    private Infrastructure.AdminActionLog Audit { get; set; }

    /// <summary>
    /// Settings supply the seed routing list used by reset and extra channel names and event types
    /// for the table.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject]
    private Microsoft.Extensions.Options.IOptions<AppSettings> SettingsOpt { get; set; }

    /// <summary>
    /// Supplies channel names alongside those in settings.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject]
    private DiscordChannelStore ChannelStore { get; set; }

    /// <summary>
    /// Read on every render and written by save and reset.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject]
    private RoutingRuleStore RuleStore { get; set; }

    /// <summary>
    /// Working copy of the selected channels while a row is edited; save and cancel assign a new
    /// list instead of clearing it, so the list already handed to the store is never changed by
    /// later edits.
    /// </summary>
    private List<string> _editingChannels = new List<string>();
    private string _message = "";

    /// <summary>
    /// Gives the Routing class its interactive server render mode through the render-mode attribute
    /// it is marked with.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : Microsoft.AspNetCore.Components.RenderModeAttribute
    {
        public override Microsoft.AspNetCore.Components.IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
    }
}
