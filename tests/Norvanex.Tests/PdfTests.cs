using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Core;
using UglyToad.PdfPig;
using Xunit;

namespace Norvanex.Tests;

public class PdfTests
{
    /// <summary>
    /// One scratch folder per test process, created when the class is first used and shared by its
    /// tests.
    /// </summary>
    private static readonly string Scratch = Directory.CreateTempSubdirectory("norvanex-pdf-").FullName;

    // A web font the notes use, saved in the program's web-font cache, draws the exported PDF's page numbers.
    [Fact]
    public async Task ExportedPageNumbersUseTheCachedWebFont()
    {
        var bridge = await PdfExportTests.BridgeAsync();
        // The web-font cache is a folder under the shared program's data directory, so the font
        // copied here stays there for every later test in the process.
        var cache = Path.Combine((await StartedProgram.StartAsync()).Services.GetRequiredService<CoreConfiguration>().ApplicationDataDirectory, "GoogleFonts");
        // Font Awesome's Solid face is installed nowhere on the machine: it stands in for a downloaded Google font.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Resources", "Fonts", "fa-solid-900.ttf"),
            Path.Combine(Directory.CreateDirectory(cache).FullName, "FontAwesome6Free-400.ttf"), true);
        var target = Path.Combine(Scratch, "Fonts.pdf");
        // The export's save dialog takes this path as its answer, so the exported file lands in
        // scratch.
        Dialog.QueueSaveDialogAnswer(target);
        // The print hook is removed in the finally block, so a failed export does not leave it in
        // place for other tests.
        HostHook.Handle("pdf-export", PdfExportTests.PrintToPdf);
        var options = PdfExportTests.Options();
        options.FontFamily = "Font Awesome 6 Free";
        try
        {
            Assert.Equal(target, await bridge.ExportNotesToPdfAsync("<p>Hello fonts</p>", "Fonts", options));
        }
        finally
        {
            HostHook.Handle("pdf-export", null);
        }
        using var pdf = PdfDocument.Open(target);
        // Only a letter drawn in the cached family can carry its name, so one such letter on page
        // 1 is enough.
        Assert.Contains(pdf.GetPage(1).Letters, l => l.FontName.Contains("Font Awesome 6 Free"));
    }

    // A family installed on this machine is found by its name table, a CSS stack is cut to its first
    // family, the plain face beats Condensed/ExtraLight, and a missing family falls back to a common sans.
    [Fact]
    public void SystemFontResolverFindsInstalledFamiliesAndFallsBack()
    {
        var resolver = new SystemFontResolver(null);

        // DejaVu Sans and DejaVu Serif must be installed on the machine running the tests.
        Assert.True(resolver.HasFamily("DejaVu Sans"));
        Assert.Equal("DejaVuSans.ttf", Path.GetFileName(resolver.ResolveTypeface("DejaVu Sans", false, false)!.FaceName));
        // The quoted first family of the stack is the one used; asking for bold picks the Bold
        // face file.
        Assert.Equal("DejaVuSerif-Bold.ttf", Path.GetFileName(resolver.ResolveTypeface("\"DejaVu Serif\", serif", true, false)!.FaceName));

        Assert.False(resolver.HasFamily("No Such Family"));
        // The first common sans installed here (.ci/run makes sure of DejaVu Sans) stands in for it.
        var sans = new[] { "Arial", "Helvetica", "Liberation Sans", "DejaVu Sans" }.First(resolver.HasFamily);
        // The missing family resolves to exactly the same face file as the chosen common sans.
        Assert.Equal(resolver.ResolveTypeface(sans, false, false)!.FaceName, resolver.ResolveTypeface("No Such Family", false, false)!.FaceName);
        // The fallback face's bytes can be loaded, not only its name.
        Assert.NotEmpty(resolver.GetFont(resolver.ResolveTypeface("No Such Family", false, false)!.FaceName)!);
    }

    [Fact]
    public void WebFontCacheWinsOverTheSystemCopy()
    {
        var cache = Directory.CreateDirectory(Path.Combine(Scratch, "font-cache")).FullName;
        var system = new SystemFontResolver(null).ResolveTypeface("DejaVu Serif", false, false)!.FaceName;
        // The copy gets a name unlike the system file's, so the resolver has to find the family
        // from the font itself.
        File.Copy(system, Path.Combine(cache, "cached.ttf"), true);

        // With a cache folder given, its copy is taken over the system face of the same family.
        var info = new SystemFontResolver(cache).ResolveTypeface("DejaVu Serif", false, false)!;
        Assert.Equal(Path.Combine(cache, "cached.ttf"), info.FaceName);
    }
}
