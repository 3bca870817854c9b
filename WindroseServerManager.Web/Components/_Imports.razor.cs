/*
 * Declares an empty component class with no members or markup.
 */
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using WindroseServerManager.Web.Components;

namespace WindroseServerManager.Web.Components;

public class _Imports : ComponentBase
{
}
