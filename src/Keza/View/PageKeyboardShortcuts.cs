using Venus;
using VulcanShared.Commands;
using VulcanShared.Model;

namespace Keza.View;

/// <summary>The keyboard shortcuts a page hands its keyboard script, and those that close its dialogs.</summary>
public static class PageKeyboardShortcuts
{
    private static readonly HashSet<string> DialogClosingShortcuts = new(StringComparer.OrdinalIgnoreCase) { "CmdOrCtrl+W" };

    /// <summary>Gives the page's keyboard script the user's shortcuts, by command id.</summary>
    public static async Task ApplyAsync(VenusJS venusJS, VulcanClientInfo clientInfo, VulcanCommandManager commandManager)
    {
        var shortcuts = clientInfo.GetLoadedInputBindings().ToDictionary(pair => pair.Key,
            pair => pair.Value.Where(b => b.Key != null).Select(Format).ToList());
        await venusJS.KeyboardJSInvokeVoidAsync("setShortcuts", shortcuts);
    }

    public static Task<bool> IsDialogClosingShortcutAsync(string keyCombo, VulcanClientInfo clientInfo) =>
        Task.FromResult(DialogClosingShortcuts.Contains(keyCombo));

    private static string Format(KeyboardInputBinding binding) =>
        binding.Modifiers == KeyboardModifiers.None
            ? binding.Key!.ConsoleKey.ToString()
            : $"{binding.Modifiers.ToString().Replace(", ", "+")}+{binding.Key!.ConsoleKey}";
}
