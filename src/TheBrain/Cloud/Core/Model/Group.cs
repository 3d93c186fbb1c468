namespace TheBrain.Cloud.Core.Model;

/// <summary>A group of users in an organization.</summary>
public class Group
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
}
