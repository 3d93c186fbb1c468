/*
 * Builds the list of document types a user can create, merging Windows "New" registrations with
 * the base accessor's own list. GetKnownFileTypes serves a cached list and refreshes it through
 * ReadKnownFileTypes, which walks the extension keys of HKEY_CLASSES_ROOT and hands each one to
 * AddShellNewTypes. That method finds ShellNew keys and passes them to AddShellNewType, which
 * turns their values into entries and locates template files through FindTemplateFile. A shared
 * set of found extensions, filled during the walk, decides which base entries are added
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Win32;
using TheBrain.Sys.Logging;
using VulcanShared.Models;
using VulcanShared.Services;

namespace Norvanex.Services;

/// <summary>
/// Reads, on Windows, the list of document types Explorer's "New" menu offers,
/// then adds the types the default accessor knows about whose extensions were not found there.
/// Several extensions can share a type, so each extension contributes its own entry.
/// Everything read below lives under HKEY_CLASSES_ROOT, the per-user class registrations
/// merged over the machine-wide ones, and Linux and macOS keep the base implementation.
/// The result is cached for a few minutes.
/// </summary>
public sealed class WindowsFileTypeAccessor : DefaultFileTypeAccessor
{
    private static readonly ILogger logger = LogManager.GetLogger("Norvanex.Services.WindowsFileTypeAccessor");

    /// <summary>
    /// Extensions dropped even when they carry a ShellNew registration; the set ignores case, as
    /// registry key names do.
    /// </summary>
    private static readonly HashSet<string> ExcludedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bmp", ".jnt", ".library-ms", ".mmap"
    };

    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Guards both cache fields so the list and its timestamp are always read and replaced
    /// together.
    /// </summary>
    private readonly object _cacheLock = new();
    private List<FileTypeInfo>? _cachedTypes;
    private DateTime _cachedTypesTimeUtc;

    public override List<FileTypeInfo> GetKnownFileTypes()
    {
        lock (_cacheLock)
        {
            // A registry read happens on the first call or once the cached list is over five
            // minutes old; it runs inside the lock, so concurrent callers wait for that one read
            // instead of each starting their own.
            if (_cachedTypes is null || DateTime.UtcNow - _cachedTypesTimeUtc > CacheLifetime)
            {
                _cachedTypes = ReadKnownFileTypes();
                _cachedTypesTimeUtc = DateTime.UtcNow;
            }

            // A new list is returned so callers can add or remove items without changing the
            // cache, though the FileTypeInfo objects themselves are shared.
            return new List<FileTypeInfo>(_cachedTypes);
        }
    }

    private List<FileTypeInfo> ReadKnownFileTypes()
    {
        // Fetched first because it is both the result off Windows and the result when enumerating
        // the registry fails.
        List<FileTypeInfo> fallbackTypes = base.GetKnownFileTypes();
        if (!OperatingSystem.IsWindows()) return fallbackTypes;

        var types = new List<FileTypeInfo>();
        var foundExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (string extension in Registry.ClassesRoot.GetSubKeyNames())
            {
                // Only names starting with a dot are extensions. The .lnk test is a prefix match,
                // so any extension beginning with .lnk is skipped as well.
                if (!extension.StartsWith('.') ||
                    extension.StartsWith(".lnk", StringComparison.OrdinalIgnoreCase) ||
                    ExcludedExtensions.Contains(extension))
                {
                    continue;
                }

                // A failure on one extension is logged and skipped, so a single unreadable key
                // does not discard the others.
                try
                {
                    AddShellNewTypes(extension, types, foundExtensions);
                }
                catch (Exception exception)
                {
                    logger.Debug(LogMessage.Create("Skipping the New entry for " + extension + ": " + exception.Message), 61);
                }
            }
        }
        catch (Exception exception)
        {
            // If enumeration itself fails, any entries gathered so far are discarded.
            logger.Warn(LogMessage.Create("Could not read the document types Windows offers for New: " + exception.Message), 65);
            return fallbackTypes;
        }

        foreach (FileTypeInfo fallbackType in fallbackTypes)
        {
            // Base entries without an extension are dropped, as are those whose extension already
            // produced a registry entry; if the registry yielded .txt, the base .txt entry is not
            // added.
            if (!string.IsNullOrEmpty(fallbackType.Extension) && !foundExtensions.Contains(fallbackType.Extension))
            {
                types.Add(fallbackType);
            }
        }

        return types;
    }

    [SupportedOSPlatform("windows")]
    private static void AddShellNewTypes(string extension, List<FileTypeInfo> output, HashSet<string> foundExtensions)
    {
        using RegistryKey? extensionKey = Registry.ClassesRoot.OpenSubKey(extension);
        if (extensionKey is null) return;

        // ShellNew may sit directly under the extension key or one level deeper under a named
        // subkey; both are collected, so one extension can yield several entries.
        foreach (string subKeyName in extensionKey.GetSubKeyNames())
        {
            using RegistryKey? subKey = extensionKey.OpenSubKey(subKeyName);
            if (subKey is null) continue;

            if (subKeyName == "ShellNew")
            {
                AddShellNewType(subKey, extensionKey, extension, output, foundExtensions);
                continue;
            }

            // Both this test and the comparison above match "ShellNew" case-sensitively.
            if (subKey.GetSubKeyNames().Contains("ShellNew"))
            {
                using RegistryKey? shellNewKey = subKey.OpenSubKey("ShellNew");
                if (shellNewKey is not null)
                {
                    AddShellNewType(shellNewKey, extensionKey, extension, output, foundExtensions);
                }
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static void AddShellNewType(RegistryKey shellNewKey, RegistryKey extensionKey, string extension,
        List<FileTypeInfo> output, HashSet<string> foundExtensions)
    {
        // The extension key's default value names the ProgID, and that ProgID's default value
        // supplies the description; a missing or blank description adds nothing.
        if (extensionKey.GetValue("") is not string progId) return;

        using RegistryKey? progIdKey = Registry.ClassesRoot.OpenSubKey(progId);
        string? description = progIdKey?.GetValue("") as string;
        if (description is null || string.IsNullOrWhiteSpace(description)) return;

        // Only NullFile and FileName values produce entries, and all other values are ignored. A
        // key holding both adds two entries for the same extension.
        foreach (string valueName in shellNewKey.GetValueNames())
        {
            if (string.Equals(valueName, "NullFile", StringComparison.OrdinalIgnoreCase))
            {
                output.Add(new FileTypeInfo(extension, description, null));
                foundExtensions.Add(extension);
            }
            else if (string.Equals(valueName, "FileName", StringComparison.OrdinalIgnoreCase))
            {
                // A FileName entry is added only if its template file is found on disk.
                if (shellNewKey.GetValue(valueName) is not string fileName) continue;

                string? templatePath = FindTemplateFile(fileName);
                if (templatePath is not null)
                {
                    output.Add(new FileTypeInfo(extension, description, templatePath));
                    foundExtensions.Add(extension);
                }
            }
        }
    }

    /// <summary>
    /// Tries %SystemRoot%\SHELLNEW, then the system profile's Templates folder, then the name
    /// itself with environment variables expanded. A rooted fileName makes Path.Combine return it
    /// unchanged, so an absolute path is found by the first check.
    /// </summary>
    private static string? FindTemplateFile(string fileName)
    {
        string shellNewPath = Path.Combine(
            Environment.GetEnvironmentVariable("SystemRoot") ?? "C:\\Windows", "SHELLNEW", fileName);
        if (File.Exists(shellNewPath)) return shellNewPath;

        string templatesPath = Path.Combine(
            Environment.SystemDirectory, "config\\systemprofile\\Templates", fileName);
        if (File.Exists(templatesPath)) return templatesPath;

        string expandedPath = Environment.ExpandEnvironmentVariables(fileName);
        return File.Exists(expandedPath) ? expandedPath : null;
    }
}
