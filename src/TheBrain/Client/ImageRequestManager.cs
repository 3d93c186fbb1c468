using System.Collections.Concurrent;
using SkiaSharp;

namespace TheBrain.Client;

public enum ImageRequestType
{
    Empty,
    Image,
    ThemedIcon,
    Screenshot,
    Url,
    Svg,
    EmbeddedResource,
    Known,
    Attachment,
    AttachmentIcon
}

/// <summary>An image a page may fetch by a temporary id: an attachment of a thought, or an address.</summary>
public record struct ImageRequest(ImageRequestType RequestType, Guid? BrainId, Guid? SourceId, string? Path)
{
    public bool IsEmpty => RequestType == ImageRequestType.Empty;
}

public record ServedImage(Stream Stream, string ContentType, bool WasResized);

/// <summary>Hands out temporary ids for images (image-request/{id}/{size}) and scales images down for serving.</summary>
public class ImageRequestManager
{
    private readonly ConcurrentDictionary<(Guid ClientId, Guid TempId), ImageRequest> _requests = new();

    public Guid AddImageRequest(Guid clientId, ImageRequest request)
    {
        var tempId = Guid.NewGuid();
        _requests[(clientId, tempId)] = request;
        return tempId;
    }

    public ImageRequest? GetImageRequest(Guid clientId, Guid tempId)
        => _requests.TryGetValue((clientId, tempId), out var request) ? request : null;

    /// <summary>The address a URL or SVG request stands for.</summary>
    public string GetRedirectTarget(ImageRequest request) => request.Path ?? string.Empty;

    /// <summary>The image as it is, or scaled to fit a size×size box (as PNG) when it is larger.</summary>
    public ServedImage PrepareForServing(Stream? stream, int? size, string extension, Guid tempId)
    {
        var contentType = MimeTypes.MimeTypeMap.GetMimeType(extension);
        if (stream == null || size is not > 0 || extension.Equals(".svg", StringComparison.OrdinalIgnoreCase))
            return new ServedImage(stream ?? Stream.Null, contentType, false);

        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        using var bitmap = SKBitmap.Decode(buffer.ToArray());
        if (bitmap == null || Math.Max(bitmap.Width, bitmap.Height) <= size)
            return new ServedImage(new MemoryStream(buffer.ToArray()), contentType, false);

        var scale = (float)size.Value / Math.Max(bitmap.Width, bitmap.Height);
        using var scaled = bitmap.Resize(new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale))), new SKSamplingOptions(SKFilterMode.Linear));
        using var image = SKImage.FromBitmap(scaled);
        return new ServedImage(new MemoryStream(image.Encode(SKEncodedImageFormat.Png, 90).ToArray()), "image/png", true);
    }
}
