/*
 * Holds one container instance's state and the static caches that all instances share for menu
 * icons and menu rendering, along with small helpers that hide the toolbar popover and open the
 * type-tag dialog.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Deku.Services;
using TheBrain.Sys.Logging;
using VulcanShared.Commands.Notes;
using Venus;
using Venus.CommandManager;

namespace Norvanex.Pages;

public partial class NorvanexContainer : VenusComponentBase, IDekuContainer, IAsyncDisposable, ICommandStatusComponent
{
    private Guid _containerId = Guid.NewGuid();
    private int _electronWindowId = -1;
    private string _undoContext = "none";
    private string _createTypeTagDialogTitle = "";
    /// <summary>
    /// TickCount64 is monotonic milliseconds since system start, so elapsed-time math from this
    /// value ignores wall-clock changes.
    /// </summary>
    private readonly long _containerCreatedTicks = Environment.TickCount64;
    private DateTime _lastBackgroundSyncDateTime = DateTime.MinValue;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on whichever thread
    /// completes this source.
    /// </summary>
    private readonly TaskCompletionSource _initialPageSettled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _menuListsDirty = true;
    private DateTime _menuListsLastBuiltUtc = DateTime.MinValue;

    public NorvanexContainer()
    {
    }

    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Pages.NorvanexContainer");

    /// <summary>
    /// Built from the map's values with ordinal comparison, so command ids sharing one
    /// checked-state key collapse to one entry.
    /// </summary>
    private static readonly HashSet<string> _menuCheckedStateKeys = new(NotesFormattingCommandBaseFullyAsync.EditorCheckedStateKeyByCommandId.Values, StringComparer.Ordinal);

    private static readonly TimeSpan MenuListsMinRebuildInterval = TimeSpan.FromSeconds(3.0);

    /// <summary>
    /// Static, so entries outlive and are shared by every container instance; ConcurrentDictionary
    /// tolerates concurrent readers and writers.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, (DateTime? ModifiedAt, byte[] Bytes)> _menuIconBytesCache = new();

    private static readonly ConcurrentDictionary<string, byte[]> _embeddedIconBytesCache = new();

    private static readonly ConcurrentDictionary<string, (string ImagePath, string Signature)> _menuRenderMemo = new(StringComparer.Ordinal);

    private void HideToolbarMenu()
    {
        // Null-conditional call makes this a no-op before the popover reference exists.
        _toolbarMenuPopover?.Hide();
    }

    private void CloseToolbarMenu()
    {
        _toolbarMenuPopover?.Hide();
    }

    private void ShowCreateTypeTagDialog()
    {
        // Requests a re-render first, so the dialog title set beforehand is rendered.
        StateHasChanged();
        if (_createTypeTagDialog != null)
        {
            _createTypeTagDialog.Show();
        }
    }

    [Obfuscation(Exclude = true)]
    private record HintPayload(string Text, double X, double Y);
}
