namespace VulcanShared.Pages.ContentWindow;

public enum DefaultAppState
{
    Undetermined,
    NotInstalled,
    NotDefault,
    OtherProgram,
    ThuleDisplaying
}
