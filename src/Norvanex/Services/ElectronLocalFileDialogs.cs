/*
 * Shows native Electron open and save dialogs for local files, parented to the window from
 * ElectronWindowManager and titled with localized text. Both dialogs return null when no parent
 * window is available or nothing is picked. Saving also chooses a starting folder, appends a
 * missing extension, and stores the chosen folder in settings.
 */
using Deku.Services;
using ElectronNET.API;
using ElectronNET.API.Entities;
using TheBrain.Sys;
using VulcanShared.Pages.ContentWindow;

namespace Norvanex.Services;

public sealed class ElectronLocalFileDialogs(ILocalizer localizer, DesktopSettings settings) : ILocalFileDialogs
{
	public async Task<string?> PickFileToOpenAsync(IReadOnlyCollection<string> extensions)
	{
		var parent = await ElectronWindowManager.GetDialogParentWindowAsync();
		if (parent is null) return null;

		var options = new OpenDialogOptions
		{
			Title = localizer["LocalFileWindow.OpenFileTitle"],
			Properties = [OpenDialogProperty.openFile],
			Filters = Filters(extensions)
		};

		var paths = await Electron.Dialog.ShowOpenDialogAsync(parent, options);
		return paths?.FirstOrDefault(path => !string.IsNullOrEmpty(path));
	}
	public async Task<string?> PickSavePathAsync(string folder, string fileName, IReadOnlyCollection<string> extensions)
	{
		var parent = await ElectronWindowManager.GetDialogParentWindowAsync();
		if (parent is null) return null;

		// The start folder falls back in order: the given folder if it exists, then the remembered
		// save folder if it exists, then My Documents.
		var folderPath = !string.IsNullOrEmpty(folder) && Directory.Exists(folder)
			? folder
			: !string.IsNullOrEmpty(settings.LocalFilesLastSaveFolder) && Directory.Exists(settings.LocalFilesLastSaveFolder)
				? settings.LocalFilesLastSaveFolder
				: Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

		var options = new SaveDialogOptions
		{
			Title = localizer["LocalFileWindow.SaveAsTitle"],
			DefaultPath = Path.Combine(folderPath, fileName),
			Filters = Filters(extensions)
		};

		var path = await Electron.Dialog.ShowSaveDialogAsync(parent, options);
		if (string.IsNullOrEmpty(path)) return null;
		// A name typed without an extension gets the first listed one appended, e.g. "notes" with
		// [".md"] becomes "notes.md"; an empty list leaves the path unchanged.
		if (string.IsNullOrEmpty(Path.GetExtension(path)))
		{
			var extension = extensions.FirstOrDefault();
			if (extension != null)
				path += extension;
		}
		settings.LocalFilesLastSaveFolder = Path.GetDirectoryName(path) ?? "";
		return path;
	}
	/// <summary>
	/// Builds one filter holding every extension with leading dots stripped, since Electron filters
	/// expect bare extensions such as "md".
	/// </summary>
	private FileFilter[] Filters(IReadOnlyCollection<string> extensions)
	{
		return
		[
			new FileFilter
			{
				Name = localizer["LocalFileWindow.MarkdownFiles"],
				Extensions = extensions.Select(extension => extension.TrimStart('.')).ToArray()
			}
		];
	}
}
