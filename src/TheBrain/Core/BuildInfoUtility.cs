using System.Reflection;

namespace TheBrain.Core;

/// <summary>When an assembly was built: the last write time of its file.</summary>
public static class BuildInfoUtility
{
    public static DateTime GetBuildDate(Assembly assembly) =>
        string.IsNullOrEmpty(assembly.Location) ? DateTime.MinValue : File.GetLastWriteTimeUtc(assembly.Location);
}
