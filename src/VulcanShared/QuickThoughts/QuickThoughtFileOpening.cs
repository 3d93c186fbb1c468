namespace VulcanShared.QuickThoughts;

public static class QuickThoughtFileOpening
{
    /// <summary>Where a copy of a capture's file is placed to be opened.</summary>
    public static string DefaultTempRoot => Path.Combine(Path.GetTempPath(), "TheBrain", "QuickThoughtsOpened");
}
