namespace VulcanShared.Services;

/// <summary>Clipboard access for the core libraries.</summary>
public interface IClipboardService
{
    Task<bool> SetTextAsync(string text);
    Task<string?> GetTextAsync();
    Task<bool> SetDataAsync(string formatId, byte[] data);
    Task<byte[]?> GetDataAsync(string formatId);
    Task<bool> ContainsFormatAsync(string formatId);
    Task<bool> HasImageAsync();
    Task<byte[]?> GetImageAsync();
    Task<bool> SetImageFromBytesAsync(byte[] pngData);
    Task<bool> SetAllFormatsAsync(string text, string html, string formatId, byte[] data);
    Task<bool> HasFilesAsync();
    Task<string[]> GetFilePathsAsync();
}
