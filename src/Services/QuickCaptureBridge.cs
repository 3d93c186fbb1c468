using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Norvanex.Services;

/// <summary>
/// Bridge between the main process and the native Quick Capture window: the control URLs of that window's
/// endpoints (pushed to the main process), the trigger file holding the show URL, and the boot token every
/// control request must carry.
/// </summary>
public static class QuickCaptureBridge
{
    /// <summary>
    /// Header that may carry the boot token.
    /// </summary>
    public const string TokenHeader = "X-QuickCapture-Token";

    /// <summary>
    /// Header that carries the account of the native window.
    /// </summary>
    public const string UserHeader = "X-QuickCapture-User";

    /// <summary>
    /// Whether the native capture window reports an unsent note.
    /// </summary>
    public static bool HasUnsentNote
    {
        get;
        private set;
    }

    /// <summary>
    /// Raised when the reported value changes.
    /// </summary>
    public static event Action? UnsentNoteChanged;

    /// <summary>
    /// Stores the reported value; raises the event only when the value actually changes.
    /// </summary>
    public static void SetHasUnsentNote(bool hasUnsentNote)
    {
        if (HasUnsentNote == hasUnsentNote)
        {
            return;
        }
        HasUnsentNote = hasUnsentNote;
        UnsentNoteChanged?.Invoke();
    }

    public static bool IsAuthorized(HttpRequest request)
    {
        return request.Headers.TryGetValue(TokenHeader, out StringValues headerToken) && headerToken == BootToken || request.Query.TryGetValue("token", out StringValues queryToken) && queryToken == BootToken;
    }

    public static string BootToken
    {
        get;
    } = Guid.NewGuid().ToString("N");

    public static void WriteTriggerFile(string appDataDirectory, string baseUrl)
    {
        string directory = Path.Combine(appDataDirectory, "System");
        Directory.CreateDirectory(directory);

        string file = Path.Combine(directory, "quick-capture-trigger");
        File.WriteAllText(file, BuildShowUrl(baseUrl) + "\n");
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    public static async Task PushShowUrlAsync(string baseUrl, TheBrain.Sys.Logging.ILogger logger)
    {
        PushShowUrlResult? result = await HostHookHelper.CallAsync<PushShowUrlResult>("quickcapture-setShowUrl", logger, BuildShowUrl(baseUrl), BuildShowMainUrl(baseUrl), BuildOpenLocalFilesUrl(baseUrl));
        logger.Info($"Quick capture control URLs pushed to the main process: {(result?.Success ?? false)}");
    }

    private static string BuildShowUrl(string baseUrl) => $"{baseUrl}/quick-capture/api/show?token={BootToken}";

    private static string BuildShowMainUrl(string baseUrl) => $"{baseUrl}/quick-capture/api/show-main?token={BootToken}";

    private static string BuildOpenLocalFilesUrl(string baseUrl) => $"{baseUrl}/quick-capture/api/open-local-files?token={BootToken}";

    public static async Task<bool> HasPendingLocalFilesAsync(TheBrain.Sys.Logging.ILogger logger)
    {
        HasPendingLocalFilesResult? result = await HostHookHelper.CallAsync<HasPendingLocalFilesResult>("localfiles-hasPending", logger);
        return result?.HasPending ?? false;
    }

    class PushShowUrlResult
    {
        public bool Success
        {
            get; set;
        }
    }

    [Obfuscation(Exclude = true)]
    class HasPendingLocalFilesResult
    {
        public bool HasPending
        {
            get; set;
        }
    }
}
