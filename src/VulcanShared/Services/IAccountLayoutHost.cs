namespace VulcanShared.Services;

/// <summary>Parks the window and tab layout of an account on sign-out and restores the next account's.</summary>
public interface IAccountLayoutHost
{
    Task ParkLayoutAsync(Guid userId);
    Task CloseDownToOneWindowAsync(int keptWindowId);
    Task<bool> RestoreLayoutAsync(Guid userId, int keptWindowId);
    void ResumeSaving();
    bool HasSavedLayout(Guid userId);
}
