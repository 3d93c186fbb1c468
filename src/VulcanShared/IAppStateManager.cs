using VulcanShared.Model;

namespace VulcanShared;

/// <summary>The running app's state (windows, tabs, active brain and thought), as the platform sees it.</summary>
public interface IAppStateManager
{
    AppState GetAppState();
    void RaiseContainerActivated(object sender, Guid containerId);
    void SetLastCreatedBrain(Guid brainId);
}
