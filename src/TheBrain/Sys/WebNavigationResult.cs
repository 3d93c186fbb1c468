namespace TheBrain.Sys;

public enum WebNavigationResult
{
    Success,
    Cancel,
    Failure
}
