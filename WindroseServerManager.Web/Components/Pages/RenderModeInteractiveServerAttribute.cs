using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace WindroseServerManager.Web.Components.Pages;

/// <summary>
/// Gives a page interactive server rendering, so its event handlers run over the circuit.
/// </summary>
public sealed class RenderModeInteractiveServerAttribute : RenderModeAttribute
{
    public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
}
