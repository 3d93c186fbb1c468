using Deku.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TheBrain.Sys;

namespace VulcanShared.Pages;

/// <summary>The update notice as dialog content: the new version and its message; the button runs the update.</summary>
public class UpdateContent : ComponentBase
{
    [Parameter] public Version? Version { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Message { get; set; }
    [Parameter] public string? ButtonLabel { get; set; }
    [Parameter] public Func<Task>? OnUpdateButtonClickedAsync { get; set; }
    [Parameter] public HostedDialogRequest? Request { get; set; }

    public static Task ShowAsync(HostedDialogService hostedDialogs, Version version, string title, string message, string buttonLabel,
        bool isUserInitiated, bool isPaidUpdate, Func<Task> onUpdateButtonClickedAsync) =>
        hostedDialogs.ShowAsync<UpdateContent>(new Dictionary<string, object?>
        {
            [nameof(Version)] = version, [nameof(Title)] = title, [nameof(Message)] = message,
            [nameof(ButtonLabel)] = buttonLabel, [nameof(OnUpdateButtonClickedAsync)] = onUpdateButtonClickedAsync,
        });

    private async Task UpdateAsync()
    {
        Request?.Complete(true);
        if (OnUpdateButtonClickedAsync != null) await OnUpdateButtonClickedAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "update-content p-4");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, $"{Title} {Version}");
        builder.CloseElement();
        builder.OpenElement(4, "p");
        builder.AddContent(5, Message);
        builder.CloseElement();
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create(this, UpdateAsync));
        builder.AddContent(8, ButtonLabel);
        builder.CloseElement();
        builder.CloseElement();
    }
}
