using Norvanex.Services;
using SkiaSharp;
using Xunit;

namespace Norvanex.Tests;

public class MenuIconTests
{
    /// <summary>
    /// Counts pixels with any alpha at all, so a template glyph's drawn area is measured whatever
    /// its colour.
    /// </summary>
    private static (int Width, int Height, int Inked) Inspect(string path)
    {
        using var bitmap = SKBitmap.Decode(path);
        return (bitmap.Width, bitmap.Height, bitmap.Pixels.Count(p => p.Alpha > 0));
    }

    // The application menu, as the started program builds it, shows a command's glyph as a template PNG at 1x and 2x.
    [Fact]
    public async Task MenuCommandIconIsAGlyphTemplatePngAt1xAnd2x()
    {
        await MenuTests.BuildMenuAsync();
        var path = MenuTests.Find(ElectronNET.API.Electron.Menu.ApplicationMenu, "File", "Import Brain")!.Icon!;

        // The @2x file shares this stem, so its path is made by swapping the suffix.
        Assert.EndsWith("Template.png", path);
        var (w, h, inked) = Inspect(path);
        Assert.Equal((16, 16), (w, h));
        // A 16x16 image has 256 pixels: at least 20 inked means a glyph was drawn, and at most 255
        // means it doesn't fill the whole square.
        Assert.InRange(inked, 20, 255);
        var (w2, h2, inked2) = Inspect(path.Replace("Template.png", "Template@2x.png"));
        Assert.Equal((32, 32), (w2, h2));
        // The 2x image has four times the area, so the same glyph inks more pixels there.
        Assert.True(inked2 > inked);
    }

    [Fact]
    public void IconNamesResolveByFontFamilyAndRotationOrNotAtAll()
    {
        Assert.NotNull(MenuIconCatalog.GetIconPathForIconName("fa-brands evernote"));
        Assert.Null(MenuIconCatalog.GetIconPathForIconName("fak dragon")); // no custom-icons.ttf: kit icons show none
        Assert.Null(MenuIconCatalog.GetIconPathForCommand("No.Such.Command"));
        Assert.Null(MenuIconCatalog.GetIconPathForIconName("no-such-icon"));

        var plain = MenuIconCatalog.GetIconPathForIconName("table-columns");
        var rotated = MenuIconCatalog.GetIconPathForCommand("View.ToggleToolsPanelFloating");
        Assert.EndsWith("table-columns-rotate90Template.png", rotated);
        using var a = SKBitmap.Decode(plain);
        using var b = SKBitmap.Decode(rotated);
        // The rotated file must differ from the plain glyph pixel for pixel; equal pixels would
        // mean no rotation was applied.
        Assert.NotEqual(a.Pixels, b.Pixels);
    }

    [Fact]
    public void ThoughtAndLinkTypeRowsArePillImagesOfTheRowHeight()
    {
        var dir = Directory.CreateTempSubdirectory("norvanex-menu-").FullName;
        using var iconBitmap = new SKBitmap(40, 40);
        iconBitmap.Erase(SKColors.Red);
        // A solid red 40x40 PNG, so its pixels can be recognised in the rendered pill and in the
        // scaled icon.
        var iconBytes = SKImage.FromBitmap(iconBitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray();

        var thought = MenuThoughtImageRenderer.Render(Path.Combine(dir, "t.png"), "Idea", (0, 90, 200, 255), (255, 255, 255, 255),
            MenuThoughtImageRenderer.KindTag, isActive: true, iconBytes);
        Assert.NotNull(thought);
        var (w, h, inked) = Inspect(thought.Value.ImagePath);
        Assert.Equal(22, h);
        // More than half of the image is inked, so the pill fills the row and isn't just text.
        Assert.True(inked > w * h / 2);
        // The @2x file is written beside the 1x path, at twice the 22-pixel height.
        Assert.Equal(44, Inspect(Path.Combine(dir, "t@2x.png")).Height);
        using (var bitmap = SKBitmap.Decode(thought.Value.ImagePath))
            Assert.Contains(bitmap.Pixels, p => p.Red > 200 && p.Green < 60 && p.Blue < 60); // the icon was drawn in

        var link = MenuThoughtImageRenderer.RenderLinkType(Path.Combine(dir, "l.png"), "part of", (200, 0, 0, 255), (240, 240, 240, 255), (0, 0, 0, 255), false);
        Assert.Equal(22, Inspect(link!.Value.ImagePath).Height);

        var scaled = MenuThoughtImageRenderer.ScaleThoughtIcon(Path.Combine(dir, "i.png"), iconBytes, (0, 0, 0, 0), transparency: true);
        using var icon = SKBitmap.Decode(scaled!.Value.ImagePath);
        Assert.Equal((16, 16), (icon.Width, icon.Height));
        // The centre keeps the icon's colour after scaling from 40 to 16.
        Assert.Equal(SKColors.Red, icon.GetPixel(8, 8));
        Assert.Equal(0, icon.GetPixel(0, 0).Alpha); // clipped to a circle
        // Bytes that don't decode as a bitmap give null and no image.
        Assert.Null(MenuThoughtImageRenderer.ScaleThoughtIcon(Path.Combine(dir, "s.png"), "<svg/>"u8.ToArray(), default, true));
    }
}
