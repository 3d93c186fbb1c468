using TheBrain.Client;
using VulcanShared.Services;

namespace Venus.Controls.Dialogs;

/// <summary>How a hosted dialog shows as a window of its own: size, frame, owner and lifetime.</summary>
public class HostedDialogSpec
{
    public DialogInstances Instances { get; init; }
    public WindowOwnerRelation OwnerRelation { get; init; }
    public int WindowWidth { get; init; } = 480;
    public int? WindowHeight { get; init; }
    public int? WindowMinWidth { get; init; }
    public int? WindowMinHeight { get; init; }
    public bool WindowWidthIsFixed { get; init; }
    public bool WindowResizable { get; init; } = true;
    public bool WindowCanMinimizeAndMaximize { get; init; }
    public bool IsWindowClosable { get; init; } = true;
    public bool ClosesOnEscape { get; init; } = true;
    public bool ClosesWithOwnerTab { get; init; }
    public bool HidesWithOwnerTab { get; init; }
    public bool StaysShownWithInactiveOwnerTab { get; init; }
    public bool OutlivesBrainWindows { get; init; }
    public bool ReopensAfterRecovery { get; init; }
    public bool ContentDrawsTitleBar { get; init; }
    public bool WindowContentUnderTitleBar { get; init; }
    public string? WindowTitleKey { get; init; }
    public string? DialogTitleKey { get; init; }
    public string? BackgroundColorClasses { get; init; }
    public BaseDialog.DialogSettings DialogSettings { get; init; } = new();
}
