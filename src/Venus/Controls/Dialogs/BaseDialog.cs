using Microsoft.AspNetCore.Components;

namespace Venus.Controls.Dialogs;

/// <summary>The base of dialog content components.</summary>
public abstract class BaseDialog : ComponentBase
{
    /// <summary>How a dialog's content is padded and styled.</summary>
    public class DialogSettings
    {
        public bool RemoveDefaultPadding { get; init; }
        public string? ContentClasses { get; init; }
    }
}
