/*
 * Layout that renders only the routed page body, adding no surrounding markup of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Oblatix.ManicTime.Server.Setup.Pages.Layouts
{
    public class ExitLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddContent(0, Body);
        }
    }
}
