namespace VulcanShared.Services;

/// <summary>What a thought is: a normal thought, a type (a kind of thought) or a tag.</summary>
public enum ThoughtKind { Normal, Type, Tag }
