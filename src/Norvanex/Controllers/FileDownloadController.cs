/*
 * Serves files to the client over HTTP GET: temporary download and display targets, brain
 * thumbnails, favicons, stock and custom icons, local-file images, notes images and image
 * requests. Attachment-backed endpoints mostly share one path: get an access context for the
 * current user and brain, read the stored blob if the local copy is not stale, otherwise ask the
 * light-sync helper to make the file ready and read again, then turn the blob response into a
 * result through FileFromBlobResponse. Icon and favicon endpoints check their route segments,
 * combine them with a configured directory and return NotFound when the file is absent. Temporary
 * IDs are always looked up together with the current client's ID.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using MimeTypeMap = Norvanex.Services.FileMimeTypes;
using TheBrain.Core;
using TheBrain.Core.Data;
using TheBrain.Core.FileSystem;
using TheBrain.Core.Model;
using TheBrain.Core.Response;
using TheBrain.Client;
using VulcanShared.Model;
using VulcanShared.Pages.ContentWindow;
using TheBrain.Sys.Logging;

namespace Norvanex.Controllers
{
	/// <summary>
	/// The empty route prefix means each action's route template is matched from the site root.
	/// </summary>
	[Route("")]
	[ApiController]
	public class FileDownloadController : ControllerBase
	{
		private readonly ICoreBlobStore _coreBlobStore;
		private readonly FileDownloadManager _fileDownloadManager;
		private readonly BrainProvider _brainProvider;
		private readonly Venus.VenusConfiguration _venusConfiguration;
		private readonly ImageRequestManager _imageRequestManager;
		private readonly VulcanConfiguration _vulcanConfiguration;
		private readonly IClientLogic _clientLogic;
		private readonly VulcanClientInfo _clientInfo;
		private readonly ApplicationFilePathResolver _applicationFilePathResolver;
		private readonly IBrainFilePathResolverFactory _brainFilePathResolverFactory;
		private readonly LightSyncedBrainAttachmentHelper.Factory _lightSyncedBrainAttachmentHelperFactory;
		/// <summary>
		/// Milliseconds, compared against Stopwatch.ElapsedMilliseconds; GetNotesImageCoreAsync
		/// uses one stopwatch for both of its wait loops, so this caps their combined time.
		/// </summary>
		private const long MAX_WAIT_TIME = 5000;
		private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Controllers.FileDownloadController");

		public FileDownloadController(ICoreBlobStore coreBlobStore, FileDownloadManager fileDownloadManager, BrainProvider brainProvider, Venus.VenusConfiguration venusConfiguration, ImageRequestManager imageRequestManager, VulcanConfiguration vulcanConfiguration, IClientLogic clientLogic, VulcanClientInfo clientInfo, ApplicationFilePathResolver applicationFilePathResolver, IBrainFilePathResolverFactory brainFilePathResolverFactory, LightSyncedBrainAttachmentHelper.Factory lightSyncedBrainAttachmentHelperFactory)
		{
			_coreBlobStore = coreBlobStore;
			_fileDownloadManager = fileDownloadManager;
			_brainProvider = brainProvider;
			_venusConfiguration = venusConfiguration;
			_imageRequestManager = imageRequestManager;
			_vulcanConfiguration = vulcanConfiguration;
			_clientLogic = clientLogic;
			_clientInfo = clientInfo;
			_applicationFilePathResolver = applicationFilePathResolver;
			_brainFilePathResolverFactory = brainFilePathResolverFactory;
			_lightSyncedBrainAttachmentHelperFactory = lightSyncedBrainAttachmentHelperFactory;
		}

		/// <summary>
		/// Same lookup as the download endpoint, but with no download name, so the response carries
		/// no attachment Content-Disposition and the browser may render the file inline.
		/// </summary>
		[HttpGet("file-display/{tempId:guid}")]
		public async Task<IActionResult> DisplayFileAsync(Guid tempId)
		{
			var actionResult = await DownloadFileAsync(tempId, true);
			return actionResult;
		}

		/// <summary>
		/// Passes the file name through, so the browser is told to save the file under that name.
		/// </summary>
		[HttpGet("file-download/{tempId:guid}")]
		public async Task<IActionResult> DownloadFileAsync(Guid tempId)
		{
			var actionResult = await DownloadFileAsync(tempId, false);
			return actionResult;
		}

		/// <summary>
		/// A target holds either a filesystem Path or an Attachment, and Path is checked first; an
		/// unknown temp ID gives 404, while a target with neither throws.
		/// </summary>
		private async Task<IActionResult> DownloadFileAsync(Guid tempId, bool isForDisplay)
		{
			var target = _fileDownloadManager.GetDownloadTarget(_clientInfo.ClientId, tempId);

			if (target == null) {
				return NotFound();
			}

			if (target.Path != null) {
				var name = Path.GetFileName(target.Path);
				var contentType = MimeTypeMap.GetMimeType(name);
				// The .log check runs after the mapper, so it overrides whatever type the mapper
				// returned for that extension.
				if (Path.GetExtension(name).Equals(".log", StringComparison.OrdinalIgnoreCase)) {
					// MimeKit doesn't know about the .log extension. Slight chance of doing something weird to some unidentified file if log isn't a reasonable default fallback.
					contentType = "text/plain";
				}

				if (isForDisplay) {
					return PhysicalFile(target.Path, contentType);
				}
				else {
					return PhysicalFile(target.Path, contentType, name);
				}
			}
			else if (target.Attachment != null) {
				// The access context is built for the attachment's own brain, not for any brain
				// named in the route.
				var accessContext = await _clientLogic.GetAccessContextAsync(_clientInfo.UserId, target.Attachment.BrainId, false, null);
				var name = target.Attachment.Name;
				var contentType = MimeTypeMap.GetMimeType(name);
				// Fast path: if the local copy is not stale and the blob read succeeds with a
				// stream, serve it at once; otherwise fall through to the readiness check.
				if (!IsLocalCopyStale(accessContext, target.Attachment)) {
					var blobResponse = await _coreBlobStore.ReadAttachmentAsync(accessContext, target.Attachment);
					if (blobResponse.IsSuccess() && blobResponse.Stream != null) {
						return FileFromBlobResponse(blobResponse, contentType, isForDisplay ? null : name);
					}
				}
				// Readiness may fetch or refresh the file; only after it reports true is the blob
				// read again, and this second read checks only for a null stream.
				var ready = await VerifyFileIsReadyAsync(accessContext, target.Attachment);
				if (ready) {
					var blobResponse = await _coreBlobStore.ReadAttachmentAsync(accessContext, target.Attachment);
					if (blobResponse.Stream == null) {
						return NotFound();
					}
					return FileFromBlobResponse(blobResponse, contentType, isForDisplay ? null : name);
				}
				return NotFound();
			}

			// Reached only when a target exists but has neither Path nor Attachment, so it
			// surfaces as a server error rather than 404.
			throw new Exception("Invalid download target");
		}

		/// <summary>
		/// Reads the whole stream into memory, so memory use grows with the thumbnail size; the
		/// using block disposes the caller's stream once it has been copied.
		/// </summary>
		private async Task<IActionResult> BufferedFileAsync(Stream stream, string contentType)
		{
			// this method copies an input stream to a memory buffer before returning it.
			// this is to avoid ERR_INCOMPLETE_CHUNKED_ENCODING errors that occur on Android
			using (var istream = stream)
			{
				using (var buffer = new MemoryStream())
				{
					await istream.CopyToAsync(buffer);
					return File(buffer.ToArray(), contentType);
				}
			}
		}

		/// <summary>
		/// Returns true only when a local file exists and the helper reports it stale; when no
		/// local file exists it returns false, so callers still try a direct blob read first.
		/// </summary>
		private bool IsLocalCopyStale(AccessContext accessContext, Attachment attachment)
		{
			var brainPathResolver = _brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
			if (attachment.DoesLocalFileExist(brainPathResolver, out var localFile, out var relativePath))
			{
				return LightSyncedBrainAttachmentHelper.IsLocalFileStale(attachment, localFile);
			}
			return false;
		}

		/// <summary>
		/// A new helper is created for the current user on each call, and its boolean result alone
		/// decides whether callers read the blob again.
		/// </summary>
		private async Task<bool> VerifyFileIsReadyAsync(AccessContext accessContext, Attachment attachment)
		{
			var lightSyncedBrainAttachmentHelper = await _lightSyncedBrainAttachmentHelperFactory.CreateAsync(_clientInfo.UserId);
			var result = await lightSyncedBrainAttachmentHelper.BeginTakeActionOnAttachmentAsync(attachment, null, false);
			return result;
		}

		/// <summary>
		/// Prefers serving by file path and disposes the stream so no open handle is left behind;
		/// without a path, the stream is passed to File, which disposes it after writing. A null
		/// downloadName gives an inline response.
		/// </summary>
		private IActionResult FileFromBlobResponse(BlobReadResponse response, string contentType, string? downloadName = null)
		{
			if (response.FilePath != null)
			{
				response.Stream?.Dispose();
				if (downloadName != null)
				{
					return PhysicalFile(response.FilePath, contentType, downloadName);
				}
				else
				{
					return PhysicalFile(response.FilePath, contentType);
				}
			}
			if (downloadName != null)
			{
				return File(response.Stream, contentType, downloadName);
			}
			else
			{
				return File(response.Stream, contentType);
			}
		}

		/// <summary>
		/// The user ID comes from the route, not from the client info; dummyImageId is only part of
		/// the route and is never read.
		/// </summary>
		[HttpGet("brain-thumb/{brainId:guid}/{userId:guid}/{dummyImageId?}")]
		public async Task<IActionResult> GetBrainThumbnailAsync(Guid brainId, Guid userId, string? dummyImageId = null)
		{
			var sw = Stopwatch.StartNew();
			try
			{
				var brainInfo = await _brainProvider.TryGetBrainAsync(userId, brainId);
				// No local brain record, so the thumbnail is fetched from the server connector and
				// buffered; its content type comes from the ".png" mapping.
				if (brainInfo == null)
				{
					// Brain may have just been created during client session (e.g. a new empty brain)
					var connector = await _clientLogic.GetServerLogicConnectorAsync(userId);
					var blobResponse = await connector.GetBrainThumbnailAsync(brainId);
					if (blobResponse.IsSuccess())
					{
						return await BufferedFileAsync(blobResponse.Stream!, MimeTypeMap.GetMimeType(".png"));
					}

					return NotFound();
				}
				var thumbnailPath = await _clientLogic.GetBrainThumbnailPathAsync(brainInfo);
				// Debug.Assert fires only in debug builds; in release builds the null check below
				// returns 404 instead.
				Debug.Assert(thumbnailPath != null); //brainInfo has been retrieved from the database, so there ought to be a thumbnail for it.
				if (thumbnailPath == null)
				{
					return NotFound();
				}

				FileStream fs;
				try
				{
					// The share flags let other processes keep writing or deleting the thumbnail
					// while it is served; only FileNotFoundException becomes 404, and other open
					// errors propagate.
					fs = new FileStream(thumbnailPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
				}
				catch (FileNotFoundException)
				{
					return NotFound();
				}

				return File(fs, MimeTypeMap.GetMimeType(thumbnailPath));
			}
			finally
			{
				// Runs on every exit, including early returns and exceptions, and logs a warning
				// for anything slower than 250 ms.
				if (sw.ElapsedMilliseconds > 250)
				{
					logger.Warn(LogMessage.Create($"GetBrainThumbnailAsync took {sw.ElapsedMilliseconds}ms for brain {brainId}"));
				}
			}
		}

		/// <summary>
		/// The name must contain "-favicon" and may not start with a dot, hold a separator or be
		/// rooted; "site-favicon.ico" passes, while "../a-favicon" fails both the dot and slash
		/// checks.
		/// </summary>
		[HttpGet("favicon/{filename}")]
		public IActionResult GetFavicon(string filename)
		{
			// Reject path traversal attempts
			if (filename.StartsWith(".") || !filename.Contains("-favicon") || filename.Contains('/') || filename.Contains('\\') || Path.IsPathRooted(filename))
			{
				return NotFound();
			}

			// The null-forgiving operator assumes FaviconCachePath is configured; Path.Combine
			// throws if it is null.
			var filePath = Path.Combine(_venusConfiguration.FaviconCachePath!, filename);
			if (!System.IO.File.Exists(filePath))
			{
				return NotFound();
			}

			return PhysicalFile(filePath, MimeTypeMap.GetMimeType(filename));
		}

		[HttpGet("stock-icons/{category}/{iconId}")]
		public IActionResult GetStockIcon(string category, string iconId)
		{
			// Reject path traversal attempts
			if (category.StartsWith(".") || iconId.StartsWith(".") || category.Contains('/') || category.Contains('\\') || iconId.Contains('/') || iconId.Contains('\\'))
			{
				return NotFound();
			}

			// Built with interpolation and '/' separators instead of Path.Combine, and always
			// served as SVG whatever the file extension.
			var filePath = $"{_applicationFilePathResolver.ResolveStockIconsDir()}/{category}/{iconId}";
			if (!System.IO.File.Exists(filePath))
			{
				return NotFound();
			}

			return PhysicalFile(filePath, "image/svg+xml");
		}

		[HttpGet("custom-icons/{category}/{iconId}")]
		public IActionResult GetCustomIcon(string category, string iconId)
		{
			// Reject path traversal attempts
			if (category.StartsWith(".") || iconId.StartsWith(".") || category.Contains('/') || category.Contains('\\') || iconId.Contains('/') || iconId.Contains('\\') || Path.IsPathRooted(category) || Path.IsPathRooted(iconId))
			{
				return NotFound();
			}

			// The content type follows the icon file's extension, unlike stock icons, which are
			// always SVG.
			var filePath = Path.Combine(_applicationFilePathResolver.ResolveCustomIconsDir(), category, iconId);
			if (!System.IO.File.Exists(filePath))
			{
				return NotFound();
			}

			return PhysicalFile(filePath, MimeTypeMap.GetMimeType(iconId));
		}

		[HttpGet("custom-icons-root/{iconId}")]
		public IActionResult GetCustomIconFromRoot(string iconId)
		{
			// Reject path traversal attempts
			if (iconId.StartsWith(".") || iconId.Contains('/') || iconId.Contains('\\'))
			{
				return NotFound();
			}

			// Same checks as the category form, but the icon is taken straight from the custom
			// icons directory.
			var filePath = Path.Combine(_applicationFilePathResolver.ResolveCustomIconsDir(), iconId);
			if (!System.IO.File.Exists(filePath))
			{
				return NotFound();
			}

			return PhysicalFile(filePath, MimeTypeMap.GetMimeType(iconId));
		}

		[HttpGet("local-file-image/{token}/{name}")]
		public IActionResult GetLocalFileImage(string token, string name)
		{
			// LocalFileImageServer maps the token and name to a path; null gives 404.
			var filePath = LocalFileImageServer.TryGetImagePath(token, name);
			if (filePath == null) {
				return NotFound();
			}
			return PhysicalFile(filePath, MimeTypeMap.GetMimeType(filePath));
		}

		/// <summary>
		/// Wraps the core lookup with debug timing logs; an exception is logged with the elapsed
		/// time and rethrown with throw, which keeps its stack.
		/// </summary>
		[HttpGet("notes-image-request/{brainId:guid}/{filename}")]
		public async Task<IActionResult> GetNotesImageAsync(Guid brainId, string filename)
		{
			var sw = Stopwatch.StartNew();
			logger.Debug(LogMessage.Create("notes-image-request start: " + filename));
			try
			{
				var result = await GetNotesImageCoreAsync(brainId, filename);
				logger.Debug(LogMessage.Create($"notes-image-request done: {filename} -> {result.GetType().Name} in {sw.ElapsedMilliseconds}ms"));
				return result;
			}
			catch (Exception ex)
			{
				logger.Error(LogMessage.Create($"notes-image-request failed: {filename} after {sw.ElapsedMilliseconds}ms: {ex}"));
				throw;
			}
		}

		[HttpGet("notes-image-request/{brainId:guid}/{sourceId:guid}/{filename}")]
		public async Task<IActionResult> GetNamedNotesImageAsync(Guid brainId, Guid sourceId, string filename)
		{
			var contentType = MimeTypeMap.GetMimeType(filename);
			if (filename != Path.GetFileName(filename) || filename == "." || filename == ".." || !contentType.StartsWith("image/", StringComparison.Ordinal))
			{
				return NotFound();
			}

			var accessContext = await _clientLogic.GetAccessContextAsync(_clientInfo.UserId, brainId, false, null);
			// Besides brain access, the source thought itself must be allowed by the access
			// context.
			if (accessContext.AccessType == AccessType.None || !accessContext.AllowsThought(sourceId))
			{
				return NotFound();
			}

			var brainPathResolver = _brainFilePathResolverFactory.CreateWithAccessContext(accessContext);
			var sourceDirectory = brainPathResolver.ResolveMarkdownImagesDirectory(sourceId);
			var localPath = Path.Combine(sourceDirectory, filename);
			// A file already present in the source's markdown images directory is served directly,
			// skipping attachment lookup.
			if (System.IO.File.Exists(localPath))
			{
				return PhysicalFile(localPath, contentType);
			}

			var attachment = await _brainProvider.GetNamedMarkdownImageForImageRequestAsync(accessContext, sourceId, filename);
			// Unlike the other attachment paths, there is no stale check here; readiness is always
			// verified before the blob is read.
			if (attachment == null || !await VerifyFileIsReadyAsync(accessContext, attachment))
			{
				return NotFound();
			}

			var blobResponse = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
			if (!blobResponse.IsSuccess() || blobResponse.Stream == null)
			{
				return NotFound();
			}

			return FileFromBlobResponse(blobResponse, contentType, null);
		}

		/// <summary>
		/// The file name's stem must parse as a GUID; it is tried as an attachment ID, then the
		/// full name as an HTML-note image, then as a pasted image file.
		/// </summary>
		private async Task<IActionResult> GetNotesImageCoreAsync(Guid brainId, string filename)
		{
			var userId = _clientInfo.UserId;
			if (!Guid.TryParse(Path.GetFileNameWithoutExtension(filename), out Guid attachmentId)) {
				return NotFound();
			}

			var accessContext = await _clientLogic.GetAccessContextAsync(userId, brainId, false, null);
			if (accessContext.AccessType == AccessType.None)
			{
				return NotFound();
			}
			// An attachment found by ID decides the outcome: it returns a file or 404 without
			// trying the later lookups.
			Attachment? attachment = await _brainProvider.GetAttachmentForImageRequestAsync(userId, brainId, attachmentId);
			var contentType = MimeTypeMap.GetMimeType(filename);
			if (attachment != null)
			{
				if (!IsLocalCopyStale(accessContext, attachment)) {
					var blobResponse = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
					if (blobResponse.IsSuccess() && blobResponse.Stream != null) {
						return FileFromBlobResponse(blobResponse, contentType);
					}
				}
				var ready = await VerifyFileIsReadyAsync(accessContext, attachment);
				if (ready) {
					var blobResponse = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
					if (blobResponse.IsSuccess() && blobResponse.Stream != null) {
						return FileFromBlobResponse(blobResponse, contentType);
					}
				}

				return NotFound();
			}

			// Looked up by the full file name, not the parsed ID.
			attachment = await _brainProvider.GetAttachmentForHtmlNoteImageRequestAsync(userId, brainId, filename);
			if (attachment != null)
			{
				if (!IsLocalCopyStale(accessContext, attachment)) {
					var blobResponse = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
					if (blobResponse.IsSuccess() && blobResponse.Stream != null) {
						return FileFromBlobResponse(blobResponse, contentType);
					}
				}
				var ready = await VerifyFileIsReadyAsync(accessContext, attachment);
				if (ready) {
					var blobResponse = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
					if (blobResponse.IsSuccess() && blobResponse.Stream != null) {
						return FileFromBlobResponse(blobResponse, contentType);
					}
				}

				return NotFound();
			}

			// Joined with '/' strings under the pasted notes images directory.
			string path = _vulcanConfiguration.PastedNotesImagesDirectory + "/.data/md-images/" + filename;
			// Waiting happens only when an image download started within the last 30 seconds;
			// otherwise the method returns 404 at once.
			var isDownloading = (DateTime.UtcNow - FileManager.LastImageDownloadStartTime).TotalSeconds < 30;
			if (isDownloading)
			{
				var sw = Stopwatch.StartNew();
				// Polls every 100 ms until the file exists with nonzero length or 5000 ms have
				// passed.
				while ((!System.IO.File.Exists(path) || new FileInfo(path).Length == 0) && sw.ElapsedMilliseconds < MAX_WAIT_TIME) { await Task.Delay(100); }
				if (!System.IO.File.Exists(path))
				{
					return NotFound();
				}
				// Retries on IOException every 100 ms; if the first loop already used all 5000 ms,
				// for example on a file that stayed empty, this loop never runs and the method
				// returns 404.
				while (sw.ElapsedMilliseconds < MAX_WAIT_TIME)
				{
					try
					{
						return PhysicalFile(path, contentType);
					}
					catch (IOException)
					{
						await Task.Delay(100);
					}
				}
			}

			return NotFound();
		}

		/// <summary>
		/// The optional size segment is passed to the image manager and may make it resize the
		/// image.
		/// </summary>
		[HttpGet("image-request/{tempId:guid}/{size:int?}")]
		public async Task<IActionResult> GetImageAsync(Guid tempId, int? size)
		{
			var imageRequest = _imageRequestManager.GetImageRequest(_clientInfo.ClientId, tempId);
			if (!imageRequest.HasValue)
			{
				return NotFound();
			}

			BlobReadResponse? blobResponse;

			// Url and Svg requests are answered with a redirect to the target the manager
			// computes, with no attachment read.
			if (imageRequest.Value.RequestType == ImageRequestType.Url || imageRequest.Value.RequestType == ImageRequestType.Svg)
			{
				return Redirect(_imageRequestManager.GetRedirectTarget(imageRequest.Value));
			}

			if (imageRequest.Value.RequestType == ImageRequestType.Empty)
			{
				logger.Error(LogMessage.Create($"ImageRequestType.Empty encountered for ImageRequest '{tempId}'. " +
					$"This can happen if Thought is retrieved from BrainContext and BrainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance is not called before displaying."));
				return NotFound();
			}

			// Any type other than Image, ThemedIcon or Screenshot is logged and answered with 404.
			if (imageRequest.Value.RequestType != ImageRequestType.Image &&
				imageRequest.Value.RequestType != ImageRequestType.ThemedIcon &&
				imageRequest.Value.RequestType != ImageRequestType.Screenshot)
			{
				logger.Error(LogMessage.Create($"ImageRequestType.Empty encountered for ImageRequest '{tempId}'. " +
					$"This can happen if Thought is retrieved from BrainContext and BrainContext.BrainGraph.ThoughtTypeTree.ApplyInheritance is not called before displaying."));
				return NotFound();
			}

			// BrainId and SourceId are unwrapped with .Value, which throws
			// InvalidOperationException when they are null.
			var accessContext = await _clientLogic.GetAccessContextAsync(_clientInfo.UserId, imageRequest.Value.BrainId!.Value, false, null);

			Attachment? attachment;
			// Themed icons are looked up by source alone; other types also pass the request's
			// Path.
			if (imageRequest.Value.RequestType == ImageRequestType.ThemedIcon)
			{
				attachment = await _brainProvider.GetIconAttachmentForImageRequestAsync(_clientInfo.UserId,
					imageRequest.Value.BrainId!.Value, imageRequest.Value.SourceId!.Value);
			}
			else
			{
				attachment = await _brainProvider.GetAttachmentForImageRequestAsync(_clientInfo.UserId,
					imageRequest.Value.BrainId!.Value, imageRequest.Value.SourceId!.Value, imageRequest.Value.Path);
			}

			if (attachment == null)
			{
				return NotFound();
			}

			// The extension from the attachment name is passed on to the image manager when
			// preparing the image.
			var ext = Path.GetExtension(attachment.Name);

			if (!IsLocalCopyStale(accessContext, attachment)) {
				blobResponse = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
				if (blobResponse.IsSuccess() && blobResponse.Stream != null) {
					// The wildcard CORS header is set only on successful image responses.
					Response.Headers.AccessControlAllowOrigin = "*";
					return ServeImage(blobResponse, size, ext, tempId);
				}
			}
			var ready = await VerifyFileIsReadyAsync(accessContext, attachment);
			if (ready) {
				blobResponse = await _coreBlobStore.ReadAttachmentAsync(accessContext, attachment);
				if (blobResponse?.Stream == null) {
					return NotFound();
				}
				Response.Headers.AccessControlAllowOrigin = "*";
				return ServeImage(blobResponse, size, ext, tempId);
			}

			return NotFound();
		}

		/// <summary>
		/// If the image was not resized and the blob has a file path, it is served by path;
		/// otherwise the prepared stream is served, and the original stream is disposed first when
		/// it is a different object.
		/// </summary>
		private IActionResult ServeImage(BlobReadResponse blobResponse, int? size, string ext, Guid tempId)
		{
			var servedImage = _imageRequestManager.PrepareForServing(blobResponse.Stream, size, ext, tempId);
			if (!servedImage.WasResized && blobResponse.FilePath != null)
			{
				return FileFromBlobResponse(blobResponse, servedImage.ContentType);
			}
			else
			{
				if (!ReferenceEquals(servedImage.Stream, blobResponse.Stream))
				{
					blobResponse.Stream!.Dispose();
				}
				return File(servedImage.Stream, servedImage.ContentType);
			}
		}
	}
}
