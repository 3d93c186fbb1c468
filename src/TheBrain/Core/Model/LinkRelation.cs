namespace TheBrain.Core.Model;

/// <summary>How a new thought stands to the thought it is linked from.</summary>
public enum LinkRelation
{
    NoValue = 0,
    Child = 1,
    Parent = 2,
    Jump = 3,
    Sibling = 4
}
