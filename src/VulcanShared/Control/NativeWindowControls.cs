namespace VulcanShared.Control;

public enum NativeWindowControlsSide { Left, Right }

/// <summary>Where a window's native control buttons sit over content that draws its own title bar.</summary>
public record NativeWindowControls(NativeWindowControlsSide Side, int Width, bool IsWindows);
