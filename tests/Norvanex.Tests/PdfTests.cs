using Norvanex.Services;
using Xunit;

namespace Norvanex.Tests;

public class PdfTests
{
    private static readonly string Scratch = Directory.CreateTempSubdirectory("norvanex-pdf-").FullName;

    static PdfTests() => Environment.SetEnvironmentVariable("HOME", Scratch);

    // J56: a family installed on this machine is found by its name table, a CSS stack is cut to its first
    // family, the plain face beats Condensed/ExtraLight, and a missing family falls back to a common sans.
    [Fact]
    public void SystemFontResolverFindsInstalledFamiliesAndFallsBack()
    {
        var resolver = new SystemFontResolver(null);

        Assert.True(resolver.HasFamily("DejaVu Sans"));
        Assert.Equal("DejaVuSans.ttf", Path.GetFileName(resolver.ResolveTypeface("DejaVu Sans", false, false)!.FaceName));
        Assert.Equal("DejaVuSerif-Bold.ttf", Path.GetFileName(resolver.ResolveTypeface("\"DejaVu Serif\", serif", true, false)!.FaceName));

        Assert.False(resolver.HasFamily("No Such Family"));
        Assert.Equal("DejaVuSans.ttf", Path.GetFileName(resolver.ResolveTypeface("No Such Family", false, false)!.FaceName));
        Assert.NotEmpty(resolver.GetFont(resolver.ResolveTypeface("No Such Family", false, false)!.FaceName)!);
    }

    [Fact]
    public void WebFontCacheWinsOverTheSystemCopy()
    {
        var cache = Directory.CreateDirectory(Path.Combine(Scratch, "font-cache")).FullName;
        var system = new SystemFontResolver(null).ResolveTypeface("DejaVu Serif", false, false)!.FaceName;
        File.Copy(system, Path.Combine(cache, "cached.ttf"), true);

        var info = new SystemFontResolver(cache).ResolveTypeface("DejaVu Serif", false, false)!;
        Assert.Equal(Path.Combine(cache, "cached.ttf"), info.FaceName);
    }
}
