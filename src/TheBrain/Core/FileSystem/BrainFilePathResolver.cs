using TheBrain.Core.Model;

namespace TheBrain.Core.FileSystem;

/// <summary>Where a brain's files are: a thought's attachments in its folder, its note and the note's images in Notes/.</summary>
public class BrainFilePathResolver
{
    public BrainFilePathResolver(string brainDirectory)
    {
        BrainDirectory = brainDirectory;
    }

    public string BrainDirectory { get; }

    public string ResolveAttachmentPath(Attachment attachment)
        => Path.Combine(BrainDirectory, attachment.SourceId.ToString(), attachment.Name);

    public string ResolveMarkdownImagesDirectory(Guid sourceId)
        => Path.Combine(BrainDirectory, sourceId.ToString(), "Notes");
}
