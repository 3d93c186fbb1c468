using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Client.Model;

namespace VulcanShared.Services;

/// <summary>The account row of the account menu: who is signed in, or that no one is.</summary>
public class AccountInfoWidget : ComponentBase
{
    [Parameter] public Account? Account { get; set; }
    [Parameter] public Action? OnClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var signedIn = Account?.UserId is { } id && id != Account.LOCAL_USER_ID;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "account-info");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, () => OnClick?.Invoke()));
        builder.AddContent(3, signedIn ? $"{Account!.FirstName} {Account.LastName} ({Account.EmailAddress})".Trim() : "Not signed in");
        builder.CloseElement();
    }
}
