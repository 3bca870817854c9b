/*
 * Renders the generic error page and adds a request identifier when one can be found.
 * OnInitialized takes the current Activity's Id and falls back to the request's TraceIdentifier
 * from the cascaded HttpContext. The ID paragraph is omitted when both are null or empty.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;

namespace WindroseServerManager.Web.Components.Pages;

[Route("/Error")]
public class Error : ComponentBase
{
    /// <summary>
    /// Null when no HttpContext is cascaded; then only Activity.Current can supply the ID.
    /// </summary>
    [CascadingParameter] private HttpContext? HttpContext { get; set; }

    private string? RequestId { get; set; }
    private bool ShowRequestId => !string.IsNullOrEmpty(RequestId);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            titleBuilder.AddContent(2, "Error")));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.AddMarkupContent(4, "<h1 class=\"text-danger\">Error.</h1>\n");
        __builder.AddMarkupContent(5, "<h2 class=\"text-danger\">An error occurred while processing your request.</h2>");

        if (ShowRequestId)
        {
            __builder.OpenElement(6, "p");
            __builder.AddMarkupContent(7, "<strong>Request ID:</strong> ");
            __builder.OpenElement(8, "code");
            __builder.AddContent(9, RequestId);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.AddMarkupContent(10, "<h3>Development Mode</h3>\n");
        __builder.AddMarkupContent(11, "<p>\n    Swapping to <strong>Development</strong> environment will display more detailed information about the error that occurred.\n</p>\n");
        __builder.AddMarkupContent(12, "<p><strong>The Development environment shouldn't be enabled for deployed applications.</strong>\n    It can result in displaying sensitive information from exceptions to end users.\n    For local debugging, enable the <strong>Development</strong> environment by setting the <strong>ASPNETCORE_ENVIRONMENT</strong> environment variable to <strong>Development</strong>\n    and restarting the app.\n</p>");
    }

    protected override void OnInitialized() =>
        RequestId = Activity.Current?.Id ?? HttpContext?.TraceIdentifier;
}
