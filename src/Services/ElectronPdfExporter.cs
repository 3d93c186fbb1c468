/*
 * Exports a note's HTML to PDF through the Electron host, then post-processes the printed PDF with
 * PdfSharp and PdfPig. ExportAsync asks for a save path and hands the work to RenderPdfAsync.
 * RenderPdfAsync prints once, or twice when the HTML has contents-page spaces and bookmarks are
 * on: the first printing records each heading's page for the contents rows of the second. Each
 * printing goes through RenderOnceAsync, which injects hidden marker spans, wraps the HTML, has
 * Electron print it, then paints the background, builds the outline and stamps page numbers in
 * that order. Heading positions come from the marker text, Chromium's own outline, or a normalized
 * text search.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ElectronNET.API;
using ElectronNET.API.Entities;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using TheBrain.Drawing.SkiaSharp;
using TheBrain.Sys.Logging;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Outline;
using VulcanShared.Helpers;
using Venus.Model;
using PdfPigDocument = UglyToad.PdfPig.PdfDocument;

namespace Norvanex.Services
{
    /// <summary>
    /// Handles PDF export by calling Electron's built-in printToPDF through the host
    /// </summary>
    public class ElectronPdfExporter
    {
        /// <summary>
        /// Shared by every instance and by the static helpers below; each stage logs elapsed
        /// milliseconds so slow steps can be told apart.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(ElectronPdfExporter).FullName);

        // How long page numbering waits for a web font whose download is still in progress.
        private static readonly TimeSpan FontDownloadWait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Supplies cached web font files and pending downloads, so page numbers can be drawn in
        /// the note's font when it is not installed.
        /// </summary>
        private readonly GoogleFontFetcher fontFetcher;

        /// <summary>
        /// Used when the caller passes no image wait; it is sent to Electron as imageWaitSeconds
        /// and also feeds the overall host call timeout.
        /// </summary>
        private static readonly TimeSpan DefaultImageWait = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Used when the caller passes no print timeout; with the defaults the host call is given
        /// 20 + 30 + 30 = 80 seconds in all.
        /// </summary>
        private static readonly TimeSpan DefaultPrintTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Injected into the printed HTML's head by WrapHtmlForPrint. It keeps the marker spans out
        /// of view and out of the layout, while the marker scan in AddBookmarksToPdf relies on
        /// their letters still being present in the PDF's text.
        /// </summary>
        private const string BookmarkMarkerStyle =
            "<style class=\"pdf-bkmk-style\">\n" +
            "        .pdf-bkmk {\n" +
            "            display: inline-block;\n" +
            "            width: 0;\n" +
            "            height: 0;\n" +
            "            overflow: hidden;\n" +
            "            margin: 0;\n" +
            "            padding: 0;\n" +
            "            font-size: 0;\n" +
            "            line-height: 0;\n" +
            "            color: transparent;\n" +
            "            opacity: 0;\n" +
            "            position: absolute;\n" +
            "            left: -9999px;\n" +
            "        }\n" +
            "    </style>";

        /// <summary>
        /// Only the font fetcher is stored; all other state lives in locals of each export, so one
        /// instance can serve several exports.
        /// </summary>
        public ElectronPdfExporter(GoogleFontFetcher fontFetcher)
        {
            this.fontFetcher = fontFetcher;
        }

        /// <summary>
        /// Ask the user where to save, render the PDF and write it there. Returns the saved path,
        /// or null when the dialog was cancelled or the export failed.
        /// </summary>
        public async Task<string> ExportAsync(
            string htmlContent,
            string fileName,
            NoteExportOptions options,
            IProgress<NoteExportProgress> progress = null)
        {
            // Spans the whole export, dialog time included, so the logged totals show how long the
            // user spent choosing a path.
            var sw = Stopwatch.StartNew();

            try
            {
                Logger.Info(LogMessage.Create($"PDF export: starting, fileName='{fileName}', htmlLength={htmlContent?.Length ?? 0}"));

                // The save dialog needs an owner window; without one the export stops before
                // anything is rendered.
                var parentWindow = await ElectronWindowManager.GetDialogParentWindowAsync();
                if (parentWindow == null)
                {
                    Logger.Error(LogMessage.Create("No window available for save dialog"));
                    return null;
                }

                // The suggested name gets ".pdf" appended, and the filter limits the dialog to PDF
                // files.
                var dialogOptions = new SaveDialogOptions
                {
                    Title = "Export PDF",
                    DefaultPath = fileName + ".pdf",
                    Filters = new[]
                    {
                        new FileFilter
                        {
                            Name = "PDF Files",
                            Extensions = new[] { "pdf" }
                        }
                    }
                };

                Logger.Info(LogMessage.Create($"PDF export: showing save dialog ({sw.ElapsedMilliseconds}ms)"));
                // An empty or null result is how a cancelled dialog shows up here.
                var savePath = await Electron.Dialog.ShowSaveDialogAsync(parentWindow, dialogOptions);
                Logger.Info(LogMessage.Create($"PDF export: save dialog returned '{savePath}' ({sw.ElapsedMilliseconds}ms)"));

                if (string.IsNullOrEmpty(savePath))
                {
                    return null;
                }

                progress?.Report(new NoteExportProgress(NoteExportStage.Starting, 0));

                // A null result means rendering already logged its own failure, so nothing is
                // written and the caller sees null like a cancel.
                var pdfBytes = await RenderPdfAsync(htmlContent, options, progress);
                if (pdfBytes == null)
                {
                    return null;
                }

                // The chosen folder is created if it is missing; a path with no directory part
                // skips this and writes relative to the working directory.
                var directory = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Any I/O failure here lands in the catch below and turns the result into null
                // rather than an exception.
                await File.WriteAllBytesAsync(savePath, pdfBytes);
                Logger.Info(LogMessage.Create($"PDF export: wrote {pdfBytes.Length} bytes to '{savePath}' ({sw.ElapsedMilliseconds}ms total)"));
                progress?.Report(new NoteExportProgress(NoteExportStage.Finalizing, 100));

                return savePath;
            }
            catch (Exception ex)
            {
                // The full exception, stack trace included, is logged because the caller only gets
                // null.
                Logger.Error(LogMessage.Create($"PDF export failed after {sw.ElapsedMilliseconds}ms: {ex}"));
                return null;
            }
        }

        /// <summary>
        /// Render the HTML to PDF. A document with contents-page spaces and bookmarks is printed
        /// twice: the first printing records the page each heading lands on, the second prints
        /// the contents rows with those pages.
        /// Anything else is printed once.
        /// </summary>
        public async Task<byte[]> RenderPdfAsync(
            string htmlContent,
            NoteExportOptions options,
            IProgress<NoteExportProgress> progress = null,
            TimeSpan? imageWait = null,
            TimeSpan? printTimeout = null)
        {
            // Both conditions are needed for two printings: without contents-page spaces there is
            // nothing to fill in, and without bookmarks no heading positions are found to fill it
            // with.
            if (!NoteDocumentHelper.HasContentsPageSpaces(htmlContent) || !options.GenerateBookmarks)
            {
                // One printing, the way the rest of the app prints.
                return await RenderOnceAsync(htmlContent, options, progress, imageWait, printTimeout);
            }

            // Filled by AddBookmarksToPdf during the first printing, keyed by heading Id, holding
            // the 1-based page each heading was found on.
            var headingPages = new Dictionary<string, int>();

            // First printing: record the page each heading lands on.
            var first = await RenderOnceAsync(htmlContent, options,
                progress == null ? null : new PartialProgress(progress, true), imageWait, printTimeout, headingPages);
            // The first printing's bytes are only checked for failure and then discarded; what it
            // contributes is the filled dictionary.
            if (first == null)
            {
                return null;
            }

            // Gathered from the second printing only to check how many headings stayed on the page
            // the contents rows show.
            var printedPages = new Dictionary<string, int>();
            var final = await RenderOnceAsync(NoteDocumentHelper.WithContentsPages(htmlContent, headingPages), options,
                progress == null ? null : new PartialProgress(progress, false), imageWait, printTimeout, printedPages);

            // The contents were filled in from the first printing; count the headings whose page changed in the second.
            var wrong = printedPages.Count(entry => headingPages.GetValueOrDefault(entry.Key) != entry.Value);

            // A heading found only in the second printing compares against 0 from
            // GetValueOrDefault and so counts as moved.
            if (wrong > 0)
            {
                Logger.Warn(LogMessage.Create($"PDF export: {wrong} headings moved to another page between the two printings, so the contents give the wrong page for them."));
            }

            return final;
        }

        // One printing: render the HTML to PDF, attach bookmarks, page numbers and the background.
        private async Task<byte[]> RenderOnceAsync(
            string htmlContent,
            NoteExportOptions options,
            IProgress<NoteExportProgress> progress,
            TimeSpan? imageWait,
            TimeSpan? printTimeout,
            IDictionary<string, int> headingPages = null)
        {
            // Null timeouts fall back to the class defaults here, so the helpers below always
            // receive concrete values.
            var imageWaitUsed = imageWait ?? DefaultImageWait;
            var printTimeoutUsed = printTimeout ?? DefaultPrintTimeout;
            var sw = Stopwatch.StartNew();

            try
            {
                // Only headings included in bookmarks get markers and outline entries.
                var bookmarkHeadings = (options.Headings ?? new List<HeadingInfo>())
                    .Where(h => !ShouldSkipHeadingForBookmarks(h))
                    .ToList();

                // Without bookmarks the HTML is left unmarked, so the PDF text holds no marker
                // tokens.
                var preparedHtml = htmlContent;

                // The same condition guards the outline step below; markers are injected only when
                // they will be looked for.
                if (options.GenerateBookmarks && bookmarkHeadings.Count > 0)
                {
                    preparedHtml = InjectPdfBookmarkMarkers(htmlContent, bookmarkHeadings);
                }

                // Runs whether or not markers were added, so every printing gets a full document
                // with the marker style.
                preparedHtml = WrapHtmlForPrint(preparedHtml);

                Logger.Info(LogMessage.Create($"PDF export: calling Electron pdf-export ({sw.ElapsedMilliseconds}ms)"));
                progress?.Report(new NoteExportProgress(NoteExportStage.PreparingHtml, 5));

                // Call Electron to generate the PDF - this gives us full browser rendering capabilities
                var pdfBytes = await GeneratePdfViaElectron(preparedHtml, options, imageWaitUsed, printTimeoutUsed, progress);

                // An empty byte array counts as a failure like null, since the post-processing
                // steps cannot open it.
                if (pdfBytes == null || pdfBytes.Length == 0)
                {
                    Logger.Error(LogMessage.Create($"PDF generation failed - no data returned ({sw.ElapsedMilliseconds}ms)"));
                    return null;
                }

                Logger.Info(LogMessage.Create($"PDF export: received {pdfBytes.Length} bytes from Electron ({sw.ElapsedMilliseconds}ms)"));
                progress?.Report(new NoteExportProgress(NoteExportStage.Finalizing, 96));

                // Apply background color if specified
                if (!string.IsNullOrEmpty(options.BackgroundColor))
                {
                    // Each post-processing step has its own catch, so a failure leaves the PDF
                    // from the step before and the later steps still run.
                    try
                    {
                        pdfBytes = ApplyBackgroundColor(pdfBytes, options.BackgroundColor);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(LogMessage.Create("Failed to apply background color to PDF: " + ex.Message));
                    }
                }

                // Add bookmarks to PDF
                if (options.GenerateBookmarks && bookmarkHeadings.Count > 0)
                {
                    // Order matters: the outline is built on the PDF after the background was
                    // painted, and page numbers go on afterwards.
                    try
                    {
                        pdfBytes = AddBookmarksToPdf(pdfBytes, bookmarkHeadings, headingPages);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(LogMessage.Create("Failed to add bookmarks to PDF: " + ex.Message));
                    }
                }

                // Add page numbers if options specify location (not None)
                if (options.PageNumberLocation != PageNumberLocation.None)
                {
                    // The font has to be ready before AddPageNumbersToPdf builds its XFont, which
                    // is why this await sits inside the same try.
                    try
                    {
                        // Ensure the web font (if any) is cached and registered for PdfSharp to use
                        await EnsureWebFontCachedAsync(options.FontFamily);
                        pdfBytes = AddPageNumbersToPdf(pdfBytes, options);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(LogMessage.Create("Failed to add page numbers: " + ex.Message));
                    }
                }

                return pdfBytes;
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"PDF rendering failed after {sw.ElapsedMilliseconds}ms: {ex}"));
                return null;
            }
        }

        /// <summary>
        /// Runs Electron's printing through the host hook: writes the HTML to a temp file, sends
        /// the print options as JSON, then reads back the PDF Electron saved. Both temp files are
        /// removed whether the call succeeds or not. Returns null on no response, on a reported
        /// failure, or when the PDF file cannot be read.
        /// </summary>
        private async Task<byte[]> GeneratePdfViaElectron(
            string htmlContent,
            NoteExportOptions options,
            TimeSpan imageWait,
            TimeSpan printTimeout,
            IProgress<NoteExportProgress> progress = null)
        {
            // The HTML goes to Electron through a temp file; the print options go as JSON.
            var tempHtmlPath = await WriteHtmlToTempFileAsync(htmlContent);
            try
            {
                // Headings are passed on only to decide image interception; the full options list
                // is used here, not the bookmark-filtered one.
                var headings = options.GenerateBookmarks ? options.Headings : null;
                // The local name and the camelCase members form the JSON the host side reads;
                // renaming a member changes the message the hook receives.
                var options_json = JsonSerializer.Serialize(new
                {
                    pageSize = options.PageSize ?? "A4",
                    landscape = options.Landscape,
                    marginTop = options.MarginTop,
                    marginRight = options.MarginRight,
                    marginBottom = options.MarginBottom,
                    marginLeft = options.MarginLeft,
                    scale = options.Scale,
                    printBackground = options.PrintBackground,
                    interceptImages = headings != null && headings.Count > 0,
                    imageWaitSeconds = imageWait.TotalSeconds,
                    printTimeoutSeconds = printTimeout.TotalSeconds
                });

                // Total wait for the whole operation: the image wait plus the print timeout,
                // plus a margin for the Electron round trip.
                var totalWait = imageWait + printTimeout + TimeSpan.FromSeconds(30);

                // The host hook returns null when no answer arrives within totalWait, which is
                // handled next.
                var result = await HostHookHelper.CallAsync<PdfExportResult>("pdf-export", totalWait, Logger, tempHtmlPath, options_json);

                // A null here means no answer at all, as opposed to an answer with Success false
                // handled below.
                if (result == null)
                {
                    Logger.Error(LogMessage.Create($"PDF generation: no response from Electron pdf-export within {totalWait.TotalSeconds}s (hook hung or bridge failure)"));
                    return null;
                }

                Logger.Info(LogMessage.Create($"PDF generation: Electron responded success={result.Success}, filePath={result.PdfFilePath ?? "none"}, images={result.ImagesTotal} ({result.ImagesFailed} failed to load), imageWaitMs={result.ImageWaitMs}"));

                // Success with no file path falls to the else branch and returns null.
                if (result.Success && !string.IsNullOrEmpty(result.PdfFilePath))
                {
                    // Read the PDF file and clean up
                    try
                    {
                        // The file Electron wrote belongs to this method from here on; the finally
                        // deletes it whether reading worked or not.
                        var pdfBytes = await File.ReadAllBytesAsync(result.PdfFilePath);
                        progress?.Report(new NoteExportProgress(NoteExportStage.Finalizing, 95));
                        return pdfBytes;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(LogMessage.Create($"PDF generation: failed to read temp file '{result.PdfFilePath}': {ex.Message}"));
                        return null;
                    }
                    finally
                    {
                        // A failed delete only leaves a temp file behind, so it is swallowed.
                        try
                        {
                            File.Delete(result.PdfFilePath);
                        }
                        catch
                        {
                            // Ignore cleanup errors
                        }
                    }
                }
                else
                {
                    // A failure with no message returns null without logging anything beyond the
                    // response line above.
                    if (!string.IsNullOrEmpty(result.Error))
                    {
                        Logger.Error(LogMessage.Create($"PDF generation error: {result.Error}"));
                    }
                    return null;
                }
            }
            finally
            {
                // Runs on every path, including exceptions thrown by the hook call, so the input
                // HTML never outlives the export.
                TryDeleteTempFile(tempHtmlPath);
            }
        }

        /// <summary>
        /// Write the HTML to a new UTF-8 temp file and return its path.
        /// </summary>
        internal static async Task<string> WriteHtmlToTempFileAsync(string htmlContent)
        {
            // The GUID in "N" form is 32 hex digits, so concurrent exports never share an input
            // file.
            var path = Path.Combine(Path.GetTempPath(), $"welrelio-pdf-input-{Guid.NewGuid():N}.html");
            // Null HTML becomes an empty file. The encoder is created without a byte-order mark,
            // so the file starts directly with the markup.
            await File.WriteAllTextAsync(path, htmlContent ?? string.Empty, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            return path;
        }

        /// <summary>
        /// Null or empty paths are ignored, and delete failures are swallowed, so this can run in a
        /// finally without masking the real exception.
        /// </summary>
        internal static void TryDeleteTempFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { File.Delete(path); } catch { /* best effort – not fatal, nothing to report */ }
        }

        /// <summary>
        /// Deserialized from the host's reply. PdfFilePath names the temp PDF Electron wrote; the
        /// image counts and wait time are only logged.
        /// </summary>
        private class PdfExportResult
        {
            public bool Success { get; set; }
            public string PdfFilePath { get; set; }
            public string Error { get; set; }
            public int ImagesTotal { get; set; }
            public int ImagesFailed { get; set; }
            public long ImageWaitMs { get; set; }
        }

        /// <summary>
        /// Paints a filled rectangle of the given color behind the existing content of every page,
        /// since the Prepend option places the new drawing before what the page already holds.
        /// Returns the input unchanged when the color cannot be parsed or PdfSharp fails.
        /// </summary>
        private byte[] ApplyBackgroundColor(byte[] pdfBytes, string backgroundColor)
        {
            if (pdfBytes == null || pdfBytes.Length == 0 || string.IsNullOrEmpty(backgroundColor))
            {
                return pdfBytes ?? Array.Empty<byte>();
            }

            // Null means the string was not 3, 6 or 8 hex digits after the leading '#' characters.
            var bgColor = ParseHexColor(backgroundColor);
            if (bgColor == null)
            {
                Logger.Warn(LogMessage.Create("Could not parse background color: " + backgroundColor));
                return pdfBytes;
            }

            try
            {
                // The document is opened for modification from memory and saved to a new stream;
                // the input array itself is never changed.
                using (var inputStream = new MemoryStream(pdfBytes))
                using (var doc = PdfReader.Open(inputStream, PdfDocumentOpenMode.Modify))
                {
                    foreach (var page in doc.Pages)
                    {
                        // Prepend puts the rectangle under the printed content; appending would
                        // cover the page with the fill.
                        using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Prepend))
                        {
                            var brush = new XSolidBrush(bgColor.Value);
                            gfx.DrawRectangle(brush, 0, 0, page.Width, page.Height);
                        }
                    }

                    using (var outputStream = new MemoryStream())
                    {
                        // The false argument to Save is the PdfSharp flag for keeping the stream
                        // open; the bytes are then copied out with ToArray.
                        doc.Save(outputStream, false);
                        return outputStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Failed to apply background color: " + ex.Message));
                return pdfBytes;
            }
        }

        /// <summary>
        /// Parses "#RGB", "#RRGGBB" or "#RRGGBBAA" into an XColor; any other length or a non-hex
        /// digit gives null. Alpha comes last in the 8-digit form, so "FF000080" is red at alpha
        /// 128.
        /// </summary>
        private static XColor? ParseHexColor(string hexColor)
        {
            if (string.IsNullOrEmpty(hexColor))
                return null;

            // TrimStart removes every leading '#', so "##fff" is read the same as "#fff".
            var hex = hexColor.TrimStart('#');

            // Six digits are fully opaque: "1E90FF" gives r=30, g=144, b=255 with alpha 255.
            if (hex.Length == 6)
            {
                if (int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, null, out int r) &&
                    int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, null, out int g) &&
                    int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, null, out int b))
                {
                    return XColor.FromArgb(255, r, g, b);
                }
            }
            else if (hex.Length == 8)
            {
                // Eight digits carry alpha as the last pair, which then becomes the first argument
                // of FromArgb.
                if (int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, null, out int r) &&
                    int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, null, out int g) &&
                    int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, null, out int b) &&
                    int.TryParse(hex.Substring(6, 2), NumberStyles.HexNumber, null, out int a))
                {
                    return XColor.FromArgb(a, r, g, b);
                }
            }
            else if (hex.Length == 3)
            {
                // Each short digit is repeated, as in CSS: multiplying by 17 maps "F" (15) to 255
                // and "8" (8) to 136, so "#F80" becomes 255, 136, 0.
                if (int.TryParse(hex.Substring(0, 1), NumberStyles.HexNumber, null, out int r) &&
                    int.TryParse(hex.Substring(1, 1), NumberStyles.HexNumber, null, out int g) &&
                    int.TryParse(hex.Substring(2, 1), NumberStyles.HexNumber, null, out int b))
                {
                    return XColor.FromArgb(255, r * 17, g * 17, b * 17);
                }
            }

            return null;
        }

        // Page numbers are drawn with PdfSharp, which finds installed fonts through the fallback
        // font resolver. A web font that is not installed is looked up in the font cache, waiting
        // for a download that is still in progress.
        private async Task EnsureWebFontCachedAsync(string fontFamily)
        {
            // With no family given, AddPageNumbersToPdf uses Arial, so there is nothing to
            // prepare.
            if (string.IsNullOrWhiteSpace(fontFamily))
            {
                return;
            }

            // Nothing to do if it's already a system font (PdfSharp can find these automatically)
            var systemResolver = GlobalFontSettings.FallbackFontResolver as SystemFontResolver;
            // When the fallback resolver is some other type, this check is skipped and the cache
            // lookup runs instead.
            if (systemResolver != null && systemResolver.HasFamily(fontFamily))
            {
                return;
            }

            try
            {
                // Already in the font cache.
                if (fontFetcher.TryGetCachedFontPath(fontFamily, SKFontStyleWeight.Normal, SKFontStyleSlant.Upright) != null)
                {
                    // The call asks only for the normal upright face, since page numbers are drawn
                    // in the regular style.
                    return;
                }

                // Not cached but still downloading - wait for that download, up to FontDownloadWait.
                var pendingDownload = fontFetcher.GetPendingDownloadAsync(fontFamily);
                // No pending download means the font is neither cached nor coming, and page
                // numbers use whatever font XFont resolves.
                if (pendingDownload != null)
                {
                    // WaitAsync throws a TimeoutException once FontDownloadWait has passed; the
                    // catch logs it as a warning and the export carries on without waiting
                    // further.
                    await pendingDownload.WaitAsync(FontDownloadWait);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(LogMessage.Create($"Web font '{fontFamily}' not available for page numbers: {ex.Message}"));
            }
        }

        /// <summary>
        /// Draw page numbers on the already-rendered PDF pages.
        /// </summary>
        private byte[] AddPageNumbersToPdf(byte[] pdfBytes, NoteExportOptions options)
        {
            // Returns the input unchanged, or an empty array for null, when there is nothing to
            // draw on.
            if (options.PageNumberLocation == PageNumberLocation.None || pdfBytes == null || pdfBytes.Length == 0)
            {
                return pdfBytes ?? Array.Empty<byte>();
            }

            // An empty or unparseable text color falls back to black.
            var textColor = ParseHexColor(options.TextColor);
            var xColor = textColor ?? XColors.Black;
            var fontFamily = options.FontFamily ?? "Arial";
            XFont font;
            // If the family cannot be built into an XFont it falls back to 10pt Arial; a failure
            // there propagates out to the caller's catch.
            try
            {
                font = new XFont(fontFamily, 10, XFontStyleEx.Regular);
            }
            catch
            {
                font = new XFont("Arial", 10, XFontStyleEx.Regular);
            }

            try
            {
                using (var inputStream = new MemoryStream(pdfBytes))
                using (var doc = PdfReader.Open(inputStream, PdfDocumentOpenMode.Modify))
                {
                    // Page numbers are 1-based and count every page of the printed PDF, contents
                    // pages included.
                    for (int i = 0; i < doc.Pages.Count; i++)
                    {
                        var page = doc.Pages[i];
                        int pageNumber = i + 1;
                        // Odd pages print on the right, even pages on the left (for the outside positions).
                        bool isOddPage = pageNumber % 2 == 1;

                        // Without the Prepend option the number is drawn on top of the existing
                        // page content.
                        using (var gfx = XGraphics.FromPdfPage(page))
                        {
                            var brush = new XSolidBrush(xColor);
                            string text = pageNumber.ToString();

                            // Margins are treated as inches and converted to PDF points at 72 per
                            // inch: a MarginBottom of 0.5 becomes 36pt.
                            double marginTop = options.MarginTop * 72;
                            double marginBottom = options.MarginBottom * 72;
                            double marginLeft = options.MarginLeft * 72;
                            double marginRight = options.MarginRight * 72;

                            double x, y;
                            XStringFormat format = new XStringFormat();

                            // Bottom positions centre the text vertically in the middle of the
                            // bottom margin: on an A4 page 842pt high with a 36pt margin, y = 842
                            // - 18 = 824.
                            switch (options.PageNumberLocation)
                            {
                                case PageNumberLocation.BottomCenter:
                                    x = page.Width / 2;
                                    y = page.Height - (marginBottom / 2);
                                    format.Alignment = XStringAlignment.Center;
                                    format.LineAlignment = XLineAlignment.Center;
                                    break;
                                case PageNumberLocation.BottomRight:
                                    // The right-aligned positions end the text at the right margin
                                    // line: on a 595pt-wide page with a 1-inch margin, the text
                                    // ends at x = 523.
                                    x = page.Width - (XUnit)(marginRight);
                                    y = page.Height - (marginBottom / 2);
                                    format.Alignment = XStringAlignment.Far;
                                    format.LineAlignment = XLineAlignment.Center;
                                    break;
                                case PageNumberLocation.BottomOutside:
                                    y = page.Height - (marginBottom / 2);
                                    // Outside positions alternate: odd pages align right at the
                                    // right margin, even pages align left at the left margin, as
                                    // for facing pages.
                                    if (isOddPage)
                                    {
                                        x = page.Width - (XUnit)(marginRight);
                                        format.Alignment = XStringAlignment.Far;
                                    }
                                    else
                                    {
                                        x = marginLeft;
                                        format.Alignment = XStringAlignment.Near;
                                    }
                                    format.LineAlignment = XLineAlignment.Center;
                                    break;
                                case PageNumberLocation.TopCenter:
                                    x = (page.Width / 2);
                                    // Top positions sit midway through the top margin: a 0.75-inch
                                    // margin gives 54pt and y = 27.
                                    y = marginTop / 2;
                                    format.Alignment = XStringAlignment.Center;
                                    format.LineAlignment = XLineAlignment.Center;
                                    break;
                                case PageNumberLocation.TopOutside:
                                    y = marginTop / 2;
                                    if (isOddPage)
                                    {
                                        x = page.Width - (XUnit)(marginRight);
                                        format.Alignment = XStringAlignment.Far;
                                    }
                                    else
                                    {
                                        x = marginLeft;
                                        format.Alignment = XStringAlignment.Near;
                                    }
                                    format.LineAlignment = XLineAlignment.Center;
                                    break;
                                // Any other location draws nothing on that page; continue still
                                // disposes the XGraphics through the using block.
                                default:
                                    continue;
                            }

                            // Draw page number at calculated position
                            gfx.DrawString(text, font, brush, x, y, format);
                        }
                    }

                    using (var outputStream = new MemoryStream())
                    {
                        doc.Save(outputStream, false);
                        return outputStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Failed to add page numbers: " + ex.Message));
                return pdfBytes;
            }
        }

        /// <summary>
        /// Add markers in the display HTML that will be used to find heading locations in the PDF.
        /// </summary>
        private string InjectPdfBookmarkMarkers(string htmlContent, List<HeadingInfo> headings)
        {
            // Empty HTML or no headings returns the input as is.
            if (string.IsNullOrWhiteSpace(htmlContent) || headings == null || headings.Count == 0)
            {
                return htmlContent;
            }

            var preparedHtml = htmlContent;
            // Headings without an Id cannot get a marker and are only found later by outline or
            // text search.
            foreach (var heading in headings)
            {
                if (string.IsNullOrWhiteSpace(heading?.Id))
                {
                    continue;
                }

                // The token is derived from the Id alone, so two headings sharing an Id get the
                // same token and only the first is marked.
                var token = GetBookmarkMarkerToken(heading.Id);

                // Already marked.
                if (preparedHtml.Contains(token, StringComparison.Ordinal))
                {
                    continue;
                }

                // Both the Id attribute and the token are HTML-encoded; the token text is what
                // later shows up as letters in the PDF.
                var markerSpan = $"<span class=\"pdf-bkmk\" aria-hidden=\"true\" data-bkmk-id=\"{WebUtility.HtmlEncode(heading.Id)}\">{WebUtility.HtmlEncode(token)}</span>";

                var injected = false;

                // After the opening tag of the heading that carries the anchor id.
                var headingPattern = "(<h[1-6][^>]*\\bid\\s*=\\s*(?:\"|')?" + Regex.Escape(heading.Id) + "(?:\"|')?[^>]*>)";
                // The pattern finds an h1-h6 opening tag whose id attribute starts with the
                // escaped Id, quoted with either quote kind or unquoted, matched
                // case-insensitively.
                var headingRegex = new Regex(headingPattern,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                // No matching tag leaves that heading unmarked and logs a warning; the outline or
                // text search can still find it.
                if (headingRegex.IsMatch(preparedHtml))
                {
                    // Only the first match is replaced, and the span goes right after the opening
                    // tag, so the marker precedes the heading's own text in reading order.
                    preparedHtml = headingRegex.Replace(
                        preparedHtml,
                        match => match.Value + markerSpan,
                        1);

                    injected = true;
                }

                if (!injected)
                {
                    Logger.Warn(LogMessage.Create($"Unable to inject bookmark marker for heading id '{heading.Id}'."));
                }
            }

            return preparedHtml;
        }

        /// <summary>
        /// Build the PDF outline from the headings' positions in the rendered PDF: first from the
        /// markers injected into the HTML, then from Chromium's own outline, and last from a text
        /// search. The page of each heading found by marker or outline is recorded in
        /// <paramref name="headingPages"/> when given.
        /// </summary>
        private byte[] AddBookmarksToPdf(byte[] pdfBytes, List<HeadingInfo> headings, IDictionary<string, int> headingPages)
        {
            // Builds a fresh PDF outline from the headings, in two passes. The first pass reads
            // the PDF with PdfPig to resolve a page and vertical position for each heading; the
            // second rewrites the outline with PdfSharp, nesting entries by heading level. A
            // failure in either pass returns the input bytes unchanged.
            if (pdfBytes == null || pdfBytes.Length == 0)
            {
                return pdfBytes ?? [];
            }

            if (headings == null || headings.Count == 0)
            {
                return pdfBytes;
            }

            // Headings without an Id get no marker; they can only be resolved by the outline or
            // text search.
            var markers = headings
                .Where(h => !string.IsNullOrWhiteSpace(h.Id))
                .Select(h => new BookmarkMarker(h, GetBookmarkMarkerToken(h.Id)))
                .ToList();

            // The headings.Count check is always true after the guard above, so this warns
            // whenever no heading has an Id.
            if (markers.Count == 0 && headings.Count > 0)
            {
                Logger.Warn(LogMessage.Create("No heading IDs available for bookmark markers; falling back to text search."));
            }

            // Keyed by HeadingInfo instance; each heading keeps the location from whichever method
            // found it first.
            var resolvedLocations = new Dictionary<HeadingInfo, BookmarkLocation>();
            // Per page, the letter index just past the last heading found there, so the text
            // search for later headings starts after earlier ones.
            var pageLetterOffsets = new Dictionary<int, int>();
            // Caches each page's normalized text so repeated text searches do not rebuild it.
            var pageAnalysisCache = new Dictionary<int, PageTextAnalysis>();
            // Page of the most recently placed heading, used as the starting page for the next
            // text search.
            var pageCursor = 1;

            try
            {
                // PdfPig reads a second stream over the same bytes; nothing in this pass changes
                // the PDF.
                using (var analysisStream = new MemoryStream(pdfBytes, false))
                using (var pigDoc = PdfPigDocument.Open(analysisStream))
                {
                    // The markers appear in document order, so each page is scanned for the next one.
                    var markerIndex = 0;
                    // Scanning stops early once every marker has been matched.
                    for (int pageNumber = 1; pageNumber <= pigDoc.NumberOfPages && markerIndex < markers.Count; pageNumber++)
                    {
                        var page = pigDoc.GetPage(pageNumber);
                        var letters = page.Letters;
                        var letterIndex = 0;

                        // Each letter position is tested against every remaining marker from
                        // markerIndex on, so a marker that never appears is skipped once a later
                        // one matches.
                        while (letterIndex < letters.Count && markerIndex < markers.Count)
                        {
                            // FindIndex starts at markerIndex, so a match also moves past any
                            // earlier markers that were not found.
                            var matchIndex = markers.FindIndex(markerIndex, m => MatchesMarker(letters, letterIndex, m.Token));
                            if (matchIndex >= 0)
                            {
                                var marker = markers[matchIndex];
                                // The heading's position is taken from the first non-blank letter
                                // after the marker, which is the heading's own text; without one,
                                // the top of the page is used.
                                var contentIndex = FindNextContentLetterIndex(letters, letterIndex + marker.Token.Length);
                                double top;
                                if (contentIndex >= 0 && contentIndex < letters.Count)
                                {
                                    top = letters[contentIndex].GlyphRectangle.Top;
                                }
                                else
                                {
                                    top = page.Height;
                                }

                                // Start and end letter are both the content letter, so later text
                                // searches on this page begin just after it.
                                resolvedLocations[marker.Heading] = new BookmarkLocation(pageNumber, top, contentIndex, contentIndex);

                                if (contentIndex >= 0)
                                {
                                    UpdatePageLetterOffset(pageLetterOffsets, pageNumber, contentIndex);
                                }

                                // Skipping the token's length keeps the next scan from matching
                                // inside this token's letters.
                                letterIndex += marker.Token.Length;
                                markerIndex = matchIndex + 1;
                            }
                            else
                            {
                                letterIndex++;
                            }
                        }
                    }

                    // Runs after the marker scan, so it only fills headings the markers did not
                    // resolve.
                    ResolveFromChromiumOutline(pigDoc, headings, resolvedLocations);

                    // This recording happens before the text search, so only marker and outline
                    // results reach the contents pages.
                    if (headingPages != null)
                    {
                        foreach (var heading in headings)
                        {
                            if (resolvedLocations.TryGetValue(heading, out var found))
                            {
                                // TryAdd keeps the first page for an Id, so a repeated Id keeps
                                // the page of its earliest heading.
                                headingPages.TryAdd(heading.Id, found.PageNumber);
                            }
                        }
                    }

                    // Walks headings in order so pageCursor and the letter offsets follow the
                    // document, and each text search starts from where the last known heading
                    // sits.
                    foreach (var heading in headings)
                    {
                        if (resolvedLocations.ContainsKey(heading))
                        {
                            var known = resolvedLocations[heading];
                            pageCursor = known.PageNumber;
                            if (known.EndLetterIndex >= 0)
                            {
                                UpdatePageLetterOffset(pageLetterOffsets, known.PageNumber, known.EndLetterIndex);
                            }
                        }
                        else if (TryLocateHeadingByText(pigDoc, heading, ref pageCursor, pageLetterOffsets, pageAnalysisCache, out var located))
                        {
                            // The text search already advanced the offset for its page; this call
                            // keeps the larger value in place.
                            resolvedLocations[heading] = located;
                            if (located.EndLetterIndex >= 0)
                            {
                                UpdatePageLetterOffset(pageLetterOffsets, located.PageNumber, located.EndLetterIndex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Failed to analyze PDF for bookmark positions: " + ex.Message));
                return pdfBytes;
            }

            byte[] outBytes;
            try
            {
                using (var pageStream = new MemoryStream(pdfBytes, false))
                using (var doc = PdfReader.Open(pageStream, PdfDocumentOpenMode.Modify))
                {
                    // Any outline already in the PDF, including Chromium's own, is removed so only
                    // these entries remain.
                    doc.Outlines.Clear();

                    // Holds the chain of open entries from the root to the last one added, each
                    // with its level, to decide where the next entry nests.
                    var entryStack = new Stack<(int Level, PdfOutline Outline)>();
                    // Reset because the first pass left it at the last heading's page; here it
                    // follows the headings again for the fallback.
                    pageCursor = 1;

                    foreach (var heading in headings)
                    {
                        if (doc.Pages.Count == 0)
                        {
                            break;
                        }

                        var title = heading.Text ?? string.Empty;
                        BookmarkLocation location;

                        // A heading no method found is placed at the top of the page of the
                        // previous heading, or page 1 when it is the first.
                        if (resolvedLocations.TryGetValue(heading, out location))
                        {
                            // exact location for this heading
                            pageCursor = location.PageNumber;
                        }
                        else
                        {
                            // The cursor is clamped into 1..page count before it is used to index
                            // a page.
                            if (pageCursor < 1)
                            {
                                pageCursor = 1;
                            }

                            if (pageCursor > doc.Pages.Count)
                            {
                                pageCursor = doc.Pages.Count;
                            }

                            // The page height as the top coordinate points the bookmark at the top
                            // edge, since PDF coordinates grow upward from the bottom.
                            var fallbackTop = doc.Pages.Count > 0 ? doc.Pages[pageCursor - 1].Height : XUnit.Zero;
                            location = new BookmarkLocation(Math.Max(1, pageCursor), fallbackTop, -1, -1);

                            if (!string.IsNullOrWhiteSpace(heading.Id))
                            {
                                Logger.Warn(LogMessage.Create($"Unable to locate heading '{heading.Id}' in PDF; using fallback destination."));
                            }
                        }

                        // Clamping also guards pages found by marker or outline, so a page number
                        // beyond the document never indexes out of range.
                        var pageIndex = Math.Clamp(location.PageNumber - 1, 0, doc.Pages.Count - 1);
                        var targetPage = doc.Pages[pageIndex];

                        PdfOutline entry;

                        // Level 1 or lower always starts a new root and clears the stack, so later
                        // deeper headings nest under it. For levels 1, 2, 3, 2, 1 the second 2
                        // pops 3 and 2 and joins the first 1, and the last 1 becomes a new root.
                        if (entryStack.Count == 0 || heading.Level <= 1)
                        {
                            entry = doc.Outlines.Add(title, targetPage, true);
                            entryStack.Clear();
                            entryStack.Push((Math.Max(1, heading.Level), entry));
                        }
                        else
                        {
                            // A level skip, such as 1 straight to 3, still nests directly under
                            // the open entry.
                            var parentLevel = entryStack.Peek().Level;

                            // Deeper than the open entry: the new entry becomes its child.
                            if (heading.Level > parentLevel)
                            {
                                var parentEntry = entryStack.Peek().Outline;
                                entry = parentEntry.Outlines.Add(title, targetPage, true);
                                entryStack.Push((heading.Level, entry));
                            }
                            else
                            {
                                // Pops every entry at the same level or deeper, leaving the
                                // nearest shallower ancestor as parent.
                                while (entryStack.Count > 0 && entryStack.Peek().Level >= heading.Level)
                                {
                                    entryStack.Pop();
                                }

                                if (entryStack.Count == 0)
                                {
                                    entry = doc.Outlines.Add(title, targetPage, true);
                                }
                                else
                                {
                                    var parentEntry = entryStack.Peek().Outline;
                                    entry = parentEntry.Outlines.Add(title, targetPage, true);
                                }

                                // Level 0 or below is pushed as 1 so later comparisons treat it
                                // like a top entry.
                                entryStack.Push((Math.Max(1, heading.Level), entry));
                            }
                        }

                        // Builds an explicit [page /FitH top] destination, which scrolls the
                        // reader to the heading's height rather than only to its page.
                        var destination = new PdfArray(doc);
                        destination.Elements.Add(((PdfObject)targetPage).Reference);
                        destination.Elements.Add(new PdfName("/FitH"));

                        // Non-finite tops become the page height, and the value is kept within
                        // 0..page height, so the destination always lies on the page.
                        var topCoordinate = location.Top;
                        if (double.IsNaN(topCoordinate) || double.IsInfinity(topCoordinate))
                        {
                            topCoordinate = targetPage.Height;
                        }

                        if (topCoordinate < 0)
                        {
                            topCoordinate = 0;
                        }

                        if ((XUnit)topCoordinate > targetPage.Height)
                        {
                            topCoordinate = targetPage.Height;
                        }

                        destination.Elements.Add(new PdfReal(topCoordinate));
                        // Replaces the destination Outlines.Add set from targetPage with the one
                        // carrying the vertical position.
                        entry.Elements["/Dest"] = destination;
                    }

                    using (var outputStream = new MemoryStream())
                    {
                        doc.Save(outputStream, false);
                        outBytes = outputStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Failed to write PDF bookmarks: " + ex.Message));
                return pdfBytes;
            }

            return outBytes;
        }

        /// <summary>
        /// Resolves headings the markers missed from the outline Chromium wrote into the PDF.
        /// Outline entries are flattened in depth-first order and matched to the remaining headings
        /// in order by normalized title; a match also moves the search past that entry, so repeated
        /// titles pair up in sequence.
        /// </summary>
        private static void ResolveFromChromiumOutline(
            PdfPigDocument pdfDoc,
            List<HeadingInfo> headings,
            Dictionary<HeadingInfo, BookmarkLocation> resolvedLocations)
        {
            // A PDF with no outline leaves everything for the text search.
            if (!pdfDoc.TryGetBookmarks(out var bookmarks, false) || bookmarks == null)
            {
                return;
            }

            var entries = new List<DocumentBookmarkNode>();

            // Pre-order recursion keeps parents before children, which matches the order headings
            // appear in the document.
            void Collect(IEnumerable<BookmarkNode> nodes)
            {
                foreach (var node in nodes)
                {
                    if (node is DocumentBookmarkNode documentNode)
                    {
                        entries.Add(documentNode);
                    }

                    Collect(node.Children);
                }
            }

            Collect(bookmarks.Roots);

            // Match the remaining headings to outline entries in order, by their normalized title.
            var searchCursor = 0;

            foreach (var heading in headings)
            {
                if (resolvedLocations.ContainsKey(heading))
                {
                    continue;
                }

                var target = NormalizeForPdfSearch(heading.Text);
                // Searching from searchCursor keeps matches moving forward; a heading with no
                // match leaves the cursor where it was.
                var found = entries.FindIndex(searchCursor,
                    entry => NormalizeForPdfSearch(entry.Title) == target);

                if (found >= 0)
                {
                    var entry = entries[found];
                    var page = entry.PageNumber;
                    // Without explicit coordinates the top of the page is used.
                    var top = entry.Destination?.Coordinates.Top ?? pdfDoc.GetPage(page).Height;

                    resolvedLocations[heading] = new BookmarkLocation(page, top, -1, -1);
                    searchCursor = found + 1;
                }
            }

            // Counts every heading still without a location, including those lost before this
            // method ran.
            var unresolved = headings.Count - resolvedLocations.Count;

            // Not an error: headings the outline does not name simply get located by text search.
            if (unresolved > 0)
            {
                Logger.Warn(LogMessage.Create($"PDF bookmarks: {unresolved} of {headings.Count} headings aren't in Chromium's outline, so they are looked for by their text."));
            }
        }

        /// <summary>
        /// Compares the marker one letter per character, using only the first character of each
        /// letter's value; a letter with no value ends the match.
        /// </summary>
        private static bool MatchesMarker(IReadOnlyList<Letter> letters, int startIndex, string marker)
        {
            if (letters == null || string.IsNullOrEmpty(marker))
            {
                return false;
            }

            if (startIndex < 0 || startIndex + marker.Length > letters.Count)
            {
                return false;
            }

            // A marker running past the page's last letter was already rejected above, so this
            // index stays in range.
            for (int i = 0; i < marker.Length; i++)
            {
                var letter = letters[startIndex + i];
                if (string.IsNullOrEmpty(letter.Value))
                {
                    return false;
                }

                var currentChar = letter.Value[0];
                if (currentChar != marker[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the index of the first letter at or after startIndex whose value begins with a
        /// non-blank character, or -1 when none remains on the page.
        /// </summary>
        private static int FindNextContentLetterIndex(IReadOnlyList<Letter> letters, int startIndex)
        {
            if (letters == null)
            {
                return -1;
            }

            // A negative start is raised to 0, so callers can pass any offset.
            for (int i = Math.Max(0, startIndex); i < letters.Count; i++)
            {
                var value = letters[i].Value;
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                var c = value[0];
                if (!char.IsWhiteSpace(c))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Makes the token written into the HTML and looked for in the PDF, as "__BKMK__" plus
        /// eight hex digits plus "__". An empty Id gives an empty token, which MatchesMarker never
        /// matches.
        /// </summary>
        private static string GetBookmarkMarkerToken(string headingId)
        {
            if (string.IsNullOrEmpty(headingId))
            {
                return string.Empty;
            }

            // String hash codes are stable only within one process run, which is enough because
            // the token is injected and searched within the same export.
            var hash = (uint)StringComparer.Ordinal.GetHashCode(headingId);
            return $"__BKMK__{hash:X8}__";
        }

        /// <summary>
        /// Records that letters up to endLetterIndex on this page are taken by a heading; the
        /// offset only grows. With an end index of 41 the offset becomes 42, and a later end index
        /// of 30 leaves it at 42.
        /// </summary>
        private static void UpdatePageLetterOffset(Dictionary<int, int> pageLetterOffsets, int pageNumber, int endLetterIndex)
        {
            if (pageNumber <= 0 || endLetterIndex < 0)
            {
                return;
            }

            // Negative or zero pages and negative letter indexes were rejected above, so the
            // stored offset is always at least 1.
            var nextOffset = endLetterIndex + 1;
            if (pageLetterOffsets.TryGetValue(pageNumber, out var currentOffset))
            {
                if (nextOffset > currentOffset)
                {
                    pageLetterOffsets[pageNumber] = nextOffset;
                }
            }
            else
            {
                pageLetterOffsets[pageNumber] = nextOffset;
            }
        }

        /// <summary>
        /// Finds a heading by its normalized text, searching from the hint page to the end, then
        /// from page 1 to just before the hint. On success the hint moves to the found page so the
        /// next heading searches from there.
        /// </summary>
        private bool TryLocateHeadingByText(
            PdfPigDocument pdfDoc,
            HeadingInfo heading,
            ref int pageHint,
            Dictionary<int, int> pageLetterOffsets,
            Dictionary<int, PageTextAnalysis> pageAnalysisCache,
            out BookmarkLocation location)
        {
            location = default;

            if (pdfDoc == null || heading == null || !heading.IncludeInBookmarks || pdfDoc.NumberOfPages == 0)
            {
                return false;
            }

            var normalizedTarget = NormalizeForPdfSearch(heading.Text);
            if (string.IsNullOrEmpty(normalizedTarget))
            {
                return false;
            }

            // The hint is clamped into the document, so a stale or zero cursor still starts on a
            // real page.
            var startIndex = Math.Clamp(pageHint, 1, pdfDoc.NumberOfPages);

            if (TryLocateHeadingByTextInRange(
                    pdfDoc,
                    normalizedTarget,
                    startIndex,
                    pdfDoc.NumberOfPages,
                    pageLetterOffsets,
                    pageAnalysisCache,
                    out location))
            {
                pageHint = location.PageNumber;
                return true;
            }

            // The wrap-around covers a heading that appears before the hint, for example when an
            // earlier heading was matched too far ahead.
            if (startIndex > 1 && TryLocateHeadingByTextInRange(
                    pdfDoc,
                    normalizedTarget,
                    1,
                    startIndex - 1,
                    pageLetterOffsets,
                    pageAnalysisCache,
                    out location))
            {
                pageHint = location.PageNumber;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Searches pages startPage..endPage for the normalized heading text, skipping each page's
        /// letters before its recorded offset. Among all occurrences it keeps the one furthest into
        /// the range: the highest page, then the highest letter on that page. The chosen match then
        /// advances that page's offset.
        /// </summary>
        private bool TryLocateHeadingByTextInRange(
            PdfPigDocument pdfDoc,
            string normalizedTarget,
            int startPage,
            int endPage,
            Dictionary<int, int> pageLetterOffsets,
            Dictionary<int, PageTextAnalysis> pageAnalysisCache,
            out BookmarkLocation location)
        {
            location = default;

            if (string.IsNullOrEmpty(normalizedTarget) || startPage > endPage)
            {
                return false;
            }

            // The range is trimmed to real pages; an inverted range was already rejected above.
            startPage = Math.Max(1, startPage);
            endPage = Math.Min(endPage, pdfDoc.NumberOfPages);

            BookmarkLocation best = default;
            var bestFound = false;
            var bestPage = -1;
            var bestLetter = -1;

            for (int pageNumber = startPage; pageNumber <= endPage; pageNumber++)
            {
                var analysis = GetPageAnalysis(pdfDoc, pageNumber, pageAnalysisCache);
                if (analysis.NormalizedText.Length == 0)
                {
                    continue;
                }

                // Pages with no recorded offset are searched from their first letter.
                var letterOffset = pageLetterOffsets.TryGetValue(pageNumber, out var offset) ? offset : 0;
                var startCharIndex = GetCharIndexForLetterOffset(analysis, letterOffset);

                // Every occurrence on the page is visited, each search resuming after the previous
                // match, so the last one on the page is found.
                while (startCharIndex < analysis.NormalizedText.Length)
                {
                    var foundIndex = analysis.NormalizedText.IndexOf(normalizedTarget, startCharIndex, StringComparison.Ordinal);
                    if (foundIndex < 0)
                    {
                        break;
                    }

                    // Maps the match back to the PDF letters; the end index uses the match's last
                    // normalized character, clamped to the map.
                    var startLetterIndex = analysis.CharToLetterIndex[foundIndex];
                    var targetEnd = Math.Min(foundIndex + normalizedTarget.Length - 1, analysis.CharToLetterIndex.Count - 1);
                    var endLetterIndex = analysis.CharToLetterIndex[targetEnd];

                    if (startLetterIndex >= 0 && startLetterIndex < analysis.Letters.Count)
                    {
                        var letter = analysis.Letters[startLetterIndex];
                        var top = letter.GlyphRectangle.Top;

                        // A later page or a later letter on the same page replaces the current
                        // best.
                        if (!bestFound || pageNumber > bestPage || (pageNumber == bestPage && startLetterIndex > bestLetter))
                        {
                            best = new BookmarkLocation(pageNumber, top, startLetterIndex, endLetterIndex);
                            bestFound = true;
                            bestPage = pageNumber;
                            bestLetter = startLetterIndex;
                        }
                    }

                    startCharIndex = foundIndex + normalizedTarget.Length;
                }
            }

            if (bestFound)
            {
                location = best;
                // Marks the matched letters as used, so a following heading with the same text
                // searches past this one.
                UpdatePageLetterOffset(pageLetterOffsets, best.PageNumber, best.EndLetterIndex);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds and caches one page's searchable text: each letter is normalized like the heading
        /// text, and every resulting character records the index of the letter it came from.
        /// </summary>
        private static PageTextAnalysis GetPageAnalysis(PdfPigDocument pdfDoc, int pageNumber, Dictionary<int, PageTextAnalysis> cache)
        {
            if (cache.TryGetValue(pageNumber, out var analysis))
            {
                return analysis;
            }

            var page = pdfDoc.GetPage(pageNumber);
            var letters = page.Letters;

            var builder = new StringBuilder(letters.Count);
            var charToLetter = new List<int>(letters.Count);

            // Letters that normalize to nothing, such as spaces, add no characters, so the text
            // has no gaps and headings split across letters still match.
            for (int i = 0; i < letters.Count; i++)
            {
                var value = letters[i].Value;
                if (string.IsNullOrEmpty(value))
                {
                    continue;
                }

                var normalized = NormalizeForPdfSearch(value);
                if (normalized.Length == 0)
                {
                    continue;
                }

                // NFKC can expand one letter into several characters, as with a "ﬁ" ligature
                // becoming "FI"; each of them maps back to the same letter index.
                foreach (var ch in normalized)
                {
                    builder.Append(ch);
                    charToLetter.Add(i);
                }
            }

            var analysisResult = new PageTextAnalysis(page, builder.ToString(), charToLetter);
            cache[pageNumber] = analysisResult;
            return analysisResult;
        }

        /// <summary>
        /// Turns a letter offset into the first character index whose source letter is at or past
        /// that offset. Returns 0 for no offset and the text length when every letter lies before
        /// it, which makes the search loop skip the page.
        /// </summary>
        private static int GetCharIndexForLetterOffset(PageTextAnalysis analysis, int letterOffset)
        {
            if (analysis == null || analysis.CharToLetterIndex.Count == 0)
            {
                return 0;
            }

            if (letterOffset <= 0)
            {
                return 0;
            }

            // The map's letter indexes never decrease, so the first hit is the right start.
            for (var i = 0; i < analysis.CharToLetterIndex.Count; i++)
            {
                if (analysis.CharToLetterIndex[i] >= letterOffset)
                {
                    return i;
                }
            }

            return analysis.CharToLetterIndex.Count;
        }

        /// <summary>
        /// Produces the comparison form shared by headings, outline titles and page text:
        /// compatibility-normalized, whitespace removed and upper-cased, so "Chapter 1: Intro"
        /// becomes "CHAPTER1:INTRO".
        /// </summary>
        private static string NormalizeForPdfSearch(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // FormKC folds compatibility characters such as ligatures and full-width forms into
            // their plain letters, as the PDF text may hold either.
            var normalized = text.Normalize(NormalizationForm.FormKC);
            var builder = new StringBuilder(normalized.Length);

            foreach (var ch in normalized)
            {
                // Dropping all whitespace makes the match independent of how the PDF spaced or
                // broke the heading.
                if (char.IsWhiteSpace(ch))
                {
                    continue;
                }

                builder.Append(char.ToUpperInvariant(ch));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Null headings and those not marked for bookmarks are skipped, so they get no marker and
        /// no outline entry.
        /// </summary>
        private static bool ShouldSkipHeadingForBookmarks(HeadingInfo heading)
        {
            if (heading == null)
            {
                return true;
            }

            return !heading.IncludeInBookmarks;
        }

        /// <summary>
        /// Makes sure the HTML handed to Electron is a full document carrying the marker style. A
        /// document starting with a doctype keeps its markup and gets the style before its head
        /// close; anything else is wrapped in a minimal UTF-8 page.
        /// </summary>
        private string WrapHtmlForPrint(string content)
        {
            // Leading whitespace is ignored and the doctype check is case-insensitive.
            if (content.TrimStart().StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase))
            {
                // Ensure marker hiding styles are present in existing full documents
                if (!content.Contains("pdf-bkmk-style", StringComparison.Ordinal))
                {
                    // A full document without a head close tag is returned unchanged, without the
                    // marker style.
                    var headEnd = content.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
                    if (headEnd >= 0)
                    {
                        return content.Insert(headEnd, BookmarkMarkerStyle);
                    }
                }

                return content;
            }

            // The fragment is placed inside the body as is; the charset meta matches the UTF-8
            // file WriteHtmlToTempFileAsync writes.
            return "<!DOCTYPE html>\n" +
                   "<html>\n" +
                   "<head>\n" +
                   "    <meta charset=\"UTF-8\">\n" +
                   "    " + BookmarkMarkerStyle + "\n" +
                   "</head>\n" +
                   "<body>\n" +
                   "    " + content + "\n" +
                   "</body>\n" +
                   "</html>";
        }

        /// <summary>
        /// Maps one printing's 0-100 progress onto half of the overall bar when a document is
        /// printed twice.
        /// </summary>
        private sealed class PartialProgress : IProgress<NoteExportProgress>
        {
            private readonly IProgress<NoteExportProgress> _whole;
            private readonly bool _first;

            public PartialProgress(IProgress<NoteExportProgress> whole, bool first)
            {
                _whole = whole;
                _first = first;
            }

            /// <summary>
            /// The first printing is reported as PreparingHtml in 0..50, so 96 becomes 48; the
            /// second keeps its stage in 50..100, so 96 becomes 98.
            /// </summary>
            public void Report(NoteExportProgress value) => _whole.Report(_first
                ? new NoteExportProgress(NoteExportStage.PreparingHtml, value.Percent / 2)
                : new NoteExportProgress(value.Stage, 50 + value.Percent / 2));
        }

        /// <summary>
        /// A heading's resolved position: 1-based page, top in PDF coordinates measured up from the
        /// bottom, and the letter range it covers on that page, with -1 when it was not found from
        /// letters.
        /// </summary>
        private readonly struct BookmarkLocation
        {
            public BookmarkLocation(int pageNumber, double top, int startLetterIndex, int endLetterIndex)
            {
                PageNumber = pageNumber;
                Top = top;
                StartLetterIndex = startLetterIndex;
                EndLetterIndex = endLetterIndex;
            }

            public int PageNumber { get; }
            public double Top { get; }
            public int StartLetterIndex { get; }
            public int EndLetterIndex { get; }
        }

        /// <summary>
        /// Pairs a heading with the token injected for it, so a token found in the PDF leads back
        /// to its heading.
        /// </summary>
        private sealed class BookmarkMarker
        {
            public BookmarkMarker(HeadingInfo heading, string token)
            {
                Heading = heading;
                Token = token;
            }

            public HeadingInfo Heading { get; }
            public string Token { get; }
        }

        /// <summary>
        /// One page's letters with their normalized text and, for each text character, the index of
        /// the letter it came from.
        /// </summary>
        private sealed class PageTextAnalysis
        {
            public PageTextAnalysis(Page page, string normalizedText, List<int> charToLetterIndex)
            {
                Letters = page.Letters;
                NormalizedText = normalizedText;
                CharToLetterIndex = charToLetterIndex;
            }

            public IReadOnlyList<Letter> Letters { get; }
            public string NormalizedText { get; }
            public List<int> CharToLetterIndex { get; }
        }
    }
}
