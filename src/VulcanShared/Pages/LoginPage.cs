using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Sys.Logging;

namespace VulcanShared.Pages;

/// <summary>
/// The sign-in (and password reset) form. Sign-in is checked by the account server, which can't be
/// reached here, so every attempt is refused and the app stays with the local signed-out user.
/// </summary>
public class LoginPage : ComponentBase, IPageContext
{
    private static readonly ILogger logger = LogManager.GetLogger("VulcanShared.Pages.LoginPage");
    private string _user = "", _password = "";
    private string? _error;

    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
    [Parameter] public Action<Guid>? OnSuccessfulLogin { get; set; }

    private void SignIn()
    {
        logger.Warn(LogMessage.Create($"Sign-in of '{_user}' refused: the account server can't be reached"));
        _error = "Sign-in failed: the account server can't be reached.";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "class", "login-form p-4");
        builder.AddAttribute(2, "onsubmit", EventCallback.Factory.Create(this, SignIn));
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "name", "user");
        builder.AddAttribute(5, "placeholder", "Email or username");
        builder.AddAttribute(6, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _user = e.Value?.ToString() ?? ""));
        builder.CloseElement();
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "name", "password");
        builder.AddAttribute(9, "type", "password");
        builder.AddAttribute(10, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _password = e.Value?.ToString() ?? ""));
        builder.CloseElement();
        builder.AddMarkupContent(11, "<button type=\"submit\" class=\"sign-in\">Sign in</button>");
        if (_error != null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "error");
            builder.AddContent(14, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
