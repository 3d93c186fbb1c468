using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Pages.Account;

/// <summary>
/// The sign-up form. Accounts are made by the account server, which can't be reached here,
/// so every sign-up is refused.
/// </summary>
public class CreateAccountPage : ComponentBase
{
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "class", "create-account-form p-4");
        builder.AddAttribute(2, "onsubmit", EventCallback.Factory.Create(this, () => _error = "Creating an account failed: the account server can't be reached."));
        builder.AddMarkupContent(3, "<h1>Create account</h1><input name=\"email\" placeholder=\"Email\" /><input name=\"password\" type=\"password\" /><button type=\"submit\" class=\"create-account\">Create account</button>");
        if (_error != null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "error");
            builder.AddContent(6, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
