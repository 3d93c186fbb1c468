using TheBrain.Cloud.Core;
using TheBrain.Core;
using Venus;
using VulcanShared.Services;

namespace VulcanShared;

/// <summary>What the user works on in a brain page: the action thought, the selections, the note editor and its undo.</summary>
public interface IInteractionContext
{
    event Func<object?, EventArgs, Task>? LinkSelectionChanged;
    event Func<object?, EventArgs, Task>? SelectionChanged;
    bool ShowNav { get; }
    VulcanShared.Pages.BrainView.NavigationType NavigationType { get; }
    Thought? ActionThought { get; }
    BrainSettings? BrainSettings { get; }
    NoteEditControl? NoteEditControl { get; }
    UndoManager? UndoManager { get; }
    List<Thought> SelectedThoughts { get; }
    List<Link> GetSelectedLinks();
    bool GetCommandEnabled(string commandId);
}
