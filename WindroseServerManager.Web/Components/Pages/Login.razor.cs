/*
 * Renders the sign-in page inside an empty layout, reachable without authentication. The password
 * form is static markup that the browser posts to /api/login, so no component handler takes part
 * in signing in. Two optional query-string flags add error lines below the form.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WindroseServerManager.Web.Components.Layout;

namespace WindroseServerManager.Web.Components.Pages;

/// <summary>
/// AllowAnonymous lets the page render before the user has signed in.
/// </summary>
[AllowAnonymous]
[Route("/login")]
[Layout(typeof(EmptyLayout))]
public class Login : ComponentBase
{
    /// <summary>
    /// Any non-empty value turns a flag on, so both "?bad=1" and "?bad=x" show the wrong-password
    /// line, and both flags can show together.
    /// </summary>
    [SupplyParameterFromQuery(Name = "bad")]    public string? BadParam    { get; set; }
    [SupplyParameterFromQuery(Name = "locked")] public string? LockedParam { get; set; }

    private bool Bad    => !string.IsNullOrEmpty(BadParam);
    private bool Locked => !string.IsNullOrEmpty(LockedParam);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddMarkupContent(2, "Sign in — Windrose Server Manager")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "max-width:380px; margin:80px auto; padding:32px; border:1px solid var(--color-border); border-radius:8px; background:white; font-family:sans-serif;");
        builder.AddMarkupContent(6, "<div style=\"text-align:center; margin-bottom:24px;\"><img src=\"icon.png\" alt=\"WSM\" style=\"width:64px; height:64px;\">\n        <h1 style=\"margin:8px 0 0 0; font-size:1.4em;\">Windrose Server Manager</h1></div>\n\n    ");
        // The input named "password" is the field the form sends to /api/login as a normal browser
        // post.
        builder.AddMarkupContent(7, "<form action=\"/api/login\" method=\"post\"><div style=\"margin-bottom:12px;\"><label style=\"display:block; margin-bottom:4px; font-weight:bold;\">Password</label>\n            <input type=\"password\" name=\"password\" autofocus required style=\"width:100%; padding:8px; box-sizing:border-box; border:1px solid var(--color-border); border-radius:4px;\"></div>\n        <button type=\"submit\" style=\"width:100%; padding:10px; background:#2c3e50; color:white; border:none; border-radius:4px; cursor:pointer; font-size:1em;\">\n            Sign in\n        </button></form>");

        if (Bad)
        {
            builder.AddMarkupContent(8, "<div style=\"margin-top:12px; color:#e74c3c; text-align:center; font-size:0.9em;\">\n            Wrong password.\n        </div>");
        }
        if (Locked)
        {
            builder.AddMarkupContent(9, "<div style=\"margin-top:12px; color:#e74c3c; text-align:center; font-size:0.9em;\">\n            Too many failed attempts. Try again later.\n        </div>");
        }

        // Static hint text pointing to the settings key that holds the configured password.
        builder.AddMarkupContent(10, "<div style=\"margin-top:24px; padding-top:16px; border-top:1px solid #eee; font-size:0.8em; color:var(--color-text-muted); text-align:center;\">\n        Configured password lives in <code>appsettings.Local.json</code> under\n        <code>AppSettings.Auth.Password</code>.\n    </div>");
        builder.CloseElement();
    }
}
