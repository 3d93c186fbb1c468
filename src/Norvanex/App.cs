/*
 * Sets up the application root. A ChannelSignInGuard is rendered first, as a sibling ahead of the
 * Router. The Router matches the current address against routable components from this assembly
 * and two more. A match is shown through RouteView with the shared layout, and focus then moves to
 * the page heading. No match shows a "Not found" title and an alert inside the same layout.
 */
using Deku.Services.Controls;
using Microsoft.AspNetCore.Components;
using System.Reflection;
using VulcanShared;

namespace Norvanex
{
    public class App : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The guard gets no parameters and no child content, so it sits beside the routed page
            // rather than wrapping it.
            __builder.OpenComponent<Deku.Services.Controls.ChannelSignInGuard>(0);
            __builder.CloseComponent();
            __builder.AddMarkupContent(1, "\n\n");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(2);
            __builder.AddComponentParameter(3, "AppAssembly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Reflection.Assembly>(typeof(Norvanex.App).Assembly));
            // Routes are also collected from the assemblies that define MainLayout and ErrorPage,
            // so components carrying a Route attribute there are reachable from this app.
            __builder.AddComponentParameter(4, "AdditionalAssemblies", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Reflection.Assembly>>((System.Collections.Generic.IEnumerable<System.Reflection.Assembly>)new System.Reflection.Assembly[] { typeof(MainLayout).Assembly, typeof(ErrorPage).Assembly }));
            __builder.AddAttribute(5, "Found", (System.MulticastDelegate)new Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>((routeData) => (__builder2) => {
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(6);
                __builder2.AddComponentParameter(7, "RouteData", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                // VulcanShared.MainLayout is named in full here and below, so pages without a
                // layout of their own get the shared one and not Norvanex.Shared.MainLayout.
                __builder2.AddComponentParameter(8, "DefaultLayout", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(VulcanShared.MainLayout)));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(9, "\n        ");
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(10);
                __builder2.AddComponentParameter(11, "RouteData", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                // After each navigation, focus moves to the first element matching the h1
                // selector.
                __builder2.AddComponentParameter(12, "Selector", (object)"h1");
                __builder2.CloseComponent();
            }));
            __builder.AddAttribute(13, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => {
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(14);
                __builder2.AddAttribute(15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                    __builder3.AddContent(16, "Not found");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(17, "\n        ");
                // LayoutView puts the fallback message in the same layout that matched pages use,
                // so the not-found view keeps the surrounding shell.
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.LayoutView>(18);
                __builder2.AddComponentParameter(19, "Layout", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(VulcanShared.MainLayout)));
                __builder2.AddAttribute(20, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 => {
                    __builder3.AddMarkupContent(21, "<p role=\"alert\">Sorry, there\'s nothing at this address.</p>");
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }
}
