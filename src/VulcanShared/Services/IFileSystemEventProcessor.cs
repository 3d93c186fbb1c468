namespace VulcanShared.Services;

/// <summary>Handles file-system changes of brain folders; a pause handle holds them until disposed.</summary>
public interface IFileSystemEventProcessor
{
    IDisposable GetPauseHandle(string? brainDirectory, bool pauseAll);
}
