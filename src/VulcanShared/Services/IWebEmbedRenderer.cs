using Microsoft.AspNetCore.Components;
using TheBrain.Client;
using TheBrain.Sys;
using Venus.Model;

namespace VulcanShared.Services;

/// <summary>Shows a live web page inside a note (a web embed), with navigation and find in page.</summary>
public interface IWebEmbedRenderer
{
    bool CanGoBack { get; }
    bool CanGoForward { get; }
    bool SupportsFindInPage { get; }
    EventHandler<WebNavigatedEventArgs> OnNavigatedEvent { get; set; }
    Func<object, WebNavigatingEventArgs, Task> OnNavigatingEvent { get; set; }
    EventHandler<WebEmbedFindEventArgs> OnFindEvent { get; set; }
    RenderFragment Render(string source, string classes, string style, bool ignoreOverlay = false);
    void GoBack();
    void GoForward();
    void Reload();
    void Navigate(string url);
    void SetHidden(bool hidden);
    void FindInPage(string text, bool forward, bool newSession);
    void StopFindInPage(bool keepSelection = false);
}

public class WebNavigatingEventArgs(WebNavigationEvent navigationEvent, string url) : EventArgs
{
    public WebNavigationEvent NavigationEvent { get; } = navigationEvent;
    public string Url { get; } = url;
    public bool Cancel { get; set; }
}

public class WebNavigatedEventArgs(WebNavigationEvent navigationEvent, string url, WebNavigationResult result) : EventArgs
{
    public WebNavigationEvent NavigationEvent { get; } = navigationEvent;
    public string Url { get; } = url;
    public WebNavigationResult Result { get; } = result;
}

public class WebEmbedFindEventArgs(WebEmbedFindEventType eventType, int matches, int activeMatchOrdinal) : EventArgs
{
    public WebEmbedFindEventType EventType { get; } = eventType;
    public int Matches { get; } = matches;
    public int ActiveMatchOrdinal { get; } = activeMatchOrdinal;
}
