namespace VulcanShared.Entity;

/// <summary>The kinds of entity a brain holds.</summary>
public enum EntityType { Thought, Link, Attachment, Note }
