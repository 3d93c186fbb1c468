using System.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace VulcanShared.Pages;

/// <summary>Debug facts of the running process: version, runtime, memory and uptime.</summary>
public class DebugPage : ComponentBase
{
    [Inject] private TheBrain.Core.BackendPlatformInfo PlatformInfo { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var process = Process.GetCurrentProcess();
        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "debug-page p-4");
        foreach (var (name, value) in new[]
        {
            ("Version", PlatformInfo.ApplicationVersion.ToString()),
            ("Runtime", System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription),
            ("OS", System.Runtime.InteropServices.RuntimeInformation.OSDescription),
            ("Working set", $"{process.WorkingSet64 / (1024 * 1024)} MB"),
            ("Up since", process.StartTime.ToString("u")),
        })
        {
            builder.OpenElement(2, "dt");
            builder.AddContent(3, name);
            builder.CloseElement();
            builder.OpenElement(4, "dd");
            builder.AddContent(5, value);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
