using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Norvanex.Services;

/// <summary>The window's title-bar toolbar: the tab bar of the window's tabs (from the cascading WindowTabManager); a click activates a tab.</summary>
public class NorvanexWindowToolbar : ComponentBase
{
    [CascadingParameter(Name = "WindowTabManager")] public IWindowTabManager? WindowTabManager { get; set; }
    [Parameter] public bool ShowTabs { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "window-toolbar flex");
        if (ShowTabs && WindowTabManager != null)
        {
            foreach (var tab in WindowTabManager.Tabs)
            {
                builder.OpenElement(2, "div");
                builder.SetKey(tab.Id);
                builder.AddAttribute(3, "class", tab.Id == WindowTabManager.ActiveTabId ? "tab active" : "tab");
                builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => WindowTabManager.ActivateTabAsync(tab)));
                builder.AddContent(5, tab.BrainName);
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }
}
