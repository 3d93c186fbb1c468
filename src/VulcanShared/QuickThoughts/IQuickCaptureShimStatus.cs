namespace VulcanShared.QuickThoughts;

/// <summary>The quick capture window seen from the app: whether a note is unsent there, and opening it.</summary>
public interface IQuickCaptureShimStatus
{
    bool HasUnsentNote { get; }
    event Action? Changed;
    Task OpenCaptureAsync();
}
