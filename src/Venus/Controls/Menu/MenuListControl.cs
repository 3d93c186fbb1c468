using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls.Menu;

/// <summary>Renders menu rows; a click runs the row's action, then raises OnMenuItemClickedAsync with its id.</summary>
public class MenuListControl : ComponentBase
{
    [Parameter] public MenuData? MenuData { get; set; }
    [Parameter] public List<MenuItem>? MenuItems { get; set; }
    [Parameter] public Func<string, RenderFragment?>? GetCustomRenderFragmentFunc { get; set; }
    [Parameter] public Func<string, Task>? OnMenuItemClickedAsync { get; set; }

    private async Task ClickAsync(MenuItem item)
    {
        if (!item.IsEnabled) return;
        if (item.Action != null) await item.Action(item);
        if (OnMenuItemClickedAsync != null) await OnMenuItemClickedAsync(item.Id);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "popup-window menu-list");
        foreach (var item in MenuItems ?? MenuData?.Items ?? new List<MenuItem>())
        {
            builder.OpenRegion(2);
            if (item.CustomRenderFragmentId != null)
                builder.AddContent(0, GetCustomRenderFragmentFunc?.Invoke(item.CustomRenderFragmentId));
            else if (item.IsSeparator)
                builder.AddMarkupContent(1, "<hr class=\"menu-separator\" />");
            else
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "menu-item" + (item.IsEnabled ? "" : " disabled") + (item.IsChecked ? " checked" : ""));
                builder.AddAttribute(4, "data-id", item.Id);
                builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => ClickAsync(item)));
                builder.AddContent(6, item.Text ?? item.Id);
                builder.CloseElement();
            }
            builder.CloseRegion();
        }
        builder.CloseElement();
    }
}
