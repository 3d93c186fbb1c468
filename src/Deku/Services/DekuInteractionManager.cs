using VulcanShared.Services;

namespace Deku.Services;

/// <summary>The desktop's interaction manager: also knows the tab a tab context menu was opened on.</summary>
public class DekuInteractionManager : VulcanInteractionManager
{
    public DekuInteractionManager(IServiceProvider serviceProvider) : base(serviceProvider) { }

    public IBrainTab? TargetTab { get; set; }
}
