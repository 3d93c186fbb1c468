namespace TheBrain.Core.Undo;

/// <summary>The undo and redo history of brain edits.</summary>
public class UndoRedoManager
{
}
