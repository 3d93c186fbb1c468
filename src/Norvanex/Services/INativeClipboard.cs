namespace Norvanex.Services;

/// <summary>The OS clipboard as seen by one platform (Windows, macOS, or Linux through the Electron host).</summary>
public interface INativeClipboard
{
    bool SetText(string text);
    string? GetText();
    bool SetData(string formatId, byte[] data);
    byte[]? GetData(string formatId);
    bool ContainsFormat(string formatId);
    bool HasImage();
    byte[]? GetImage();
    bool SetImageFromFile(string filePath);
    bool SetImageFromBytes(byte[] pngData);
    bool Clear();
    bool SetTextAndHtml(string text, string html);
    bool SetAllFormats(string text, string html, string formatId, byte[] data);
    bool HasFiles();
    string[] GetFilePaths();
}
