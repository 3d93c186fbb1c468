using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using VulcanShared.Model;
using VulcanShared.Services;
using VulcanShared.Services.ExternalAuth;

namespace VulcanShared.Pages;

/// <summary>
/// The sign-in (and password reset) form. The account server (a stand-in here, OfflineAccountServer) signs the
/// name in; the window then shows the account's layout, or its brains list. Sign-in with the browser signs in the code
/// that the browser's sign-in hands back.
/// </summary>
public class LoginPage : ComponentBase, IPageContext
{
    private string _user = "", _password = "";
    private string? _error;

    [Parameter] public EventCallback<NavigateToBrainEventArgs> OnNavigateToBrain { get; set; }
    [Parameter] public Action<Guid>? OnSuccessfulLogin { get; set; }
    [Inject] AccountSwitchService AccountSwitchService { get; set; } = null!;
    [Inject] VulcanClientInfo ClientInfo { get; set; } = null!;
    [Inject] ICircuitContext CircuitContext { get; set; } = null!;
    [Inject] NavigationManager NavigationManager { get; set; } = null!;
    [Inject] IExternalAuthProvider ExternalAuthProvider { get; set; } = null!;

    private async Task SignIn()
    {
        if (_user.Trim().Length == 0 || _password.Length == 0)
        {
            _error = "Enter your email or username and your password.";
            return;
        }
        var (success, error, layoutRestored) = await AccountSwitchService.SignInAsync(_user, _password, CircuitContext.WindowId);
        _error = success ? null : "Sign-in failed: " + error;
        if (!success)
            return;
        OnSuccessfulLogin?.Invoke(ClientInfo.UserId);
        // Without a stored layout the window goes on in this tab, to the account's brains list.
        if (!layoutRestored)
            NavigationManager.NavigateTo("/brains");
    }

    private async Task SignInWithBrowser()
    {
        string? code;
        try { code = await ExternalAuthProvider.SignInAsync(); }
        catch (OperationCanceledException) { return; } // another sign-in with the browser took its place
        if (code == null)
        {
            _error = "Sign-in with the browser did not finish.";
            return;
        }
        (_user, _password) = (code, code);
        await SignIn();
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
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "browser-sign-in");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create(this, SignInWithBrowser));
        builder.AddContent(19, "Sign in with your browser");
        builder.CloseElement();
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
