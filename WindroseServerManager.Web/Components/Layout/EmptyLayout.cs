/*
 * Renders only the routed page body with no surrounding markup, so a page using this layout gets
 * no nav bar, main wrapper or error banner.
 */
#nullable disable
namespace WindroseServerManager.Web.Components.Layout
{
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using global::WindroseServerManager.Web;
    public class EmptyLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.AddContent(0, Body);
        }
    }
}
