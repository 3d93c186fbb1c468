/*
 * Forwards clipboard reads and writes to the native host through named hook calls, blocking the
 * caller until each call returns or times out. Small text, HTML and custom data go inline, with
 * binary data as base64. Payloads above the size threshold are written to a new temp file readable
 * only by the user, and only its path is sent, with a flag asking the host to delete it after
 * reading. Image reads come back as a host-written temp file that is read and then deleted. When
 * no native image or format is found, file references in GNOME, KDE or uri-list formats are used
 * instead, checked by file header and re-encoded to PNG with SkiaSharp.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ElectronNET.API;
using Newtonsoft.Json;
using SkiaSharp;
using TheBrain.Sys.Logging;
using Venus;

namespace Norvanex.Services;

/// <summary>
/// Electron implementation of <see cref="INativeClipboard"/> that forwards clipboard
/// operations to the native host through host hooks. Supports text, HTML, images,
/// and custom application formats.
/// </summary>
public class ElectronNativeClipboard : INativeClipboard
{
    private static readonly ILogger Logger = LogManager.GetLogger("Norvanex.ElectronNativeClipboard");

    /// <summary>
    /// Image hooks get their own timeout rather than the helper's default, because the host reads
    /// or writes image files during the call.
    /// </summary>
    private static readonly TimeSpan ImageCallTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Used by both file handoff hooks, where the host must read the whole temp file before it
    /// answers.
    /// </summary>
    private static readonly TimeSpan LargePayloadCallTimeout = TimeSpan.FromSeconds(10);

    // Payloads above this size are handed off through a temp file instead of being
    // sent directly over the host hook.
    private const int MaxDirectSocketPayloadBytes = 256 * 1024;

    /// <inheritdoc />
    public bool SetText(string text)
    {
        // The check counts UTF-16 characters, not bytes, against the 262,144 limit, so 262,145
        // characters of text go through the JSON file and 262,144 go inline.
        if (text != null && text.Length > MaxDirectSocketPayloadBytes)
        {
            // Large text reuses the multi-format file handoff.
            return WriteAllFormatsViaFile(text, html: string.Empty, customFormat: string.Empty, customDataB64: string.Empty);
        }

        // Null text is sent as an empty string, so SetText(null) writes empty text instead of
        // failing.
        var result = Call<SimpleResult>("norvanex-clipboard-writeText", text ?? string.Empty);
        // A null result means no reply or a timeout, and it is reported as failure.
        return result?.Success ?? false;
    }

    /// <inheritdoc />
    public string GetText()
    {
        var result = Call<TextResult>("norvanex-clipboard-readText");
        // Null on failure keeps an unreadable clipboard apart from one that holds empty text.
        return result?.Success == true ? result.Text : null;
    }

    /// <inheritdoc />
    public bool SetData(string formatId, byte[] data)
    {
        if (data != null && data.Length > MaxDirectSocketPayloadBytes)
        {
            // A fresh GUID in "N" form gives a unique name, and WriteUserOnlyFile opens it with
            // CreateNew, so an existing file is never overwritten.
            var tempPath = Path.Combine(Path.GetTempPath(),
                $"thebrain-clipboard-buffer-{Guid.NewGuid():N}.bin");
            try
            {
                WriteUserOnlyFile(tempPath, writer => writer.Write(data, 0, data.Length));
            }
            catch (Exception ex)
            {
                // If the temp file can't be written the host is never called.
                Logger.Error(LogMessage.Create($"ElectronNativeClipboard.SetData failed to write temp file: {ex.Message}"));
                return false;
            }

            // This side doesn't delete the temp file after the call; the flag asks the host to
            // remove it once read.
            var fileResult = Call<SimpleResult>("norvanex-clipboard-writeBufferFromFile",
                LargePayloadCallTimeout, formatId, tempPath, /*deleteAfterRead*/ true);
            if (fileResult?.Success != true)
            {
                // The log line gives the byte count and format, plus the host's error, or "no
                // response" when the call returned nothing.
                Logger.Error(LogMessage.Create($"ElectronNativeClipboard.SetData file handoff failed ({data.Length} bytes, format '{formatId}'): {fileResult?.Error ?? "no response"}"));
                return false;
            }
            return true;
        }

        // Null data is sent as an empty base64 string, not skipped.
        var base64 = data == null ? string.Empty : Convert.ToBase64String(data);
        var result = Call<SimpleResult>("norvanex-clipboard-writeBuffer", formatId, base64);
        return result?.Success ?? false;
    }

    /// <inheritdoc />
    public byte[] GetData(string formatId)
    {
        var result = Call<BytesResult>("norvanex-clipboard-readBuffer", formatId);
        // An empty base64 string counts as missing data, so this method returns null rather than
        // an empty array.
        if (result?.Success != true || string.IsNullOrEmpty(result.Base64))
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(result.Base64);
        }
        catch (Exception ex)
        {
            // Malformed base64 from the host is logged and turned into null instead of thrown to
            // the caller.
            Logger.Warn(LogMessage.Create($"ElectronNativeClipboard.GetData base64 decode failed: {ex.Message}"));
            return null;
        }
    }

    /// <inheritdoc />
    public bool ContainsFormat(string formatId)
    {
        // Check available formats first
        var formats = AvailableFormats();
        // Format names match without regard to case, so "Text/Plain" matches "text/plain".
        if (formats != null && formats.Contains(formatId, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        // Fallback: check if specific format data exists
        var data = GetData(formatId);
        // This fallback runs when the format list lacks the name or could not be read, and it
        // costs a second hook call that fetches the whole data.
        return data != null && data.Length > 0;
    }

    /// <inheritdoc />
    public bool HasImage()
    {
        // Check available formats first
        var formats = AvailableFormats();
        // A null list means the host call failed, so only the file-reference check below is used.
        if (formats != null)
        {
            // Check for native image formats (PNG, bitmap, tiff, etc.)
            if (formats.Any(f => f.StartsWith("image/", StringComparison.OrdinalIgnoreCase)))
                return true;
        }

        // Fallback: check if clipboard contains a file reference that is an image,
        // e.g. an image file copied in a file manager.
        var paths = GetFilePaths();
        // Only the first referenced path is checked; other copied files are ignored.
        if (paths != null && paths.Length > 0 && IsImageFile(paths[0]))
            return true;

        return false;
    }

    /// <inheritdoc />
    public byte[] GetImage()
    {
        // The host writes the clipboard image to a temp file and returns its path.
        // Read the file and clean up.
        var fileResult = Call<ImageFileResult>("norvanex-clipboard-readImage", ImageCallTimeout);
        // A success with an empty path is treated like a failure and falls through to the
        // file-reference path.
        if (fileResult?.Success == true && !string.IsNullOrEmpty(fileResult.ImageFilePath))
        {
            try
            {
                return File.ReadAllBytes(fileResult.ImageFilePath);
            }
            catch (Exception ex)
            {
                Logger.Warn(LogMessage.Create($"ElectronNativeClipboard.GetImage failed to read temp file '{fileResult.ImageFilePath}': {ex.Message}"));
            }
            finally
            {
                // This runs even after the successful return above, so the host's temp file is
                // removed either way; a failed delete is ignored.
                try { File.Delete(fileResult.ImageFilePath); } catch { }
            }
        }

        // Fallback: clipboard contains image files (copied image in file manager).
        // Read the referenced file and convert it to PNG with SkiaSharp.
        var paths = GetFilePaths();
        // Reached when the host returned no image or its file couldn't be read.
        if (paths != null && paths.Length > 0 && IsImageFile(paths[0]))
        {
            try
            {
                var fileBytes = File.ReadAllBytes(paths[0]);
                // If SkiaSharp can't decode the file this returns null, with no further fallback.
                return TryConvertToPng(fileBytes, $"file ref {paths[0]}");
            }
            catch (Exception ex)
            {
                Logger.Warn(LogMessage.Create($"ElectronNativeClipboard: failed to read file as image ({paths[0]}): {ex.Message}"));
            }
        }

        return null;
    }

    /// <summary>
    /// Decode <paramref name="raw"/> with SkiaSharp and re-encode as PNG, returning null
    /// if the bytes aren't a recognized image format or the decode fails.
    /// </summary>
    private static byte[] TryConvertToPng(byte[] raw, string source)
    {
        try
        {
            using var skBitmap = SKBitmap.Decode(raw);
            // Decode returns null for bytes it doesn't recognize as an image, and that becomes
            // this method's null result.
            if (skBitmap == null)
            {
                return null;
            }
            using var skImage = SKImage.FromBitmap(skBitmap);
            using var skData = skImage.Encode(SKEncodedImageFormat.Png, 100);
            return skData.ToArray();
        }
        catch (Exception ex)
        {
            Logger.Warn(LogMessage.Create($"ElectronNativeClipboard: image decode failed for {source}: {ex.Message}"));
            return null;
        }
    }

    /// <summary>
    /// Check if a file path points to an image file by its magic number.
    /// </summary>
    private static bool IsImageFile(string path)
    {
        try
        {
            // Any I/O failure, such as a locked or unreadable file, falls to the catch and returns
            // false.
            if (!File.Exists(path))
                return false;

            // Check file header for image magic numbers
            using var stream = File.OpenRead(path);
            // Up to 16 bytes are read, but only the first 12 are ever compared.
            var header = new byte[16];
            var bytesRead = stream.Read(header, 0, 16);
            // Files shorter than 4 bytes can't carry any of the checked signatures.
            if (bytesRead < 4)
                return false;

            // PNG: 89 50 4E 47
            if (header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47)
                return true;
            // JPEG: FF D8 FF
            if (header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF)
                return true;
            // GIF: 47 49 46 38
            if (header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x38)
                return true;
            // BMP: 42 4D
            if (header[0] == 0x42 && header[1] == 0x4D)
                return true;
            // WebP: 52 49 46 46 ... 57 45 42 50
            if (bytesRead >= 12 && header[0] == 0x52 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x46 &&
                header[8] == 0x57 && header[9] == 0x45 && header[10] == 0x42 && header[11] == 0x50)
                return true;
            // TIFF: 49 49 2A 00 or 4D 4D 00 2A
            if ((header[0] == 0x49 && header[1] == 0x49 && header[2] == 0x2A && header[3] == 0x00) ||
                (header[0] == 0x4D && header[1] == 0x4D && header[2] == 0x00 && header[3] == 0x2A))
                return true;

            return false;
        }
        catch { return false; }
    }

    /// <inheritdoc />
    public bool SetImageFromFile(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                Logger.Error(LogMessage.Create($"Image file not found: {filePath}"));
                return false;
            }

            // For non-PNG/JPG formats, convert to PNG first using SkiaSharp
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            // The choice uses only the lowercased extension, not the file contents. "photo.JPG"
            // goes straight to the host, while "photo.gif" is decoded here and re-encoded as PNG.
            if (ext != ".png" && ext != ".jpg" && ext != ".jpeg")
            {
                using var skBitmap = SKBitmap.Decode(filePath);
                if (skBitmap == null)
                {
                    Logger.Error(LogMessage.Create($"Failed to decode image file: {filePath}"));
                    return false;
                }

                using var skImage = SKImage.FromBitmap(skBitmap);
                using var pngData = skImage.Encode(SKEncodedImageFormat.Png, 100);

                // Converted images take the temp-file path in SetImageFromBytes, not the user's
                // original file.
                return SetImageFromBytes(pngData.ToArray());
            }

            // The flag is false here, whereas SetImageFromBytes passes true for the temp file it
            // created itself.
            var result = Call<SimpleResult>("norvanex-clipboard-writeImage", ImageCallTimeout, filePath, false);
            return result?.Success ?? false;
        }
        catch (Exception ex)
        {
            // This also catches exceptions thrown by SkiaSharp while decoding or encoding.
            Logger.Error(LogMessage.Create($"ElectronNativeClipboard.SetImageFromFile error: {ex.Message}"));
            return false;
        }
    }

    /// <inheritdoc />
    public bool SetImageFromBytes(byte[] pngData)
    {
        // Write the PNG bytes to a temp file and have the host load it via the file path.
        if (pngData == null || pngData.Length == 0)
        {
            return false;
        }

        // Images have no size threshold: every write goes through a temp file, whatever its size.
        var tempPath = Path.Combine(Path.GetTempPath(), $"thebrain-clipboard-write-{Guid.NewGuid():N}.png");
        try
        {
            File.WriteAllBytes(tempPath, pngData);
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"ElectronNativeClipboard.SetImageFromBytes failed to write temp file: {ex.Message}"));
            return false;
        }

        // True marks the temp file for removal by the host after it loads the image.
        var result = Call<SimpleResult>("norvanex-clipboard-writeImage", ImageCallTimeout, tempPath, true);
        return result?.Success ?? false;
    }

    /// <inheritdoc />
    public bool Clear()
    {
        var result = Call<SimpleResult>("norvanex-clipboard-clear");
        return result?.Success ?? false;
    }

    /// <inheritdoc />
    public bool SetTextAndHtml(string text, string html)
    {
        // Casting to long keeps the sum of two string lengths from overflowing int. For example,
        // 200,000 text characters plus 100,000 HTML characters make 300,000, which goes through
        // the file.
        if ((long)(text?.Length ?? 0) + (html?.Length ?? 0) > MaxDirectSocketPayloadBytes)
        {
            return WriteAllFormatsViaFile(text, html, customFormat: string.Empty, customDataB64: string.Empty);
        }

        // The two empty strings tell the host there is no custom format or data.
        var result = Call<SimpleResult>("norvanex-clipboard-writeAllFormats",
            text ?? string.Empty, html ?? string.Empty, string.Empty, string.Empty);
        return result?.Success ?? false;
    }

    /// <inheritdoc />
    public bool SetAllFormats(string text, string html, string customFormat, byte[] customData)
    {
        // Null and empty custom data both become an empty string, so no custom payload is sent.
        var base64Data = customData == null || customData.Length == 0 ? string.Empty : Convert.ToBase64String(customData);

        // Calculate total estimated size to decide between direct socket and file transfer
        var estimatedSize = (long)base64Data.Length + (text?.Length ?? 0) + (html?.Length ?? 0);
        if (estimatedSize > MaxDirectSocketPayloadBytes)
        {
            // The already-encoded base64 is passed on, so the data isn't encoded a second time.
            return WriteAllFormatsViaFile(text, html, customFormat, base64Data);
        }

        var result = Call<SimpleResult>("norvanex-clipboard-writeAllFormats",
            text ?? string.Empty, html ?? string.Empty,
            customFormat ?? string.Empty, base64Data);
        return result?.Success ?? false;
    }

    /// <summary>
    /// Package a multi-format copy into a single JSON file and hand it to the host
    /// in one round trip.
    /// </summary>
    private static bool WriteAllFormatsViaFile(string text, string html, string customFormat, string customDataB64)
    {
        var tempPath = Path.Combine(Path.GetTempPath(), $"thebrain-clipboard-allformats-{Guid.NewGuid():N}.json");
        try
        {
            var payload = new ClipboardAllFormatsPayload
            {
                Text = text ?? string.Empty,
                Html = html ?? string.Empty,
                CustomFormat = customFormat ?? string.Empty,
                CustomDataBase64 = customDataB64
            };
            var payloadJson = JsonConvert.SerializeObject(payload);
            // The JSON is written as UTF-8 without a byte order mark.
            var jsonBytes = new UTF8Encoding(false).GetBytes(payloadJson);

            WriteUserOnlyFile(tempPath, writer => writer.Write(jsonBytes, 0, jsonBytes.Length));
        }
        catch (Exception ex)
        {
            Logger.Error(LogMessage.Create($"ElectronNativeClipboard.WriteAllFormatsViaFile failed to write temp file: {ex.Message}"));
            return false;
        }

        // Only the path crosses the hook. Per the flag, the host deletes the file after reading
        // it.
        var tempResult = Call<SimpleResult>("norvanex-clipboard-writeAllFormatsFromFile",
            LargePayloadCallTimeout, tempPath, /*deleteAfterRead*/ true);
        if (tempResult?.Success != true)
        {
            // The size logged is a character count of the three strings, not bytes on disk.
            Logger.Error(LogMessage.Create($"ElectronNativeClipboard.WriteAllFormatsViaFile handoff failed ({customDataB64.Length + (text?.Length ?? 0) + (html?.Length ?? 0)} chars): {tempResult?.Error ?? "no response"}"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Create a new file, with 0600 permissions on platforms that support Unix file
    /// modes. On Windows the ACL inherited from %TEMP% applies instead.
    /// </summary>
    private static void WriteUserOnlyFile(string path, Action<Stream> writePayload)
    {
        // CreateNew throws if the path already exists, so an existing file is never truncated or
        // reused.
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write
        };
        // UnixCreateMode is only set off Windows, where Unix file modes apply.
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        using var stream = new FileStream(path, options);
        // The stream is disposed when this method returns, so the file is complete before the
        // caller hands its path to the host.
        writePayload(stream);
    }

    /// <inheritdoc />
    public bool HasFiles()
    {
        // Check if clipboard contains file references (e.g., copied from file manager)
        // GNOME Nautilus: x-special/gnome-copied-files
        // KDE Dolphin: x-special/KDE-cut-files
        // Standard: text/uri-list
        if (ContainsFormat("x-special/gnome-copied-files") ||
            ContainsFormat("x-special/KDE-cut-files"))
        {
            return true;
        }

        // Fallback: check for file:// URIs in text/uri-list
        var uriListBytes = GetData("text/uri-list");
        if (uriListBytes == null || uriListBytes.Length == 0)
        {
            return false;
        }

        var uriList = Encoding.UTF8.GetString(uriListBytes);
        // Splitting on both characters turns CRLF into an empty entry between them, and trimming
        // and the length check skip those entries.
        foreach (var line in uriList.Split('\n', '\r'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length > 0 && !trimmed.StartsWith("#") && trimmed.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc />
    public string[] GetFilePaths()
    {
        // Try GNOME format first: "copy\r\nfile:///path1\r\nfile:///path2"
        var gnomeBytes = GetData("x-special/gnome-copied-files") ?? GetData("x-special/KDE-cut-files");
        if (gnomeBytes != null && gnomeBytes.Length > 0)
        {
            var gnomeContent = Encoding.UTF8.GetString(gnomeBytes);
            // This splits on "\n" only, so a line can keep a trailing "\r" from CRLF data.
            var lines = gnomeContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var paths = new System.Collections.Generic.List<string>();
            // The first line holds the copy or cut action, not a path.
            foreach (var line in lines.Skip(1)) // Skip "copy" or "cut" action line
            {
                if (Uri.TryCreate(line, UriKind.Absolute, out var uri) && uri.IsFile)
                {
                    paths.Add(uri.LocalPath);
                }
            }
            // If no line parses as a file URI, the code moves on to text/uri-list instead of
            // returning an empty array.
            if (paths.Count > 0)
            {
                return paths.ToArray();
            }
        }

        // Fallback: standard text/uri-list format
        var uriListBytes = GetData("text/uri-list");
        if (uriListBytes == null || uriListBytes.Length == 0)
        {
            return null;
        }

        var uriList = Encoding.UTF8.GetString(uriListBytes);
        var stdLines = uriList.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var stdPaths = new System.Collections.Generic.List<string>();
        foreach (var line in stdLines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#"))
            {
                continue;
            }

            // Only absolute file URIs are kept, converted to local paths; http and other schemes
            // are dropped.
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && uri.IsFile)
            {
                stdPaths.Add(uri.LocalPath);
            }
        }

        // Returns null, never an empty array, when nothing usable was found.
        return stdPaths.Count > 0 ? stdPaths.ToArray() : null;
    }

    private string[] AvailableFormats()
    {
        var result = Call<FormatsResult>("norvanex-clipboard-availableFormats");
        // Null on failure lets callers tell a failed call apart from an empty clipboard.
        return result?.Success == true ? result.Formats : null;
    }

    private static T Call<T>(string hookName, params object[] args) where T : class
    {
        // Calls without an explicit timeout use the helper's default.
        return Call<T>(hookName, HostHookHelper.DefaultTimeout, args);
    }

    private static T Call<T>(string hookName, TimeSpan timeout, params object[] args) where T : class
    {
        // The async call runs on the thread pool and the caller blocks on it, so the wait doesn't
        // depend on the caller's synchronization context being free.
        return System.Threading.Tasks.Task.Run(async () =>
                await HostHookHelper.CallAsync<T>(hookName, timeout, Logger, args))
            .GetAwaiter().GetResult();
    }

    // ---------- Wire formats ----------

    private class ClipboardAllFormatsPayload
    {
        /// <summary>
        /// These names are fixed explicitly, so the JSON keys stay PascalCase no matter how the
        /// serializer is configured.
        /// </summary>
        [JsonProperty("Text")]
        public string Text { get; set; } = string.Empty;
        [JsonProperty("Html")]
        public string Html { get; set; } = string.Empty;
        [JsonProperty("CustomFormat")]
        public string CustomFormat { get; set; } = string.Empty;
        [JsonProperty("CustomDataBase64")]
        public string CustomDataBase64 { get; set; } = string.Empty;
    }

    /// <summary>
    /// Host replies use camelCase keys. A missing "success" leaves Success false, which every
    /// caller treats as failure.
    /// </summary>
    private class SimpleResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }
    }

    private class TextResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }
    }

    private class BytesResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("base64")]
        public string Base64 { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }
    }

    private class ImageFileResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("imageFilePath")]
        public string ImageFilePath { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }
    }

    private class FormatsResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("formats")]
        public string[] Formats { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
