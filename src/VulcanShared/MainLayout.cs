namespace VulcanShared;

/// <summary>The default page layout that App's router names: the host's main layout.</summary>
public class MainLayout : Norvanex.Shared.MainLayout
{
}
