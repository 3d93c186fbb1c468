namespace VulcanShared.Commands;

/// <summary>Ids of the commands that code runs by id.</summary>
public static class VulcanCommandIds
{
    public static class Thoughts
    {
        public const string SetType = "Thoughts.SetType";
        public const string ToggleTag = "Thoughts.ToggleTag";
        public const string SetSelectionType = "Thoughts.SetSelectionType";
        public const string ToggleSelectionTag = "Thoughts.ToggleSelectionTag";
        public const string NewType = "Thoughts.NewType";
        public const string NewSelectionType = "Thoughts.NewSelectionType";
        public const string NewTag = "Thoughts.NewTag";
        public const string NewSelectionTag = "Thoughts.NewSelectionTag";
    }

    public static class Links
    {
        public const string SetType = "Links.SetType";
    }
}
