using Venus.Services;

namespace VulcanShared.Services;

/// <summary>The note editor of a brain page: its tabs and the bus its command states go through.</summary>
public class NotesEditor
{
    public enum TabTypes { Formatted, Source }

    private readonly NotesEditorEventBus _eventBus = new();
    private readonly HashSet<TabTypes> _hiddenTabs = new();

    public int ActiveTabIndex { get; set; }

    public bool IsTabHidden(TabTypes tab) => _hiddenTabs.Contains(tab);

    public void SetTabHidden(TabTypes tab, bool hidden) { if (hidden) _hiddenTabs.Add(tab); else _hiddenTabs.Remove(tab); }

    public NotesEditorEventBus GetEventBus() => _eventBus;
}

/// <summary>The control that edits a thought's notes.</summary>
public class NoteEditControl
{
    public NotesEditor NotesEditor { get; } = new();
}

/// <summary>How far the edits of a brain page can be undone and redone.</summary>
public class UndoManager
{
    public int UndoLevel { get; set; }
    public int RedoLevel { get; set; }
}
