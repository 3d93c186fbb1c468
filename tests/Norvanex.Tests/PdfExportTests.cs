using System.Text.Json;
using System.Text.RegularExpressions;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.DependencyInjection;
using Norvanex.Services;
using TheBrain.Client;
using TheBrain.Client.Model;
using TheBrain.Core;
using TheBrain.Sys;
using VulcanShared.Model;
using VulcanShared.Pages.BrainView;
using PdfSharp.Drawing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Outline;
using Venus.Model;
using VulcanShared.Helpers;
using Xunit;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace Norvanex.Tests;

public class PdfExportTests
{
    /// <summary>
    /// One temp directory for the whole class holds printed PDFs, rendered notes and export
    /// targets.
    /// </summary>
    private static readonly string Scratch = Directory.CreateTempSubdirectory("norvanex-pdf-").FullName;

    /// <summary>The started program's bridge, which the core calls to export and print notes (fonts as Program set them).</summary>
    internal static async Task<ElectronDekuBridge> BridgeAsync() =>
        (await StartedProgram.StartAsync()).Services.GetRequiredService<ElectronDekuBridge>();

    // Stands in for Chromium behind the pdf-export hook: each block's text on its own line, a page per page break.
    private static int _printings;

    /// <summary>
    /// Each part of the HTML between "break-before: page" markers becomes a page. h, p and li
    /// blocks are drawn 20 points apart from y=60 with their inner tags stripped, so
    /// "&lt;p&gt;&lt;b&gt;Hi&lt;/b&gt;&lt;/p&gt;" draws "Hi".
    /// </summary>
    internal static object? PrintToPdf(object[] args)
    {
        // Counts passes through the hook so that a test can check how many printings an export
        // made.
        _printings++;
        var html = File.ReadAllText((string)args[0]);
        var document = new SharpDocument();
        foreach (var pageHtml in html.Split("break-before: page"))
        {
            var page = document.AddPage();
            using var gfx = XGraphics.FromPdfPage(page);
            var y = 60.0;
            foreach (Match block in Regex.Matches(pageHtml, @"<(h\d|p|li)\b[^>]*>(.*?)</\1>", RegexOptions.Singleline))
            {
                gfx.DrawString(Regex.Replace(block.Groups[2].Value, "<[^>]+>", ""), new XFont("DejaVu Sans", 12), XBrushes.Black, 50, y);
                y += 20;
            }
        }
        var path = Path.Combine(Scratch, $"printed-{Guid.NewGuid():N}.pdf");
        document.Save(path);
        return new { success = true, pdfFilePath = path };
    }

    /// <summary>
    /// "Hidden" is a heading that is left out of the bookmarks.
    /// </summary>
    internal static NoteExportOptions Options() => new()
    {
        PageSize = "Letter", MarginTop = 0.5, MarginBottom = 0.5, MarginLeft = 0.5, MarginRight = 0.5,
        PageNumberLocation = PageNumberLocation.BottomCenter, GenerateBookmarks = true,
        Headings = new() { new HeadingInfo(1, "Intro", "intro"), new HeadingInfo(2, "Details", "details"), new HeadingInfo(2, "Hidden", "hidden") { IncludeInBookmarks = false } }
    };

    /// <summary>
    /// {0} and {1} take the two contents entries. The page-break div splits the printed output,
    /// with Intro on page 1 and Details on page 2.
    /// </summary>
    private const string NotesHtml =
        "<ul><li>" + "{0}" + "</li><li>{1}</li></ul>" +
        "<h1 id=\"intro\">Intro</h1><p>Hello notes</p><h2 id=\"hidden\">Hidden</h2><div style=\"break-before: page\"></div>" +
        "<h2 id=\"details\">Details</h2><p>More words</p>";

    private sealed class Reports : IProgress<NoteExportProgress>
    {
        public readonly List<NoteExportProgress> All = new();
        public void Report(NoteExportProgress value) => All.Add(value);
    }

    // The user picks a file; the printed pages get bookmarks, page numbers and the contents' page numbers.
    [Fact]
    public async Task NotesExportToAPdfWithBookmarksPageNumbersAndContents()
    {
        var bridge = await BridgeAsync();
        var target = Path.Combine(Scratch, "out", "Notes.pdf");
        // The next save dialog answers with this path.
        Dialog.QueueSaveDialogAnswer(target);
        HostHook.Handle("pdf-export", PrintToPdf);
        var reports = new Reports();
        _printings = 0;
        var html = string.Format(NotesHtml, NoteDocumentHelper.ContentsEntry("Intro", "intro"), NoteDocumentHelper.ContentsEntry("Details", "details"));
        try
        {
            Assert.Equal(target, await bridge.ExportNotesToPdfAsync(html, "Notes", Options(), reports));
        }
        finally
        {
            // Removed in finally so that a failed export doesn't leave this handler behind for
            // other tests.
            HostHook.Handle("pdf-export", null);
        }

        // The export goes through the hook twice, not once.
        Assert.Equal(2, _printings);
        using var pdf = PdfDocument.Open(target);
        Assert.Equal(2, pdf.NumberOfPages);
        var first = pdf.GetPage(1).Text;
        // Extracted text runs an entry and its page number together: "Intro" on page 1 reads
        // "Intro1".
        Assert.Contains("Intro1", first);
        Assert.Contains("Details2", first);
        Assert.Contains("Hello notes", first);
        Assert.Contains("More words", pdf.GetPage(2).Text);
        // The page number drawn at the bottom centre is the last text on page 2.
        Assert.EndsWith("2", pdf.GetPage(2).Text);

        Assert.True(pdf.TryGetBookmarks(out var bookmarks));
        // Intro is the only root; Details, a level-2 heading, nests under it, and Hidden is
        // absent.
        var intro = Assert.IsType<DocumentBookmarkNode>(Assert.Single(bookmarks.Roots));
        Assert.Equal(("Intro", 1), (intro.Title, intro.PageNumber));
        var details = Assert.IsType<DocumentBookmarkNode>(Assert.Single(intro.Children));
        Assert.Equal(("Details", 2), (details.Title, details.PageNumber));

        Assert.Equal(new NoteExportProgress(NoteExportStage.Starting, 0), reports.All[0]);
        Assert.Equal(new NoteExportProgress(NoteExportStage.Finalizing, 100), reports.All[^1]);
        // Percentages never go down.
        Assert.Equal(reports.All.Select(r => r.Percent).Order(), reports.All.Select(r => r.Percent));
    }

    // A cancelled save dialog prints nothing; a host that can't print (the stand-in answers null) writes no file.
    [Fact]
    public async Task CancelledOrUnprintedExportsWriteNothing()
    {
        var bridge = await BridgeAsync();
        var reports = new Reports();
        // No save answer is queued, so the dialog counts as cancelled: the result is null and
        // nothing is reported.
        Assert.Null(await bridge.ExportNotesToPdfAsync("<p>x</p>", "Notes", Options(), reports));
        Assert.Empty(reports.All);

        var target = Path.Combine(Scratch, "never.pdf");
        Dialog.QueueSaveDialogAnswer(target);
        // With no pdf-export handler the host answers null; the export reports Starting, returns
        // null and writes nothing at the target.
        Assert.Null(await bridge.ExportNotesToPdfAsync("<p>x</p>", "Notes", Options(), reports));
        Assert.False(File.Exists(target));
        Assert.Equal(NoteExportStage.Starting, reports.All[0].Stage);
    }

    // Stands in for the note renderer page behind the note-html hook: a block per line of the Delta.
    private static object? RenderNote(object[] args)
    {
        // args[0] is the path of a JSON file whose delta.ops hold the note.
        var delta = JsonDocument.Parse(File.ReadAllText((string)args[0])).RootElement.GetProperty("delta").GetProperty("ops");
        var html = new System.Text.StringBuilder();
        var line = new System.Text.StringBuilder();
        foreach (var op in delta.EnumerateArray())
        {
            var insert = op.GetProperty("insert");
            op.TryGetProperty("attributes", out var attributes);
            // An object insert is an embed and is rendered as <hr>.
            if (insert.ValueKind == JsonValueKind.Object) { html.Append("<hr>"); continue; }
            if (insert.GetString() != "\n")
            {
                line.Append(attributes.ValueKind == JsonValueKind.Object && attributes.TryGetProperty("link", out var link)
                    ? $"<a href=\"{link.GetString()}\">{insert.GetString()}</a>" : insert.GetString());
                continue;
            }
            // In a Delta, attributes on the newline insert format the whole line: a header becomes
            // h1 or h2 by its level, any other attributed line a list item, and an unattributed
            // line a paragraph.
            var tag = attributes.ValueKind != JsonValueKind.Object ? "p"
                : attributes.TryGetProperty("header", out var level) ? "h" + level.GetInt32() : "li";
            // Empty lines produce no block.
            if (line.Length > 0) html.Append($"<{tag}>{line}</{tag}>");
            line.Clear();
        }
        var path = Path.Combine(Scratch, $"note-{Guid.NewGuid():N}.html");
        File.WriteAllText(path, html.ToString());
        return new { success = true, htmlFilePath = path };
    }

    // The Help Brain guide's note becomes a PDF with its title, contents page numbers, page breaks and
    // bookmarks that nest by the chapters' own numbering.
    [Fact]
    public async Task HelpGuideNoteBecomesAPdfWithContentsAndBookmarks()
    {
        var program = await StartedProgram.StartAsync();
        var store = program.Services.GetRequiredService<BrainStore>();
        var brain = store.TryOpen(await store.CreateBrainAsync(Account.LOCAL_USER_ID, $"Help {Guid.NewGuid():N}"), Account.LOCAL_USER_ID)!;
        // The list at the top is the guide's contents; "---" puts the next chapter on a new page,
        // and chapter headings carry their own numbers.
        await brain.AppendToNoteAsync(brain.Brain.HomeThoughtId,
            "- Getting Started\n- Notes\n\n# 1 Getting Started\nWelcome.\n## Overview\nThe overview.\n---\n# 2 Notes\n## Writing\nWrite things.\n");
        HostHook.Handle("note-html", RenderNote);
        HostHook.Handle("pdf-export", PrintToPdf);
        var maker = program.Services.GetRequiredService<HelpBrainGuidePdfMaker>();
        byte[] bytes;
        try
        {
            bytes = await maker.MakeAsync(brain, new HelpBrainFile(brain.Brain.HomeThoughtId, "User Guide"), CancellationToken.None);
        }
        finally
        {
            HostHook.Handle("note-html", null);
            HostHook.Handle("pdf-export", null);
        }

        using var pdf = PdfDocument.Open(bytes);
        Assert.Equal(2, pdf.NumberOfPages);
        var first = pdf.GetPage(1).Text;
        Assert.Contains("User Guide", first);
        Assert.Contains("Getting Started1", first);
        Assert.Contains("Notes2", first);
        Assert.Contains("Write things.", pdf.GetPage(2).Text);
        Assert.True(pdf.TryGetBookmarks(out var bookmarks));
        // The guide's title comes first, then the chapters as roots by their numbering; Writing
        // nests under chapter 2.
        Assert.Equal(new[] { ("User Guide", 1), ("1 Getting Started", 1), ("2 Notes", 2) },
            bookmarks.Roots.Cast<DocumentBookmarkNode>().Select(b => (b.Title, b.PageNumber)));
        var writing = Assert.IsType<DocumentBookmarkNode>(Assert.Single(bookmarks.Roots[2].Children));
        Assert.Equal(("Writing", 2), (writing.Title, writing.PageNumber));
    }

    // File > Print lists the printers and hands the notes with the job's settings to the print-notes hook.
    [Fact]
    public async Task NotesPrintOnAChosenPrinterWithTheJobsSettings()
    {
        var bridge = await BridgeAsync();
        var office = "office-" + Guid.NewGuid().ToString("N");
        // A unique prefix, so printers added by other tests are filtered out.
        WebContents.Printers.Add(new PrinterInfo { Name = office, DisplayName = "Office Laser", IsDefault = true });
        WebContents.Printers.Add(new PrinterInfo { Name = office + "-pdf" });
        // A printer without a display name shows its name instead.
        Assert.Equal(new[] { (office, "Office Laser", true), (office + "-pdf", office + "-pdf", false) },
            (await bridge.GetPrintersAsync()).Select(p => (p.Name, p.DisplayName, p.IsDefault)).Where(p => p.Name.StartsWith(office)));

        string? printed = null, file = null;
        JsonElement job = default;
        HostHook.Handle("print-notes", args =>
        {
            file = (string)args[0];
            printed = File.ReadAllText(file);
            // Cloned so the element outlives the parsed document.
            job = JsonDocument.Parse((string)args[1]).RootElement.Clone();
            return new { success = true };
        });
        try
        {
            Assert.True(await bridge.PrintNotesAsync("<p>Print me</p>", new NotePrintOptions
                { PrinterName = office, Landscape = true, MarginTop = 1, Scale = 0.8, Color = false, Copies = 2 }));
        }
        finally
        {
            HostHook.Handle("print-notes", null);
        }
        Assert.Contains("Print me", printed);
        // The temporary HTML file is deleted once the hook has returned.
        Assert.False(File.Exists(file));
        // The options set no page size, so the job asks for Letter.
        Assert.Equal((office, "Letter", true, 1.0, 0.8, false, 2), (job.GetProperty("printerName").GetString(), job.GetProperty("pageSize").GetString(),
            job.GetProperty("landscape").GetBoolean(), job.GetProperty("marginTop").GetDouble(), job.GetProperty("scale").GetDouble(),
            job.GetProperty("color").GetBoolean(), job.GetProperty("copies").GetInt32()));
        // A host that can't print answers nothing.
        Assert.False(await bridge.PrintNotesAsync("<p>x</p>", new NotePrintOptions()));
    }
}
