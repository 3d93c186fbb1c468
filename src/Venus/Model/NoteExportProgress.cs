namespace Venus.Model;

public enum NoteExportStage
{
    Starting,
    PreparingHtml,
    Finalizing
}

/// <summary>A step of a note export and how far along it is, in percent.</summary>
public sealed record NoteExportProgress(NoteExportStage Stage, int Percent);
