using VulcanShared.QuickThoughts;

namespace Norvanex.Services;

/// <summary>
/// The Electron badge and Capture action: reports whether a note is still unsent in the
/// hidden quick capture window, and the Capture action opens that window.
/// </summary>
public class ElectronQuickCaptureShimStatus : IQuickCaptureShimStatus
{
    public ElectronQuickCaptureShimStatus()
    {
        QuickCaptureBridge.UnsentNoteChanged += () => Changed?.Invoke();
    }

    public bool HasUnsentNote => QuickCaptureBridge.HasUnsentNote;

    public event Action? Changed;

    public Task OpenCaptureAsync()
    {
        return ElectronWindowManager.ShowQuickCaptureWindowAsync();
    }
}
