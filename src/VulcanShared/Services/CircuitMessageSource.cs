namespace VulcanShared.Services;

/// <summary>Who published a circuit message.</summary>
public enum CircuitMessageSource
{
    Server,
    ServerApp,
    Host,
    Global,
    External,
    Deku,
    Window,
    WindowPage,
    MainWindow,
    Container,
    ContainerPage,
    ContentView,
    WebPage,
    Circuit,
    E2E,
}
