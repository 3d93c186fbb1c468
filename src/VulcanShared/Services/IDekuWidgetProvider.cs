namespace VulcanShared.Services;

/// <summary>The widgets (home screen, taskbar) a platform shows for the brains; one per circuit.</summary>
public interface IDekuWidgetProvider
{
}
