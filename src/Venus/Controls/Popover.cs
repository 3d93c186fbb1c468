using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Venus.Controls;

/// <summary>A pop-up shown at a fixed point of the window; a click on its backdrop (or on the window's toolbar, which it blocks) hides it.</summary>
public class Popover : ComponentBase, IDisposable
{
    private readonly string _overlayId = "popover-" + Guid.NewGuid();
    private bool _isVisible;
    private double _left, _top;
    private bool _anchorRight;

    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public EventCallback<bool> OnVisibilityChanged { get; set; }

    [Inject] private VulcanShared.Services.ICrossCircuitOverlayService Overlays { get; set; } = null!;

    public bool IsVisible => _isVisible;

    protected override void OnInitialized() => Overlays.OnToolbarOverlayClicked += OnToolbarOverlayClicked;

    private void OnToolbarOverlayClicked(object? sender, string overlayId) { if (overlayId == _overlayId) Hide(); }

    public void Dispose() => Overlays.OnToolbarOverlayClicked -= OnToolbarOverlayClicked;

    public Task Show(double left, double top, bool anchorRight = false)
    {
        (_left, _top, _anchorRight) = (left, top, anchorRight);
        return SetVisibleAsync(true);
    }

    public void Hide() => _ = InvokeAsync(() => SetVisibleAsync(false));

    private async Task SetVisibleAsync(bool visible)
    {
        var changed = _isVisible != visible;
        _isVisible = visible;
        StateHasChanged();
        if (!changed) return;
        if (visible) Overlays.NotifyOverlayShowing(_overlayId, true);
        else Overlays.NotifyOverlayHiding(_overlayId);
        await OnVisibilityChanged.InvokeAsync(visible);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_isVisible) return;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "popover-backdrop");
        builder.AddAttribute(2, "style", "position:fixed;inset:0;z-index:999");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, () => SetVisibleAsync(false)));
        builder.CloseElement();
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "popover");
        builder.AddAttribute(6, "style", FormattableString.Invariant(
            $"position:fixed;z-index:1000;top:{_top}px;{(_anchorRight ? "right:0" : $"left:{_left}px")}"));
        builder.AddContent(7, ChildContent);
        builder.CloseElement();
    }
}
