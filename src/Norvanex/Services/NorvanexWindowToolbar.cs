using System.Text.Json;
using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// The window's title-bar toolbar: the main menu, back, forward, home and brains list buttons, the tab bar of the
/// window's tabs (from the cascading WindowTabManager; each with its close button), the new tab and account buttons (its menu signs out), and
/// signed out, the sign-in button. A click activates a tab, a right click shows its context menu. Tabs past <see cref="MaxVisibleTabs"/> go behind the overflow button (the
/// product's bar measures its width). The buttons tell the window's active tab, whose container does their work.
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
        Button(builder, "back", "‹");
        Button(builder, "forward", "›");
        Button(builder, "navigate", "⌂", "/");
        Button(builder, "brains-list", "▾");
        if (ShowTabs && WindowTabManager != null)
        {
            foreach (var tab in WindowTabManager.Tabs.Take(MaxVisibleTabs))
            {
                builder.OpenElement(2, "div");
                builder.SetKey(tab.Id);
                builder.AddAttribute(3, "class", tab.Id == WindowTabManager.ActiveTabId ? "tab active" : "tab");
                builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => WindowTabManager.ActivateTabAsync(tab)));
                builder.AddAttribute(5, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e =>
                    Publish("tab-context-menu", JsonSerializer.Serialize(new { x = e.ClientX, y = e.ClientY, tabId = tab.Id }))));
                builder.AddEventPreventDefaultAttribute(6, "oncontextmenu", true);
                builder.AddContent(7, tab.BrainName);
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "class", "close-tab");
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create(this, () => Publish("close-tab", tab.Id.ToString())));
                builder.AddEventStopPropagationAttribute(15, "onclick", true);
                builder.AddContent(16, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            if (WindowTabManager.Tabs.Count > MaxVisibleTabs)
                Button(builder, "tab-overflow", "»");
        }
        Button(builder, "open-brains-tab", "+");
        Button(builder, "account", ClientInfo.IsLoggedIn ? ClientInfo.Account!.Username ?? "Account" : "◉");
        if (!ClientInfo.IsLoggedIn)
            Button(builder, "login", "Sign In", "/login");
        builder.CloseElement();
    }

    /// <summary>A button that raises its action, with the route it goes to or else where it was clicked.</summary>
    private void Button(RenderTreeBuilder builder, string action, string text, string? route = null)
    {
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", action);
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e =>
            Publish(action, route ?? JsonSerializer.Serialize(new { x = e.ClientX, y = e.ClientY }))));
        builder.AddContent(11, text);
        builder.CloseElement();
    }

    private void Publish(string action, string payload) =>
        CircuitMessageBus.Publish("toolbar-click:" + action, payload, CircuitContext.WindowId, CircuitMessageSource.MainWindow);
}
