using Newtonsoft.Json;

namespace VulcanShared.Pages.ContentWindow;

/// <summary>The stored list of standalone content windows to reopen (a JSON array of entries).</summary>
public static class StandaloneContentWindowEntries
{
    public static List<Dictionary<string, string>> Read(string json) =>
        string.IsNullOrEmpty(json) ? new() : JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(json) ?? new();
}
