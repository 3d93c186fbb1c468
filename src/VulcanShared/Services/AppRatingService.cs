using TheBrain.Core;
using TheBrain.Core.Undo;

namespace VulcanShared.Services;

/// <summary>Asks for an app-store review; the desktop app is not sold through a store, so it never asks.</summary>
public class AppRatingService
{
    public AppRatingService(CoreConfiguration configuration, UndoRedoManager undoRedoManager, IUrlOpener urlOpener, BackendPlatformInfo platformInfo)
    {
    }
}
