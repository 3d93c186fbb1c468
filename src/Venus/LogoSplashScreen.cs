using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Venus.Controls;

namespace Venus;

/// <summary>The logo centred on an empty screen, shown while the app starts.</summary>
public class LogoSplashScreen : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "logo-splash flex items-center justify-center h-screen");
        builder.OpenComponent<WelreLioLogo>(2);
        builder.AddComponentParameter(3, nameof(WelreLioLogo.ShowFullLogoOnNarrowScreens), true);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
