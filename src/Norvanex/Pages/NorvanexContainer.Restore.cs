using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using TheBrain.Core;
using TheBrain.Sys.Logging;
using VulcanShared.Pages.ContentWindow;

namespace Norvanex.Pages;

public partial class NorvanexContainer
{
    /// <summary>
    /// The standalone content windows stored at the last exit. Reopening one needs the component that shows it;
    /// none of them is in this build, so the stored entries are logged and left in place.
    /// </summary>
    private Task RestoreStandaloneContentWindowsFromRegistryAsync(IServiceProvider services)
    {
        var config = services.GetService<CoreConfiguration>();
        if (config == null)
            return Task.CompletedTask;
        var stored = TheBrain.Client.Data.SqliteClientDataConnectionManager.ReadMetaSettingDirect(config, "standalonecontentwindows.entries");
        var entries = StandaloneContentWindowEntries.Read(string.IsNullOrEmpty(stored) ? null : JsonConvert.DeserializeObject<string>(stored));
        if (entries.Count > 0)
            logger.Warn(LogMessage.Create($"{entries.Count} stored standalone content window(s) not reopened: no content window component in this build."));
        return Task.CompletedTask;
    }
}
