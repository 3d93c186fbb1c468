namespace VulcanShared.Services;

/// <summary>How many windows of one dialog may be open.</summary>
public enum DialogInstances
{
    Many,
    OnePerTab,
    OneSharedByAllTabs
}
