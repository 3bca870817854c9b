/*
 * Renders the ban management page, which reads and changes the server's ban list only through RCON
 * commands sent via the injected client. A refresh sends "banlist", keeps the raw reply for
 * display and hands it to BanlistParser for the table. Ban and unban ask the browser to confirm,
 * write an audit entry and send the command. They then reuse the refresh path so the table and
 * status line show the new state. The handlers share the page fields: _busy disables buttons
 * during a call, and _lastResult with _lastError drive the coloured status line under the manual
 * form.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WindroseServerManager.Web.Infrastructure;
using WindroseServerManager.Rcon;

namespace WindroseServerManager.Web.Components.Pages;

/// <summary>
/// Served at /bans and rendered interactively over a server circuit, so every handler below runs on
/// the server and the page's fields last as long as that circuit.
/// </summary>
[Route("/bans")]
[RenderModeInteractiveServer]
public class Bans : ComponentBase
{
    /// <summary>
    /// True while a handler awaits RCON; it disables the refresh, ban and manual unban buttons and
    /// swaps the refresh label for "...".
    /// </summary>
    private bool _busy;
    private string _rawResponse = "";
    /// <summary>
    /// Null until the first successful refresh; while null the page shows only the prompt instead
    /// of the count, table and raw reply. Stored in UTC and converted only when displayed.
    /// </summary>
    private DateTimeOffset? _lastFetched;
    /// <summary>
    /// Parsed form of _rawResponse, replaced together with it on each successful refresh.
    /// </summary>
    private BanlistParser.Result? _bans;
    private string _accountId = "";
    private string _reason = "";
    /// <summary>
    /// The status line is drawn only when _lastResult is non-empty; _lastError picks red over green
    /// for it.
    /// </summary>
    private string _lastResult = "";
    private bool _lastError;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AdminActionLog Audit { get; set; } = null!;
    [Inject] private IRconClient Rcon { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            titleBuilder.AddMarkupContent(2, "Bans — Windrose Server Manager")));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.AddMarkupContent(4, "<h1>Ban management</h1>\n\n");
        __builder.AddMarkupContent(5, "<p>\n    Bans are managed by <code>WindroseRCON</code>'s built-in ban enforcement loop and persisted\n    in <code>windrosercon\\banlist.json</code> on the server. The manager invokes\n    <code>ban</code> / <code>unban</code> via RCON; the DLL handles persistence + enforcement.\n</p>\n\n");

        __builder.OpenElement(6, "button");
        __builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRefresh));
        __builder.AddAttribute(8, "disabled", _busy);
        __builder.AddAttribute(9, "style", $"padding:6px 14px; background:#3498db; color:white; border:none; border-radius:4px; cursor:{(_busy ? "not-allowed" : "pointer")}; margin-bottom:12px;");
        __builder.AddContent(10, _busy ? "..." : "Refresh banlist");
        __builder.CloseElement();

        if (_lastFetched is null)
        {
            __builder.AddMarkupContent(11, "<p><em>Click \"Refresh banlist\" to load the current bans.</em></p>");
        }
        else
        {
            __builder.OpenElement(12, "p");
            __builder.AddContent(13, "Last fetched ");
            // Conversion uses the server's time zone, because rendering runs on the server rather
            // than in the browser.
            __builder.AddContent(14, _lastFetched.Value.ToLocalTime().ToString("HH:mm:ss"));
            __builder.AddMarkupContent(15, " · ");
            __builder.AddContent(16, _bans?.Bans.Count ?? 0);
            __builder.AddContent(17, " bans");
            __builder.CloseElement();

            // An empty list lands here too; the parser's HeaderCount is shown beside the message,
            // or "n/a" when it is null or there is no result.
            if (_bans is null || _bans.Bans.Count == 0)
            {
                __builder.OpenElement(18, "p");
                __builder.OpenElement(19, "em");
                __builder.AddContent(20, "No bans. (Header reported: ");
                __builder.AddContent(21, _bans?.HeaderCount?.ToString() ?? "n/a");
                __builder.AddContent(22, ")");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(23, "table");
                __builder.AddAttribute(24, "style", "width:100%; border-collapse:collapse; margin-bottom:16px;");
                __builder.AddMarkupContent(25, "<thead><tr style=\"text-align:left; border-bottom:1px solid var(--color-border);\"><th style=\"padding:4px 8px;\">Account ID</th>\n                    <th style=\"padding:4px 8px;\">Reason</th>\n                    <th style=\"padding:4px 8px;\"></th></tr></thead>\n            ");
                __builder.OpenElement(26, "tbody");
                // Each row reuses the same sequence numbers, which the renderer's diff requires to
                // stay constant per code position. The click lambda captures the loop variable,
                // which C# gives a fresh copy per iteration, so each Unban button acts on its own
                // row's AccountId, passed untrimmed.
                foreach (var ban in _bans.Bans)
                {
                    __builder.OpenElement(27, "tr");
                    __builder.AddAttribute(28, "style", "border-bottom:1px solid var(--color-border-soft);");
                    __builder.OpenElement(29, "td");
                    __builder.AddAttribute(30, "style", "padding:4px 8px; font-family:monospace; font-size:0.85em;");
                    __builder.OpenElement(31, "code");
                    __builder.AddContent(32, ban.AccountId);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(33, "\n                        ");
                    __builder.OpenElement(34, "td");
                    __builder.AddAttribute(35, "style", "padding:4px 8px;");
                    __builder.AddContent(36, ban.Reason ?? "(no reason)");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(37, "\n                        ");
                    __builder.OpenElement(38, "td");
                    __builder.AddAttribute(39, "style", "padding:4px 8px;");
                    __builder.OpenElement(40, "button");
                    __builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnUnban(ban.AccountId)));
                    __builder.AddAttribute(42, "style", "padding:2px 8px; background:#2ecc71; color:white; border:none; border-radius:3px; cursor:pointer;");
                    __builder.AddMarkupContent(43, "\n                                Unban\n                            ");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // The unparsed reply stays viewable so the table can be checked against exactly what
            // the server sent.
            __builder.OpenElement(44, "details");
            __builder.AddMarkupContent(45, "<summary style=\"cursor:pointer;\">Raw response</summary>\n        ");
            __builder.OpenElement(46, "pre");
            __builder.AddAttribute(47, "style", "background:var(--color-bg-elev); padding:8px; border:1px solid var(--color-border-soft); font-size:0.85em;");
            __builder.AddContent(48, _rawResponse);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.AddMarkupContent(49, "<h2 style=\"margin-top:24px;\">Manual ban / unban</h2>\n\n");

        __builder.OpenElement(50, "div");
        __builder.AddAttribute(51, "style", "margin-bottom:8px;");
        __builder.OpenElement(52, "label");
        __builder.AddMarkupContent(53, "Account ID:\n        ");
        __builder.OpenElement(54, "input");
        __builder.AddAttribute(55, "type", "text");
        __builder.AddAttribute(56, "placeholder", "32-char hex");
        __builder.AddAttribute(57, "style", "width:280px; font-family:monospace;");
        // The binder writes _accountId only on the change event, when the field loses focus or
        // Enter commits it, so the Ban and Unban buttons' disabled state follows that rather than
        // each keystroke.
        __builder.AddAttribute(58, "value", BindConverter.FormatValue(_accountId));
        __builder.AddAttribute(59, "onchange", EventCallback.Factory.CreateBinder(this, value => _accountId = value, _accountId));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(60, "\n");

        __builder.OpenElement(61, "div");
        __builder.AddAttribute(62, "style", "margin-bottom:8px;");
        __builder.OpenElement(63, "label");
        __builder.AddMarkupContent(64, "Reason (for ban):\n        ");
        __builder.OpenElement(65, "input");
        __builder.AddAttribute(66, "type", "text");
        __builder.AddAttribute(67, "placeholder", "optional");
        __builder.AddAttribute(68, "style", "width:280px;");
        __builder.AddAttribute(69, "value", BindConverter.FormatValue(_reason));
        __builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, value => _reason = value, _reason));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(71, "\n\n");

        __builder.OpenElement(72, "button");
        __builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBan));
        // A blank or whitespace-only ID keeps this button and the manual Unban button disabled.
        __builder.AddAttribute(74, "disabled", _busy || string.IsNullOrWhiteSpace(_accountId));
        __builder.AddAttribute(75, "style", "padding:6px 14px; background:#e74c3c; color:white; border:none; border-radius:4px; cursor:pointer; margin-right:6px;");
        __builder.AddMarkupContent(76, "\n    Ban\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(77, "\n");
        __builder.OpenElement(78, "button");
        __builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnUnbanManual));
        __builder.AddAttribute(80, "disabled", _busy || string.IsNullOrWhiteSpace(_accountId));
        __builder.AddAttribute(81, "style", "padding:6px 14px; background:#2ecc71; color:white; border:none; border-radius:4px; cursor:pointer;");
        __builder.AddMarkupContent(82, "\n    Unban\n");
        __builder.CloseElement();

        if (!string.IsNullOrEmpty(_lastResult))
        {
            __builder.OpenElement(83, "div");
            __builder.AddAttribute(84, "style", $"margin-top:8px; color:{(_lastError ? "#e74c3c" : "#2ecc71")};");
            __builder.AddContent(85, _lastResult);
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Asks the browser to confirm. If the JS call fails (for example during prerender or after the
    /// circuit drops), the action does not go ahead.
    /// </summary>
    private async Task<bool> Confirm(string message)
    {
        try { return await JS.InvokeAsync<bool>("confirm", message); }
        catch { return false; }
    }

    /// <summary>
    /// Sends "banlist" and replaces the raw reply, parsed list and fetch time together only on
    /// success; on failure the previous table stays and the error goes to the status line. Success
    /// clears _lastResult but leaves _lastError unchanged, which is why the ban and unban handlers
    /// set _lastError to false before calling this.
    /// </summary>
    private async Task OnRefresh()
    {
        _busy = true;
        try
        {
            _rawResponse = await Rcon.ExecuteAsync("banlist");
            _bans = BanlistParser.Parse(_rawResponse);
            _lastFetched = DateTimeOffset.UtcNow;
            _lastResult = "";
        }
        catch (Exception ex)
        {
            _lastResult = $"banlist failed: {ex.Message}";
            _lastError = true;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OnBan()
    {
        // Cancelling, or a failed confirm call, returns before anything is logged or sent.
        var ok = await Confirm($"BAN account {_accountId.Trim()}?");
        if (!ok) return;

        // The audit entry is written before the command runs, so it exists even when RCON then
        // fails; the reason is recorded untrimmed.
        Audit.Log("player.ban", _accountId.Trim(), $"reason='{_reason}'");
        _busy = true;
        try
        {
            // Example: ID " ab12 " with reason "cheat" gives "ban ab12 cheat"; with a blank reason
            // it gives just "ban ab12".
            var cmd = string.IsNullOrWhiteSpace(_reason)
                ? $"ban {_accountId.Trim()}"
                : $"ban {_accountId.Trim()} {_reason.Trim()}";
            var resp = await Rcon.ExecuteAsync(cmd);
            _lastError = false;
            // Reloads the list so the table reflects the change. If that refresh fails, its error
            // stays shown and _lastError becomes true; otherwise the command's reply is shown.
            await OnRefresh();
            if (!_lastError) _lastResult = $"✓ {resp.Trim()}";
        }
        catch (Exception ex)
        {
            _lastResult = $"ban failed: {ex.Message}";
            _lastError = true;
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OnUnbanManual()
    {
        // Trims the typed ID here, while table rows pass their parsed ID straight to OnUnban.
        await OnUnban(_accountId.Trim());
    }

    /// <summary>
    /// Shared by the row buttons and the manual form. It confirms, audits, sends "unban", then
    /// refreshes, with the same status rules as OnBan: the command's reply is shown only if the
    /// refresh succeeded.
    /// </summary>
    private async Task OnUnban(string accountId)
    {
        var ok = await Confirm($"Unban {accountId}?");
        if (!ok) return;

        Audit.Log("player.unban", accountId);
        _busy = true;
        try
        {
            var resp = await Rcon.ExecuteAsync($"unban {accountId}");
            _lastError = false;
            await OnRefresh();
            if (!_lastError) _lastResult = $"✓ {resp.Trim()}";
        }
        catch (Exception ex)
        {
            _lastResult = $"unban failed: {ex.Message}";
            _lastError = true;
        }
        finally
        {
            _busy = false;
        }
    }
}
