namespace VulcanShared.Services;

/// <summary>Who published a circuit message.</summary>
public enum CircuitMessageSource
{
    Server,
    ServerApp,
    Host,
    External,
    Deku,
    Window,
    WindowPage,
    MainWindow,
    ContainerPage,
    ContentView,
    WebPage,
    E2E,

    // A tab's overlay service and container publish as Global and Container what the window page reads as
    // WebPage; the window page publishes as WindowPage what a tab's overlay service reads as Circuit.
    Global = WebPage,
    Container = WebPage,
    Circuit = WindowPage,
}
