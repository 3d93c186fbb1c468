using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus;

namespace VulcanShared.Pages.BrainView;

/// <summary>The splash shown while a window's first page loads: the logo splash, while IsVisible.</summary>
public class BrainPageSplashScreen : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<LogoSplashScreen>(0);
        builder.AddComponentParameter(1, nameof(LogoSplashScreen.IsVisible), IsVisible);
        builder.CloseComponent();
    }
}
