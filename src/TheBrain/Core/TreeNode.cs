namespace TheBrain.Core;

/// <summary>A node of a tree of items (thought types, tags), its children in stored order.</summary>
public class TreeNode<T>
{
    public TreeNode(T item) => Item = item;

    public T Item { get; }
    public List<TreeNode<T>> UnsortedChildren { get; } = new();
}

/// <summary>A tree of items with a root node.</summary>
public class Tree<T>
{
    public Tree(TreeNode<T> rootNode) => RootNode = rootNode;

    public TreeNode<T> RootNode { get; }
}
