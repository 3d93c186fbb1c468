using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Pages;

/// <summary>The page a signed-out user starts on: a welcome, the sign-in form and a link to create an account.</summary>
public class WelcomePage : ComponentBase, IPageContext
{
    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
    [Parameter] public Action<Guid>? OnSuccessfulLogin { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "welcome-page p-4");
        builder.AddMarkupContent(2, "<h1>Welcome</h1><p>Sign in to open your brains.</p>");
        builder.OpenComponent<LoginPage>(3);
        builder.AddComponentParameter(4, nameof(LoginPage.OnNavigateToBrain), OnNavigateToBrain);
        builder.AddComponentParameter(5, nameof(LoginPage.OnSuccessfulLogin), OnSuccessfulLogin);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "<a href=\"/create-account\">Create an account</a>");
        builder.CloseElement();
    }
}
