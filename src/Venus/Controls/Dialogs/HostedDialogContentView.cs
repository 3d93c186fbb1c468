using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Sys;

namespace Venus.Controls.Dialogs;

/// <summary>Renders a hosted dialog request's content component with its parameters, cascading its host.</summary>
public class HostedDialogContentView : ComponentBase, IDisposable
{
    private HostedDialogRequest? _request;

    [Parameter] public HostedDialogRequest Request { get; set; } = null!;
    [Parameter] public IDialogHost Host { get; set; } = null!;

    protected override void OnParametersSet()
    {
        if (_request == Request) return;
        if (_request != null) _request.ParametersUpdated -= OnParametersUpdated;
        _request = Request;
        _request.ParametersUpdated += OnParametersUpdated;
    }

    private void OnParametersUpdated() => _ = InvokeAsync(StateHasChanged);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<IDialogHost>>(0);
        builder.AddComponentParameter(1, "Value", Host);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<DynamicComponent>(4);
            content.AddComponentParameter(5, nameof(DynamicComponent.Type), Request.ContentType);
            content.AddComponentParameter(6, nameof(DynamicComponent.Parameters), Request.Parameters.ToDictionary(p => p.Key, p => p.Value));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    public void Dispose()
    {
        if (_request != null) _request.ParametersUpdated -= OnParametersUpdated;
    }
}
