using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// The window's title-bar toolbar: the main menu button, the tab bar of the window's tabs (from the cascading
/// WindowTabManager); a click activates a tab. Tabs past <see cref="MaxVisibleTabs"/> go behind the overflow button
/// (the product's bar measures its width), and the account button (its menu signs out) or, signed out, the sign-in
/// button. The buttons tell the window's active tab, whose container shows the menus.
/// </summary>
public class NorvanexWindowToolbar : ComponentBase
{
    public const int MaxVisibleTabs = 8;

    [CascadingParameter(Name = "WindowTabManager")] public IWindowTabManager? WindowTabManager { get; set; }
    [Parameter] public bool ShowTabs { get; set; }
    [Inject] private ICircuitMessageBus CircuitMessageBus { get; set; } = null!;
    [Inject] private ElectronCircuitContext CircuitContext { get; set; } = null!;
    [Inject] private VulcanShared.Model.VulcanClientInfo ClientInfo { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "window-toolbar flex");
        Button(builder, "main-menu", "☰");
        if (ShowTabs && WindowTabManager != null)
        {
            foreach (var tab in WindowTabManager.Tabs.Take(MaxVisibleTabs))
            {
                builder.OpenElement(2, "div");
                builder.SetKey(tab.Id);
                builder.AddAttribute(3, "class", tab.Id == WindowTabManager.ActiveTabId ? "tab active" : "tab");
                builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => WindowTabManager.ActivateTabAsync(tab)));
                builder.AddContent(5, tab.BrainName);
                builder.CloseElement();
            }
            if (WindowTabManager.Tabs.Count > MaxVisibleTabs)
                Button(builder, "tab-overflow", "»");
        }
        if (ClientInfo.IsLoggedIn)
            Button(builder, "account", ClientInfo.Account!.Username ?? "Account");
        else
            Button(builder, "login", "Sign In", "/login");
        builder.CloseElement();
    }

    private void Button(RenderTreeBuilder builder, string action, string text, string? payload = null)
    {
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", action);
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => CircuitMessageBus.Publish(
            "toolbar-click:" + action, payload ?? FormattableString.Invariant($"{{\"x\":{e.ClientX},\"y\":{e.ClientY}}}"), CircuitContext.WindowId, CircuitMessageSource.MainWindow)));
        builder.AddContent(9, text);
        builder.CloseElement();
    }
}
