namespace VulcanShared.QuickThoughts;

/// <summary>The temp root that holds each user's quick note uploads until they are sent; stale unkept uploads are cleared.</summary>
public class QuickThoughtUploadsHost
{
    private static readonly TimeSpan StaleAfter = TimeSpan.FromDays(1);
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "TheBrain", "QuickThoughtUploads");

    public string ForCapture(Guid userId)
    {
        var folder = Path.Combine(Root, userId.ToString("N"));
        Directory.CreateDirectory(folder);
        // Only unkept uploads whose folder was last written more than a day ago are removed. An
        // IOException skips that upload, and other errors propagate.
        foreach (var upload in Directory.GetDirectories(folder))
            if (QuickThoughtCaptureFiles.ReadState(upload) is not { Kept: true } && Directory.GetLastWriteTimeUtc(upload) < DateTime.UtcNow - StaleAfter)
                try { Directory.Delete(upload, true); File.Delete(QuickThoughtCaptureFiles.StatePath(upload)); } catch (IOException) { }
        return folder;
    }
}
