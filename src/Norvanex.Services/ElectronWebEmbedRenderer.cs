/*
 * Adapts an Electron web-embed Blazor component to the renderer interface. Render emits a fragment
 * for the component and captures the instance it creates. Navigation and find commands are
 * forwarded to that instance, and its events are relayed to the delegates callers set on this
 * renderer. Until a control is captured, every command does nothing and CanGoBack and CanGoForward
 * report false.
 */
using System;
using System.Threading.Tasks;
using VulcanShared.Services;
using Norvanex.WebEmbed;
using Microsoft.AspNetCore.Components;

namespace Norvanex.Services;

public class ElectronWebEmbedRenderer : IWebEmbedRenderer, IDisposable
{
    /// <summary>
    /// Assigned only by the reference capture in Render, so it is null until the component has
    /// rendered, despite the null-forgiving initializer.
    /// </summary>
    public ElectronWebEmbedControl WebEmbedControl { get; private set; } = null!;

    public bool CanGoBack => WebEmbedControl?.CanGoBack ?? false;
    public bool CanGoForward => WebEmbedControl?.CanGoForward ?? false;

    public EventHandler<WebNavigatedEventArgs> OnNavigatedEvent { get; set; } = null!;
    /// <summary>
    /// The handler's task is awaited inside HandleNavigatingEvent, and a null delegate is skipped
    /// there.
    /// </summary>
    public Func<object, WebNavigatingEventArgs, Task> OnNavigatingEvent { get; set; } = null!;
    public EventHandler<WebEmbedFindEventArgs> OnFindEvent { get; set; } = null!;
    public bool SupportsFindInPage => true;

    public RenderFragment Render(
        string source,
        string classes,
        string style,
        bool ignoreOverlay = false)
    {
        return builder =>
        {
            builder.OpenComponent<ElectronWebEmbedControl>(0);
            builder.AddAttribute(1, "Source", source);
            builder.AddAttribute(2, "Classes", classes);
            builder.AddAttribute(3, "Style", style);
            builder.AddAttribute(5, "IgnoreOverlay", ignoreOverlay);

            // Capture the component instance and subscribe to its events once the reference is available
            builder.AddComponentReferenceCapture(4, obj =>
            {
                // On a new capture, the navigating and find handlers are first removed from the
                // previous instance so it no longer reaches this renderer through them.
                if (WebEmbedControl != null)
                {
                    WebEmbedControl.OnNavigatedEvent -= OnNavigatedEvent;
                    WebEmbedControl.OnNavigatingEvent -= HandleNavigatingEvent;
                    WebEmbedControl.OnFindEvent -= HandleFindEvent;
                }

                WebEmbedControl = (obj as ElectronWebEmbedControl)!;

                if (WebEmbedControl != null)
                {
                    // The lambda reads OnNavigatedEvent when the event fires, so a delegate
                    // assigned after the capture is still used.
                    WebEmbedControl.OnNavigatedEvent += (s, e) => OnNavigatedEvent?.Invoke(s, e);
                    WebEmbedControl.OnNavigatingEvent += HandleNavigatingEvent;
                    WebEmbedControl.OnFindEvent += HandleFindEvent;
                }
            });

            builder.CloseComponent();
        };
    }

    private void HandleFindEvent(object sender, WebEmbedFindEventArgs e)
    {
        OnFindEvent?.Invoke(sender, e);
    }

    private async Task HandleNavigatingEvent(object sender, WebNavigatingEventArgs e)
    {
        if (OnNavigatingEvent is not null)
        {
            await OnNavigatingEvent(sender, e);
        }
    }

    public void GoBack() => WebEmbedControl?.GoBack();
    public void GoForward() => WebEmbedControl?.GoForward();
    public void Reload() => WebEmbedControl?.Reload();
    public void Navigate(string url) => WebEmbedControl?.Navigate(url);
    public void SetHidden(bool hidden) => WebEmbedControl?.SetHidden(hidden);
    public void FindInPage(string text, bool forward, bool newSession) => WebEmbedControl?.FindInPage(text, forward, newSession);
    public void StopFindInPage(bool keepSelection = false) => WebEmbedControl?.StopFindInPage(keepSelection);

    public void Dispose()
    {
        // Removes the navigating and find handlers from the captured control. The control itself
        // is not disposed here.
        if (WebEmbedControl != null)
        {
            WebEmbedControl.OnNavigatedEvent -= OnNavigatedEvent;
            WebEmbedControl.OnNavigatingEvent -= HandleNavigatingEvent;
            WebEmbedControl.OnFindEvent -= HandleFindEvent;
        }
    }
}
