namespace TheBrain.Sys.FileOperations;

/// <summary>Saves a downloaded file under the user's Downloads folder, with a free name.</summary>
public class FileDownloader
{
    public async Task<string> SaveAsync(string fileName, Stream content)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Path.GetFileName(fileName));
        for (var i = 1; File.Exists(path); i++)
            path = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(fileName)} ({i}){Path.GetExtension(fileName)}");
        await using var file = File.Create(path);
        await content.CopyToAsync(file);
        return path;
    }
}
