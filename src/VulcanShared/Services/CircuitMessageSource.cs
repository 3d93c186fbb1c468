namespace VulcanShared.Services;

/// <summary>Who published a circuit message.</summary>
public enum CircuitMessageSource
{
    Server,
    ServerApp,
    Host,
    Deku,
    Window,
    WindowPage,
    Container,
    ContainerPage,
    ContentView,
    WebPage,
    E2E,

    // A tab's overlay service publishes as Global what the window page reads as WebPage; the
    // window page publishes as WindowPage what a tab's overlay service reads as Circuit.
    Global = WebPage,
    Circuit = WindowPage,
    // The window page and the deep link coordinator publish as WindowPage and External what a tab's container reads as MainWindow.
    MainWindow = WindowPage,
    External = WindowPage,
}
