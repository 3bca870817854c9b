/*
 * Renders the admin shell: a navigation bar with section links, a theme toggle and a logout form
 * for signed-in users, then the page body inside main, then the error banner. Frames are written
 * in a fixed order. Every Open needs a matching Close in reverse order, and sequence numbers stay
 * constant so Blazor can pair frames across renders.
 */
#nullable disable
namespace WindroseServerManager.Web.Components.Layout
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using global::WindroseServerManager.Web;
    public class MainLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // This nav stays open until the last CloseElement of the bar, so the links and the
            // spacer div nest inside it.
            __builder.OpenElement(0, "nav");
            __builder.AddAttribute(1, "class", "wsm-nav");
            __builder.AddAttribute(2, "b-cakhg6svxa");
            __builder.AddMarkupContent(3, "<a href=\"/\" class=\"brand\" b-cakhg6svxa><img src=\"icon.png\" alt=\"WSM\" b-cakhg6svxa>\n        <span b-cakhg6svxa>Windrose Server Manager</span></a>\n    ");
            // Each link is a static markup block, and a new link needs a sequence number not used
            // elsewhere in this method.
            __builder.AddMarkupContent(4, "<a href=\"/\" class=\"nav-link\" b-cakhg6svxa><i class=\"bi bi-speedometer2\" b-cakhg6svxa></i> Dashboard</a>\n    ");
            __builder.AddMarkupContent(5, "<a href=\"/players\" class=\"nav-link\" b-cakhg6svxa><i class=\"bi bi-people\" b-cakhg6svxa></i> Players</a>\n    ");
            __builder.AddMarkupContent(6, "<a href=\"/bans\" class=\"nav-link\" b-cakhg6svxa><i class=\"bi bi-slash-circle\" b-cakhg6svxa></i> Bans</a>\n    ");
            __builder.AddMarkupContent(7, "<a href=\"/console\" class=\"nav-link\" b-cakhg6svxa><i class=\"bi bi-terminal\" b-cakhg6svxa></i> Console</a>\n    ");
            __builder.AddMarkupContent(8, "<a href=\"/logs\" class=\"nav-link\" b-cakhg6svxa><i class=\"bi bi-file-text\" b-cakhg6svxa></i> Logs</a>\n    ");
            __builder.AddMarkupContent(9, "<a href=\"/schedules\" class=\"nav-link\" b-cakhg6svxa><i class=\"bi bi-calendar-event\" b-cakhg6svxa></i> Schedules</a>\n    ");
            __builder.AddMarkupContent(10, "<a href=\"/announce\" class=\"nav-link\" b-cakhg6svxa><i class=\"bi bi-megaphone\" b-cakhg6svxa></i> Announce</a>\n    ");
            __builder.AddMarkupContent(11, "<a href=\"/integrations\" class=\"nav-link\" b-cakhg6svxa><i class=\"bi bi-plug\" b-cakhg6svxa></i> Integrations</a>\n    ");
            __builder.AddMarkupContent(12, "<a href=\"/routing\" class=\"nav-link\" b-cakhg6svxa><i class=\"bi bi-diagram-3\" b-cakhg6svxa></i> Routing</a>\n\n    ");
            __builder.OpenElement(13, "div");
            __builder.AddAttribute(14, "class", "nav-spacer");
            __builder.AddAttribute(15, "b-cakhg6svxa");
            // The onclick is a plain DOM handler, not a Blazor event, and the window.wsmTheme
            // check makes a click do nothing if that script is absent.
            __builder.AddMarkupContent(16, "<button class=\"theme-btn\" type=\"button\" onclick=\"window.wsmTheme && window.wsmTheme.toggle();\" title=\"Toggle dark/light theme\" b-cakhg6svxa><i class=\"bi bi-moon\" b-cakhg6svxa></i><i class=\"bi bi-sun\" b-cakhg6svxa></i></button>\n        ");
            // Only an Authorized fragment is supplied, so visitors who are not signed in get no
            // logout control.
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(17);
            __builder.AddAttribute(18, "Authorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((Microsoft.AspNetCore.Components.Authorization.AuthenticationState context) => (__builder2) => {
                // Logout is an ordinary form POST to /api/logout, a full page request outside
                // Blazor's event handling.
                __builder2.AddMarkupContent(19, "<form action=\"/api/logout\" method=\"post\" style=\"display:inline;\" b-cakhg6svxa><button type=\"submit\" class=\"logout-btn\" b-cakhg6svxa><i class=\"bi bi-box-arrow-right\" b-cakhg6svxa></i> Logout</button></form>");
            }
            ));
            // Closes AuthorizeView, then the spacer div, then nav, in reverse of their opening
            // order.
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\n\n");
            __builder.OpenElement(21, "main");
            __builder.AddAttribute(22, "class", "wsm-main");
            __builder.AddAttribute(23, "b-cakhg6svxa");
            // Body is the routed page's content, placed inside main.
            __builder.AddContent(24, Body);
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\n\n");
            // Blazor shows the element with this id when an unhandled error occurs, and Reload's
            // empty href reloads the current page.
            __builder.AddMarkupContent(26, "<div id=\"blazor-error-ui\" b-cakhg6svxa>\n    An unhandled error has occurred.\n    <a href class=\"reload\" b-cakhg6svxa>Reload</a>\n    <a class=\"dismiss\" b-cakhg6svxa>🗙</a></div>");
        }
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IJSRuntime JS { get; set; }
    }
}
