/*
 * Serves the quick note window's local HTTP API, and each action first checks
 * QuickCaptureBridge.IsAuthorized, answering 403 without doing anything else when that fails.
 * Window requests go to ElectronWindowManager. Shared content and file paths move through
 * QuickCaptureShares: the mailbox is imported, content is taken and later marked done, and file
 * paths are taken and then released. Note sending and all attachment work go through the one
 * QuickThoughtCaptureFiles built in the constructor, and Reply turns each of its replies into a
 * status code. For those calls the acting user is read per request by ComposedFor.
 */
using Norvanex.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Concurrent;
using System.Text.Json;
using TheBrain.Client.Model;
using TheBrain.Cloud.Core;
using VulcanShared;
using VulcanShared.Model;
using VulcanShared.Pages;
using VulcanShared.QuickThoughts;
using VulcanShared.Services;
using ContentWindow = VulcanShared.Pages.ContentWindow;

namespace Norvanex.Controllers;
// Public JSON endpoints for the quick note window.
//
// Every endpoint is capability-gated rather than caller-gated: the guard is
// the port's secret capability (QuickCaptureBridge.IsAuthorized), not caller
// identity.
//
// The window-intent endpoints (show, show-main, always-on-top) only ever ask
// the Electron window manager to do something.
[ApiController]
[Route("quick-capture/api")]
[ApiExplorerSettings(IgnoreApi = true)]
public class QuickCaptureController: ControllerBase
{
	/// <summary>
	/// Carries the client note id for PutFile; a missing or unparsable value becomes Guid.Empty.
	/// </summary>
	private const string NoteHeader = "X-QuickCapture-Note";

	/// <summary>
	/// Maps a file's extension to a MIME type for files attached from shared paths in
	/// IncomingFiles; a single instance is shared by all requests.
	/// </summary>
	private static readonly Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider ContentTypes = new();
	/// <summary>
	/// Carries the attachment's file name URI-escaped; PutFile decodes it with
	/// Uri.UnescapeDataString.
	/// </summary>
	private const string NameHeader = "X-QuickCapture-Name";

	public QuickCaptureController(VulcanClientInfo clientInfo, IQuickThoughtsDataSource dataSource, IUrlOpener urlOpener, QuickThoughtUploadsHost uploadsHost, IFileOpener fileOpener)
	{
		_clientInfo = clientInfo;
		_urlOpener = urlOpener;
		_fileOpener = fileOpener;
		// The user id is passed as a delegate, so the account is read each time the capture files
		// use it; while signed out it yields null.
		_captureFiles = new QuickThoughtCaptureFiles(() => _clientInfo.Account?.UserId, uploadsHost.ForCapture, dataSource);
	}

	[HttpGet("boot")]
	public IActionResult Boot()
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		// Boot also answers while signed out, with signedIn false and null userId and email;
		// buildVersion keeps three version parts, for example 1.4.2, or "dev" when the assembly
		// has no version.
		var account = _clientInfo.Account;
		return Ok(new
		{
			signedIn = account != null,
			userId = account?.UserId,
			email = account?.EmailAddress,
			instanceName = $"TheBrain on {Environment.MachineName}",
			buildVersion = $"quickthoughts-norvanex/{typeof(QuickCaptureController).Assembly.GetName().Version?.ToString(3) ?? "dev"}",
		});
	}

	[HttpPost("show")]
	public async Task<IActionResult> Show()
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);

		// A share counts if the mailbox import reports one, or if the body lists at least one
		// path. The body is only read when Content-Length is present and positive, so an empty
		// POST or one without a length skips deserialization; an empty Paths list leaves the
		// mailbox result as it was.
		var shared = QuickCaptureShares.ImportMailbox();
		if (Request.ContentLength is > 0
			&& await JsonSerializer.DeserializeAsync<QuickCaptureShowRequest>(Request.Body, JsonSerializerOptions.Web) is { Paths: { Count: > 0 } paths })
		{
			QuickCaptureShares.AddPaths(paths);
			shared = true;
		}

		// The window calls are not awaited, so 204 is returned without waiting for the window to
		// appear.
		if (shared)
			ElectronWindowManager.ShowQuickCaptureWindowForShareAsync();
		else
			ElectronWindowManager.ShowQuickCaptureWindowAsync();

		return NoContent();
	}

	// Hands the shared content waiting for the quick window over to it.
	[HttpGet("shared")]
	public IActionResult Shared()
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		// Null means nothing is waiting. Otherwise the ids go back to the page, which later sends
		// them to shared/done, and non-blank texts are joined by a blank line, so "a", " ", "b"
		// becomes "a\n\nb".
		var items = QuickCaptureShares.TakeContent();
		if (items == null)
			return NoContent();
		return Ok(new
		{
			id = items.Select(s => s.Id),
			text = string.Join("\n\n", items.Select(s => s.Text).Where(t => !string.IsNullOrWhiteSpace(t))),
			links = items.SelectMany(s => s.Links).Select(l => new { url = l.Url, title = l.Title }),
		});
	}

	[HttpPost("shared/done")]
	public IActionResult SharedDone([FromBody] QuickCaptureSharedDoneRequest request)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		// A body without Ids is treated as an empty list.
		QuickCaptureShares.Done(request.Ids ?? new());
		return NoContent();
	}

	[HttpPost("show-main")]
	public IActionResult ShowMain()
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		ElectronWindowManager.ShowMainWindowAsync();
		return NoContent();
	}

	// Opens local files the quick window could not open itself, in the main
	// window's content view.
	[HttpPost("open-local-files")]
	public IActionResult OpenLocalFiles([FromBody] string[]? paths)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		// A null body is queued as an empty array.
		ContentWindow.LocalFileOpenRequests.Enqueue(paths ?? Array.Empty<string>());
		// Without a runner to claim the queued request, the main window is
		// shown so it can pick it up.
		if (!ContentWindow.LocalFileOpenRequests.HasRunner
			&& ElectronWindowManager.HasStarted
			&& !ElectronWindowManager.HasRegisteredMainWindow)
			ElectronWindowManager.ShowMainWindowAsync();
		return NoContent();
	}

	[HttpPost("always-on-top")]
	public IActionResult AlwaysOnTop([FromBody] AlwaysOnTopRequest request)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		ElectronWindowManager.SetQuickCaptureAlwaysOnTop(request.Enabled);
		return NoContent();
	}

	[HttpPost("unsent")]
	public IActionResult Unsent([FromBody] UnsentRequest request)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		QuickCaptureBridge.SetHasUnsentNote(request.HasUnsent);
		return NoContent();
	}

	// Opens a pasted link in the user's browser.
	[HttpPost("open-url")]
	public async Task<IActionResult> OpenUrl([FromBody] OpenUrlRequest request)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri)
			|| (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			return BadRequest("Only http(s) addresses can be opened.");
		await _urlOpener.OpenUrlAsync(uri.AbsoluteUri, false);
		return NoContent();
	}

	[HttpPost("markdown-delta")]
	public async Task<IActionResult> ConvertPastedMarkdown([FromBody] QuickThoughtMarkdownPasteRequest request)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		var response = await QuickThoughtMarkdownPaste.ConvertAsync(request.Markdown);
		return Ok(response);
	}

	[HttpPost("note")]
	public async Task<IActionResult> Send([FromBody] QuickThoughtCaptureRequest request)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		// The user the page composed for is handed to the capture files along with the request.
		var reply = await _captureFiles.SendNoteAsync(ComposedFor(), request);
		return Reply(reply);
	}

	private System.Guid? ComposedFor()
	{
		// The header takes precedence over the query value "user"; a value that is not a GUID
		// yields null, the same as no value.
		var header = Request.Headers["X-QuickCapture-User"].FirstOrDefault() ?? Request.Query["user"].FirstOrDefault();
		return System.Guid.TryParse(header, out var userId) ? userId : null;
	}

	/// <summary>
	/// A reply without a body becomes a bare status; otherwise the body is serialized with that
	/// status.
	/// </summary>
	private IActionResult Reply(QuickThoughtCaptureFileReply reply)
		=> reply.Body == null ? StatusCode(reply.Status) : StatusCode(reply.Status, reply.Body);

	// The whole file in the body, for the note named in the note header.
	[HttpPut("files/{fileId:guid}")]
	[DisableRequestSizeLimit]
	public async Task<IActionResult> PutFile(Guid fileId)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		// The length is passed to AddAsync before the body is read, so a request without
		// Content-Length, such as a chunked upload, gets 400.
		if (Request.ContentLength is not { } length)
			return BadRequest("Content-Length is required.");
		var clientNoteId = Guid.TryParse(Request.Headers[NoteHeader].FirstOrDefault(), out var noteId) ? noteId : Guid.Empty;
		// A missing name header becomes an empty name.
		var name = Uri.UnescapeDataString(Request.Headers[NameHeader].FirstOrDefault() ?? "");
		// A blank type or the generic application/octet-stream is passed as null, meaning unknown.
		var contentType = string.IsNullOrWhiteSpace(Request.ContentType) || Request.ContentType == "application/octet-stream" ? null : Request.ContentType;
		var body = Request.Body;
		// The capture owns the body's disposal.
		var reply = await _captureFiles.AddAsync(ComposedFor(), fileId, clientNoteId, name, length, contentType, _ => Task.FromResult<Stream>(body), owned: true);
		return Reply(reply);
	}

	// Attaches the files shared into the quick window. Folders are not
	// attachments at all and are only counted for the page to say so.
	[HttpPost("files/incoming")]
	public async Task<IActionResult> IncomingFiles([FromBody] QuickCaptureIncomingRequest request)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		// Both lists empty means nothing was shared, so 204; otherwise the taken paths are handed
		// back through Release after the loop.
		var (paths, folders) = QuickCaptureShares.TakeFiles();
		if (paths.Count == 0 && folders == 0)
			return NoContent();
		// Without a client note id a fresh one is made and returned, so the page can file the
		// attachments under it.
		var clientNoteId = request.ClientNoteId ?? Guid.NewGuid();
		var files = new List<object>();
		var skipped = 0;
		// Paths that no longer exist are dropped without counting as skipped. Room is checked only
		// against files actually added: with Room 2 and four existing paths, two are added and two
		// are skipped, and a Room of 0 or less skips every existing file.
		foreach (var path in paths)
		{
			var file = new FileInfo(path);
			if (!file.Exists)
				continue;
			// A file past the room the note has left is skipped.
			if (files.Count >= request.Room)
			{
				skipped++;
				continue;
			}
			var contentType = ContentTypes.TryGetContentType(file.Name, out var type) ? type : null;
			// The file is handed to capture as it is, under a fresh id.
			var reply = await _captureFiles.AddAsync(ComposedFor(), Guid.NewGuid(), clientNoteId, file.Name, file.Length, contentType,
				_ => Task.FromResult<Stream>(file.OpenRead()), owned: true);
			// Any reply whose body is not a file state counts as skipped and uses no room.
			if (reply.Body is QuickThoughtCaptureFileState state)
				files.Add(new { id = state.FileId, name = state.Name, length = state.ByteLength, contentType, state });
			else
				skipped++;
		}
		QuickCaptureShares.Release(paths);
		// The response echoes the user id so the page can send it back on later file calls.
		return Ok(new { clientNoteId, user = ComposedFor(), files, skipped, folders });
	}

	[HttpPost("files/status")]
	public IActionResult FileStatus([FromBody] QuickThoughtCaptureFileStatusRequest request)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		// FileIds and Check are passed through unchanged, and the reply is turned into a response
		// by Reply.
		return Reply(_captureFiles.Status(ComposedFor(), request.FileIds, request.Check));
	}

	[HttpPost("files/keep")]
	public async Task<IActionResult> KeepFiles([FromBody] QuickThoughtCaptureFileKeepRequest request)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		// Keeping the listed files is left to the capture files, whose reply is returned as is.
		var reply = await _captureFiles.KeepAsync(ComposedFor(), request.FileIds);
		return Reply(reply);
	}

	// A file leaving the note before it is sent.
	[HttpDelete("files/{fileId:guid}")]
	public IActionResult DeleteFile(Guid fileId)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		// The capture files' reply to the removal is returned directly.
		return Reply(_captureFiles.Remove(ComposedFor(), fileId));
	}

	[HttpPatch("files/{fileId:guid}")]
	public async Task<IActionResult> RenameFile(Guid fileId, [FromBody] QuickThoughtCaptureFileRenameRequest request)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		// The new name is passed to the capture files unchanged, and its reply is returned.
		var reply = await _captureFiles.RenameAsync(ComposedFor(), fileId, request.Name);
		return Reply(reply);
	}

	// Puts a copy of the file in the temp location, then opens it there.
	[HttpPost("files/{fileId:guid}/open")]
	public async Task<IActionResult> OpenFile(Guid fileId)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		var reply = await _captureFiles.PlaceCopyAsync(ComposedFor(), fileId, QuickThoughtFileOpening.DefaultTempRoot);
		// A string body is the path of the placed copy; any other reply, such as an error, is
		// returned unchanged.
		if (reply.Body is not string target)
			return Reply(reply);
		var result = await _fileOpener.OpenFileAsync(target);
		// If the opener does not return Ok, the response is a 500 whose body is the result's enum
		// name.
		return result == FileOpenResult.Ok ? NoContent() : StatusCode(500, result.ToString());
	}

	[HttpGet("files/{fileId:guid}/thumbnail")]
	public IActionResult Thumbnail(Guid fileId)
	{
		if (!QuickCaptureBridge.IsAuthorized(Request))
			return StatusCode(StatusCodes.Status403Forbidden);
		var reply = _captureFiles.OpenThumbnail(ComposedFor(), fileId);
		if (reply.Body is not QuickThoughtCaptureThumbnail thumbnail)
			return Reply(reply);
		// nosniff keeps the browser from overriding the thumbnail's declared content type.
		Response.Headers["X-Content-Type-Options"] = "nosniff";
		return File(thumbnail.Content, thumbnail.ContentType);
	}

	private readonly VulcanClientInfo _clientInfo;
	private readonly IUrlOpener _urlOpener;
	private readonly IFileOpener _fileOpener;
	private readonly QuickThoughtCaptureFiles _captureFiles;
}

/// <summary>
/// Paths may be empty; Show only adds them when there is at least one.
/// </summary>
public record QuickCaptureShowRequest(List<string> Paths);

/// <summary>
/// Ids may be missing in the JSON; SharedDone uses an empty list then.
/// </summary>
public record QuickCaptureSharedDoneRequest(List<Guid> Ids);

// The room is the most attachments the note can still take.
public record QuickCaptureIncomingRequest(Guid? ClientNoteId, int Room);
