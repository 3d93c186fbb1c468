namespace TheBrain.Core;

/// <summary>File-system services of the platform for the core: trash, deletes, free space.</summary>
public interface INativeCoreUtilities
{
    bool RecycleDirectory(string path);
    Task<bool> MoveToOsTrashAsync(string path);
    void LockReadOnlyFolder(string folder, bool locked);
    long GetFreeSpace(string path);
    string GetByteSizeString(long numberOfBytes);
    bool IsRemotePath(string path);
}
