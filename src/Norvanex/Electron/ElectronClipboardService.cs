/*
 * Puts an async clipboard interface over a synchronous native clipboard. Each method makes exactly
 * one call on the injected native clipboard and wraps its result in an already completed task, so
 * no call ever yields. Because the methods are not async, an exception from the native clipboard
 * is thrown straight to the caller instead of being stored in the returned task. Success flags and
 * null results come from the native side unchanged.
 */
using VulcanShared.Services;

namespace Norvanex.Services;

public class ElectronClipboardService : IClipboardService
{
    private readonly INativeClipboard _nativeClipboard;

    public ElectronClipboardService(INativeClipboard nativeClipboard)
    {
        // Fails at construction instead of on the first clipboard call when no native clipboard is
        // supplied.
        _nativeClipboard = nativeClipboard ?? throw new ArgumentNullException(nameof(nativeClipboard));
    }

    public Task<bool> SetTextAsync(string text)
    {
        bool result = _nativeClipboard.SetText(text);
        return Task.FromResult(result);
    }

    public Task<string?> GetTextAsync()
    {
        string? result = _nativeClipboard.GetText();
        return Task.FromResult(result);
    }

    public Task<bool> SetDataAsync(string formatId, byte[] data)
    {
        bool result = _nativeClipboard.SetData(formatId, data);
        return Task.FromResult(result);
    }

    public Task<byte[]?> GetDataAsync(string formatId)
    {
        byte[]? result = _nativeClipboard.GetData(formatId);
        return Task.FromResult(result);
    }

    public Task<bool> ContainsFormatAsync(string formatId)
    {
        bool result = _nativeClipboard.ContainsFormat(formatId);
        return Task.FromResult(result);
    }

    public Task<bool> HasImageAsync()
    {
        bool result = _nativeClipboard.HasImage();
        return Task.FromResult(result);
    }

    public Task<byte[]?> GetImageAsync()
    {
        byte[]? result = _nativeClipboard.GetImage();
        return Task.FromResult(result);
    }

    /// <summary>
    /// Reads the image from a path on disk. The sibling method below takes the encoded bytes
    /// directly.
    /// </summary>
    public Task<bool> SetImageFromFileAsync(string filePath)
    {
        bool result = _nativeClipboard.SetImageFromFile(filePath);
        return Task.FromResult(result);
    }

    public Task<bool> SetImageFromBytesAsync(byte[] pngData)
    {
        bool result = _nativeClipboard.SetImageFromBytes(pngData);
        return Task.FromResult(result);
    }

    public Task<bool> ClearAsync()
    {
        bool result = _nativeClipboard.Clear();
        return Task.FromResult(result);
    }

    public Task<bool> SetTextAndHtmlAsync(string text, string html)
    {
        bool result = _nativeClipboard.SetTextAndHtml(text, html);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Passes text, HTML and the custom format in one native call rather than three separate set
    /// calls.
    /// </summary>
    public Task<bool> SetAllFormatsAsync(string text, string html, string formatId, byte[] data)
    {
        bool result = _nativeClipboard.SetAllFormats(text, html, formatId, data);
        return Task.FromResult(result);
    }

    public Task<bool> HasFilesAsync()
    {
        bool result = _nativeClipboard.HasFiles();
        return Task.FromResult(result);
    }

    public Task<string[]> GetFilePathsAsync()
    {
        // The native result is typed as non-nullable and is returned as is, with no empty-array
        // substitution here.
        string[] result = _nativeClipboard.GetFilePaths();
        return Task.FromResult(result);
    }
}
