namespace VulcanShared.Pages.BrainView;

/// <summary>A document of the Help Brain: the thought whose note holds it, and its title.</summary>
public sealed record HelpBrainFile(Guid ThoughtId, string Title);
