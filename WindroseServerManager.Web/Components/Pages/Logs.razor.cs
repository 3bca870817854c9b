/*
 * Shows the tail of one of four log files in a Blazor page rendered interactively on the server.
 * The source buttons and the Reload button all lead into Reload. Reload maps the current source to
 * a path through ResolvePath and the injected AppSettings. It then fills the _content,
 * _resolvedPath, _error and _fileSize fields, which BuildRenderTree reads on the next render.
 * Reload also runs once in OnInitialized, so the first render already shows the server log.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using WindroseServerManager.Core.Config;

namespace WindroseServerManager.Web.Components.Pages;

[Route("/logs")]
[Logs.InteractiveServerRenderMode]
public class Logs : ComponentBase
{
    /// <summary>
    /// Selected log key. ResolvePath maps only "server", "manager", "rcon" and "audit" to a path,
    /// and anything else to an empty path.
    /// </summary>
    private string _source = "server";
    /// <summary>
    /// How many trailing lines to show. The number input writes this field directly, but the shown
    /// text only changes on the next Reload or source switch.
    /// </summary>
    private int _lines = 200;
    /// <summary>
    /// Placeholder until the first Reload replaces it with file text, a not-found note, or an empty
    /// string after an error.
    /// </summary>
    private string _content = "(loading)";
    private string _resolvedPath = "";
    private string _error = "";
    /// <summary>
    /// Null hides the byte count. Reload clears it first, so a missing file or a failed read shows
    /// no stale size.
    /// </summary>
    private long? _fileSize;

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff can match elements across
    /// renders. Keep them unique and in ascending order when changing the tree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Logs — Windrose Server Manager")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Logs</h1>\n\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "margin-bottom:12px;");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSource("server")));
        // Each source button gets the blue background only when its key equals _source; otherwise
        // it is grey.
        builder.AddAttribute(9, "style", SourceButtonStyle("server", "margin-right:4px; "));
        builder.AddMarkupContent(10, "\n        R5.log (server)\n    ");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n    ");

        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSource("manager")));
        builder.AddAttribute(14, "style", SourceButtonStyle("manager", "margin-right:4px; "));
        builder.AddMarkupContent(15, "\n        wsm-*.log (manager)\n    ");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n    ");

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSource("rcon")));
        builder.AddAttribute(19, "style", SourceButtonStyle("rcon", "margin-right:4px; "));
        builder.AddMarkupContent(20, "\n        rcon.log (DLL)\n    ");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n    ");

        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSource("audit")));
        builder.AddAttribute(24, "style", SourceButtonStyle("audit", ""));
        builder.AddMarkupContent(25, "\n        audit.log (admin actions)\n    ");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n    ");

        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "style", "margin-left:16px;");
        builder.AddMarkupContent(29, "Lines:\n        ");
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "type", "number");
        builder.AddAttribute(32, "min", "50");
        builder.AddAttribute(33, "max", "5000");
        builder.AddAttribute(34, "style", "width:80px;");
        // Formatted and parsed with the invariant culture, so the number round-trips the same way
        // whatever the server's locale.
        builder.AddAttribute(35, "value", BindConverter.FormatValue(_lines, CultureInfo.InvariantCulture));
        builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _lines = value, _lines, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n    ");

        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnReload));
        builder.AddAttribute(40, "style", "padding:6px 12px; margin-left:6px; background:#2c3e50; color:white; border:none; border-radius:4px; cursor:pointer;");
        builder.AddMarkupContent(41, "\n        Reload\n    ");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "style", "color:#e74c3c; margin-bottom:8px;");
            builder.AddContent(44, _error);
            builder.CloseElement();
        }

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "style", "font-size:0.85em; color:var(--color-text-muted); margin-bottom:8px;");
        builder.AddMarkupContent(47, "\n    Source: ");
        builder.OpenElement(48, "code");
        builder.AddContent(49, _resolvedPath);
        builder.CloseElement();
        if (_fileSize is long size)
        {
            builder.OpenElement(50, "span");
            builder.AddMarkupContent(51, " · ");
            // N0 adds group separators with no decimals, so 1234567 shows as 1,234,567 under a
            // comma-grouping culture.
            builder.AddContent(52, $"{size:N0}");
            builder.AddContent(53, " bytes");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n\n");

        builder.OpenElement(55, "pre");
        builder.AddAttribute(56, "style", "background:var(--color-pre-bg); color:var(--color-pre-text); padding:12px; max-height:600px; overflow:auto; font-size:0.85em; line-height:1.4;");
        builder.AddContent(57, _content);
        builder.CloseElement();
    }

    private string SourceButtonStyle(string source, string margin) =>
        "padding:6px 12px; " + margin + "background:" + (_source == source ? "#3498db" : "#bdc3c7") +
        "; color:white; border:none; border-radius:4px; cursor:pointer;";

    protected override void OnInitialized()
    {
        Reload();
    }

    private void SetSource(string s)
    {
        _source = s;
        Reload();
    }

    private void OnReload() => Reload();

    /// <summary>
    /// Resets the error and size, then either reports a missing file or reads the tail. Any
    /// exception becomes an error message with cleared content instead of reaching the renderer.
    /// </summary>
    private void Reload()
    {
        _error = "";
        _fileSize = null;
        try
        {
            _resolvedPath = ResolvePath();
            // An unknown source resolves to an empty path, which fails this check and shows the
            // not-found note with nothing after "at".
            if (!File.Exists(_resolvedPath))
            {
                _content = "(file not found at " + _resolvedPath + ")";
                return;
            }
            var fi = new FileInfo(_resolvedPath);
            _fileSize = fi.Length;

            // Tail-read: avoid loading multi-MB log files
            using var fs = new FileStream(_resolvedPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // If file > 1 MB, seek to last ~1 MB
            if (fs.Length > 1024 * 1024)
                fs.Seek(-1024 * 1024, SeekOrigin.End);
            using var reader = new StreamReader(fs);
            var full = reader.ReadToEnd();
            // Splitting on '\n' leaves any '\r' at line ends in place. A trailing newline produces
            // an empty last element, which counts toward the line total.
            var all = full.Split('\n');
            // For example, 1,000 lines with _lines = 200 gives take = 200 and the last 200
            // elements, while 30 lines gives take = 30, so the whole text is shown.
            var take = Math.Min(_lines, all.Length);
            _content = string.Join('\n', all[^take..]);
        }
        catch (Exception ex)
        {
            // Only the exception type name and message are shown, not the stack trace.
            _error = ex.GetType().Name + ": " + ex.Message;
            _content = "";
        }
    }

    /// <summary>
    /// The manager and audit paths are relative, so they resolve against the process working
    /// directory. The manager file name uses the current local date as yyyyMMdd, so after midnight
    /// the page looks for the new day's file.
    /// </summary>
    private string ResolvePath()
    {
        return _source switch
        {
            "server"  => string.IsNullOrWhiteSpace(Settings.ServerInstall.R5LogPath)
                          ? Path.Combine(Settings.ServerInstall.InstallRoot, "R5", "Saved", "Logs", "R5.log")
                          : Settings.ServerInstall.R5LogPath,
            "manager" => Path.Combine("logs", $"wsm-{DateTime.Now:yyyyMMdd}.log"),
            "rcon"    => Path.Combine(Settings.ServerInstall.InstallRoot, "R5", "Binaries", "Win64", "windrosercon", "rcon.log"),
            "audit"   => Path.Combine("data", "audit.log"),
            _         => "",
        };
    }

    [Inject] private IOptions<AppSettings> SettingsOpt { get; set; } = default!;
    /// <summary>
    /// Reads the options value on every access instead of keeping a copy.
    /// </summary>
    private AppSettings Settings => SettingsOpt.Value;

    /// <summary>
    /// Nested attribute that gives the component the interactive server render mode, so its click
    /// handlers run on the server over the live connection.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
