using Microsoft.Maui.Storage;

namespace VulcanShared;

/// <summary>Pickers and file-system links of the platform.</summary>
public interface IPlatformUtilities
{
    Task<string[]> HandleOpenFileFolderPickerAsync(PickOptions pickOptions, bool isFolderUpload, bool allowMultiple);
    Task<Tuple<string, bool>> OpenPhotoPickerAsync();
    Task<Tuple<string, bool>> TakePhotoAsync();
    bool CreateSymbolicLink(string atPath, string destinationPath);
    string ResolveSymbolicLink(string path);
}
