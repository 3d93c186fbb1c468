using TheBrain.Core.FileSystem;

namespace TheBrain.Core.Model;

/// <summary>A file attached to a thought (or a note's image); kept in the thought's folder of the brain.</summary>
public class Attachment
{
    public Guid Id { get; set; }
    public Guid BrainId { get; set; }
    public Guid SourceId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime ModificationDateTime { get; set; }
    public DateTime? FileModificationDateTime => ModificationDateTime;
    public AttachmentType Type { get; set; }
    /// <summary>Where the attachment points: its file name, or the URL or path of a link.</summary>
    public string? Location { get; set; }

    /// <summary>The kinds of entity an attachment can belong to.</summary>
    public enum EntityType { Thought, Link }

    public bool DoesLocalFileExist(BrainFilePathResolver resolver, out string localFile, out string relativePath)
    {
        localFile = resolver.ResolveAttachmentPath(this);
        relativePath = Path.GetRelativePath(resolver.BrainDirectory, localFile);
        return File.Exists(localFile);
    }
}

public enum AttachmentType { File, Url, Icon }
