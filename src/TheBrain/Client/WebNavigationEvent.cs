namespace TheBrain.Client;

public enum WebNavigationEvent
{
    NewPage,
    Back,
    Forward,
    Refresh
}
