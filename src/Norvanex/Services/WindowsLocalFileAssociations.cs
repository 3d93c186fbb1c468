/*
 * Reports whether the program registered under ProgId is the Windows default for .md, and opens
 * the system app chooser so the user can change that. GetMarkdownStateAsync checks that the ProgId
 * key exists, asks the shell which executable opens .md, and compares it with the ProgId's open
 * command. MakeDefaultForMarkdownAsync runs SHOpenWithDialog on its own thread and completes its
 * task with null on success or cancellation, or with error text otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using TheBrain.Sys.Logging;
using VulcanShared.Pages.ContentWindow;

namespace Norvanex.Services;

public sealed class WindowsLocalFileAssociations : ILocalFileAssociations
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.WindowsLocalFileAssociations");

    // The program the installer registers for .md.
    private const string ProgId = "WelreLio.Markdown";

    // SHOpenWithDialog flags: let the chooser make a per-user registration, add the extension
    // under "Open with", and overwrite whatever choice Windows had recorded before.
    private const int OAIF_ALLOW_REGISTRATION = 0x00000001;
    private const int OAIF_REGISTER_EXT = 0x00000002;
    private const int OAIF_FORCE_REGISTRATION = 0x00000008;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(nint parent, ref OpenAsInfo info);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern uint AssocQueryString(int flags, AssocStr str, string association, string? extra,
        StringBuilder? output, ref uint outputLength);

    /// <summary>
    /// Field order and string marshalling must match the native structure the chooser reads: file,
    /// class, then flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAsInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string File;

        [MarshalAs(UnmanagedType.LPWStr)] public string? Class;

        public int Flags;
    }

    private enum AssocStr
    {
        /// <summary>
        /// The only query kind used: the path of the executable that handles the association.
        /// </summary>
        Executable = 2
    }

    public bool ConfirmsInSystemUi => true;

    public Task<DefaultAppState> GetMarkdownStateAsync() => Task.Run(() =>
    {
        using RegistryKey? progIdKey = Registry.ClassesRoot.OpenSubKey(ProgId);
        // Checked first, so NotInstalled wins over any association state.
        if (progIdKey is null) return DefaultAppState.NotInstalled;

        string? defaultExe = QueryAssociation(".md", AssocStr.Executable);
        if (defaultExe is null) return DefaultAppState.NotDefault;

        string? thuleExe = progIdKey.OpenSubKey(
            @"shell\open\command")?.GetValue("") as string;
        // A substring test, so a quoted command line with arguments, such as "C:\App\x.exe" "%1",
        // still matches the bare path the query returns. A missing open command yields
        // OtherProgram.
        bool isThule = thuleExe is not null &&
            thuleExe.Contains(defaultExe, StringComparison.OrdinalIgnoreCase);
        return isThule ? DefaultAppState.ThuleDisplaying : DefaultAppState.OtherProgram;
    });

    public Task<string?> MakeDefaultForMarkdownAsync()
    {
        // The chooser is a modal COM dialog that must be pumped on an STA thread.
        var done = new TaskCompletionSource<string?>();
        // The TaskCompletionSource hands the dialog's outcome from the dedicated thread back to
        // the awaiting caller.
        var thread = new Thread(() =>
        {
            try
            {
                var info = new OpenAsInfo
                {
                    File = ".md",
                    Class = null,
                    Flags = OAIF_ALLOW_REGISTRATION | OAIF_REGISTER_EXT |
                            OAIF_FORCE_REGISTRATION
                };
                // A zero parent handle leaves the dialog unowned; the call blocks this thread
                // until the chooser closes.
                int result = SHOpenWithDialog(nint.Zero, ref info);

                // A cancelled chooser is not an error.
                done.TrySetResult(result >= 0 || result == unchecked((int)0x800704C7)
                    ? null
                    : $"Windows error 0x{result:X8}");
            }
            catch (Exception exception)
            {
                logger.Warn(LogMessage.Create("The Windows app chooser couldn't open: " + exception.Message), 61);
                done.TrySetResult(exception.Message);
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        // Keeps a chooser that is still open from holding the process alive at exit.
        thread.IsBackground = true;
        thread.Start();
        return done.Task;
    }

    private static string? QueryAssociation(string extension, AssocStr kind)
    {
        uint length = 0;
        // This first call has no buffer and only asks for the required length; a length of zero
        // means no association exists.
        AssocQueryString(0, kind, extension, "open", null, ref length);
        if (length == 0) return null;

        var buffer = new StringBuilder((int)length);
        // Zero means success; any other return gives null.
        return AssocQueryString(0, kind, extension, "open", buffer, ref length) == 0
            ? buffer.ToString()
            : null;
    }
}
