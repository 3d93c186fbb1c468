namespace VulcanShared.Commands.Notes;

/// <summary>Note formatting commands: the editor state key that tells whether each one is checked.</summary>
public static class NotesFormattingCommandBaseFullyAsync
{
    public static readonly IReadOnlyDictionary<string, string> EditorCheckedStateKeyByCommandId = new Dictionary<string, string>
    {
        ["Notes.Bold"] = "bold",
        ["Notes.Italic"] = "italic",
        ["Notes.Underline"] = "underline",
        ["Notes.Strikethrough"] = "strike",
        ["Notes.Code"] = "code",
        ["Notes.BulletList"] = "bulletList",
        ["Notes.NumberedList"] = "orderedList",
    };
}
