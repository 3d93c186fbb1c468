using TheBrain.Sys.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Norvanex.Services
{
    // ========================================================================
    // macOS Native Clipboard Implementation (Cocoa/NSPasteboard)
    // ========================================================================
    //
    // This class provides Windows-like clipboard support on macOS, enabling
    // multi-format clipboard operations between The Brain and native macOS
    // applications (Chrome, Word, Excel, TextEdit, etc.).
    //
    // Uses ObjC runtime P/Invoke to call NSPasteboard APIs directly via
    // objc_getClass, sel_registerName, and objc_msgSend. This approach uses
    // properly retained NSString objects (via alloc+initWithUTF8String:)
    // instead of static string literals, avoiding the selector routing bug
    // that occurs when passing Type_* static fields directly to objc_msgSend.
    //
    // PERFORMANCE NOTES:
    // - All P/Invoke calls are wrapped in _pasteboardLock for thread safety
    // - Format type strings are created once as retained NSString objects in static initializer
    // - Temporary NSString/NSData objects are released immediately after use
    // - changeCount-based cache avoids redundant pasteboard reads
    // - Images converted via native ObjC path (no System.Drawing/libgdiplus overhead)
    // - Multi-format support enables rich paste in modern macOS apps
    // 
    // FORMATS SUPPORTED (Cocoa type identifiers):
    // - public.utf8-plain-text ("NSStringPboardType") - Plain text
    // - public.html ("NSHTMLPboardType") - HTML for rich text
    // - public.png ("NSPNGPboardType") - PNG images
    // - public.tiff ("NSTIFFPboardType") - TIFF images
    // - public.file-url ("NSURLPboardType") - File URLs
    // ========================================================================
    public class MacNativeClipboard : INativeClipboard
    {
        private static readonly ILogger Logger = LogManager.GetLogger("Norvanex.MacNativeClipboard");

        // =====================================================================
        // P/Invoke: ObjC runtime for Cocoa/NSPasteboard calls
        // Uses objc_getClass + sel_registerName + objc_msgSend directly
        // =====================================================================

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
        private static extern nint objc_getClass(string className);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
        private static extern nint sel_registerName(string selectorName);

        /// <summary>
        /// Each objc_msgSend overload fixes one exact native call shape, and on arm64 the call must
        /// match the real parameter types of the target method. NSUInteger parameters (lengths,
        /// indexes, the image file type) therefore go through nuint variants, and object pointers
        /// go through nint.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1);

        /// <summary>
        /// Shape used by initWithBytes:length:, which takes a pointer and an NSUInteger length.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1, nuint arg2);

        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1, nuint arg2, nuint arg3);

        /// <summary>
        /// Shape used by objectAtIndex:, whose index is an NSUInteger.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector, nuint arg1);

        /// <summary>
        /// Shape used by representationUsingType:properties:, whose first parameter is an
        /// NSBitmapImageFileType and whose second is an NSDictionary.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector, nuint arg1, nint arg2);

        // Variant for NSPropertyListSerialization propertyListWithData:options:format:error:
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend(nint receiver, nint selector, nint arg1, nuint arg2, nint arg3, nint arg4);

        // Typed variants for boolean/scalar return values from objc_msgSend
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern bool objc_msgSend_bool(nint receiver, nint selector, nint arg1, nint arg2);

        /// <summary>
        /// For NSUInteger results such as length and count.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nuint objc_msgSend_nuint(nint receiver, nint selector);

        /// <summary>
        /// For NSInteger results such as changeCount, which callers widen to long.
        /// </summary>
        [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
        private static extern nint objc_msgSend_nint(nint receiver, nint selector);

        // Pre-registered selectors and class references
        private static readonly nint Sel_alloc = sel_registerName("alloc");
        /// <summary>
        /// sel_registerName returns the same selector for the same name every time, so registering
        /// once here only saves repeated lookups.
        /// </summary>
        private static readonly nint Sel_init = sel_registerName("init");
        private static readonly nint Sel_initWithUTF8String = sel_registerName("initWithUTF8String:");
        private static readonly nint Sel_initWithBytes_length = sel_registerName("initWithBytes:length:");
        private static readonly nint Sel_generalPasteboard = sel_registerName("generalPasteboard");
        private static readonly nint Sel_clearContents = sel_registerName("clearContents");
        private static readonly nint Sel_setString_forType = sel_registerName("setString:forType:");
        private static readonly nint Sel_setData_forType = sel_registerName("setData:forType:");
        private static readonly nint Sel_stringForType = sel_registerName("stringForType:");
        private static readonly nint Sel_dataForType = sel_registerName("dataForType:");
        private static readonly nint Sel_UTF8String = sel_registerName("UTF8String");
        private static readonly nint Sel_length = sel_registerName("length");
        private static readonly nint Sel_bytes = sel_registerName("bytes");
        private static readonly nint Sel_release = sel_registerName("release");
        private static readonly nint Sel_changeCount = sel_registerName("changeCount");
        private static readonly nint Sel_initWithData = sel_registerName("initWithData:");
        private static readonly nint Sel_representationUsingType_properties = sel_registerName("representationUsingType:properties:");
        private static readonly nint Sel_dictionary = sel_registerName("dictionary");

        /// <summary>
        /// These class handles and the selector fields above must stay declared before the Type_*
        /// fields. Static field initializers run in textual order, and CreateRetainedNSString reads
        /// Class_NSString, Sel_alloc and Sel_initWithUTF8String. If these moved below, they would
        /// still be zero when the type strings are built.
        /// </summary>
        private static readonly nint Class_NSString = objc_getClass("NSString");
        private static readonly nint Class_NSData = objc_getClass("NSData");
        private static readonly nint Class_NSPasteboard = objc_getClass("NSPasteboard");
        private static readonly nint Class_NSBitmapImageRep = objc_getClass("NSBitmapImageRep");
        private static readonly nint Class_NSDictionary = objc_getClass("NSDictionary");

        // NSBitmapImageFileType enum constants matching macOS headers exactly
        // NSBitmapImageFileTypeTIFF = 0, NSBitmapImageFileTypeBMP = 1, NSBitmapImageFileTypeGIF = 2,
        // NSBitmapImageFileTypeJPEG = 3, NSBitmapImageFileTypePNG = 4, NSBitmapImageFileTypeJPEG2000 = 5
        private const nuint NSBitmapImageFileTypePng = 4;

        // Static type identifier NSString instances (created once, never released during app lifetime)
        private static readonly nint Type_PlainText = CreateRetainedNSString("public.utf8-plain-text");
        private static readonly nint Type_Html = CreateRetainedNSString("public.html");
        private static readonly nint Type_Png = CreateRetainedNSString("public.png");
        private static readonly nint Type_Tiff = CreateRetainedNSString("public.tiff");
        private static readonly nint Type_FileUrl = CreateRetainedNSString("public.file-url");
        private static readonly nint Type_FilenamesPboard = CreateRetainedNSString("NSFilenamesPboardType");

        /// <summary>
        /// Gets the shared pasteboard instance (no allocation needed)
        /// </summary>
        private static nint GetGeneralPasteboard()
        {
            return objc_msgSend(Class_NSPasteboard, Sel_generalPasteboard);
        }

        // =====================================================================
        // PASTEBOARD ACCESS LOCK
        // =====================================================================
        // NSPasteboard is NOT guaranteed to be thread-safe across concurrent
        // P/Invoke calls. We serialize all clipboard reads/writes to prevent
        // file handle exhaustion ("Too many open files") from concurrent access.
        private static readonly object _cacheLock = new();
        /// <summary>
        /// Locks are always taken _pasteboardLock first, then _cacheLock. The fast cache checks
        /// take only _cacheLock and never reach for _pasteboardLock while holding it; taking them
        /// in the opposite order anywhere could deadlock two callers. Both are plain monitors, so
        /// IsCacheValid and UpdateCacheTimestamp may re-enter _cacheLock while a caller already
        /// holds it.
        /// </summary>
        private static readonly object _pasteboardLock = new();

        // =====================================================================
        // CHANGECOUNT-BASED CACHING
        // =====================================================================
        // NSPasteboard.changeCount increments on every clipboard content change.
        // This is a native, zero-cost indicator that clipboard content has changed.
        // Caching eliminates thousands of redundant P/Invoke round-trips per export
        // when multiple methods check the same clipboard content.
        // =====================================================================
        private static long _cacheChangeCount = -1;
        /// <summary>
        /// A snapshot is used only while the recorded changeCount matches the live one and the
        /// snapshot is younger than CacheDuration. For example, with a snapshot stored at t=0 with
        /// changeCount 7, a read at t=150 ms that sees 7 hits the cache. A read at t=250 ms misses
        /// even if the count is still 7.
        /// </summary>
        private static DateTime _cacheTime = DateTime.MinValue;
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMilliseconds(200);
        private static string? _cachedText = null;
        private static bool? _cachedHasImage = null;
        /// <summary>
        /// Keys are pasteboard type strings. HasFiles also stores its answer here under
        /// "__hasFiles__", so that string must not be used as a real format ID.
        /// </summary>
        private static readonly Dictionary<string, bool> _cachedContainsFormat = new();
        private static readonly Dictionary<string, byte[]?> _cachedData = new();

        /// <summary>
        /// Costs one changeCount message per check. It is called with _cacheLock already held,
        /// which it re-enters.
        /// </summary>
        private static bool IsCacheValid()
        {
            var pasteboard = GetGeneralPasteboard();
            long currentChangeCount = (long)objc_msgSend_nint(pasteboard, Sel_changeCount);
            lock (_cacheLock)
            {
                var age = DateTime.UtcNow - _cacheTime;
                return currentChangeCount == _cacheChangeCount && age < CacheDuration;
            }
        }

        private static void InvalidateCache()
        {
            lock (_cacheLock)
            {
                // -1 marks "no snapshot", so the next IsCacheValid compares it against a live
                // changeCount and misses.
                _cacheChangeCount = -1;
                _cachedText = null;
                _cachedHasImage = null;
                _cachedContainsFormat.Clear();
                _cachedData.Clear();
            }
        }

        /// <summary>
        /// Stamps the cache with the current changeCount and time. Callers invoke it after a read,
        /// while holding _cacheLock, right before storing the value they read.
        /// </summary>
        private static void UpdateCacheTimestamp()
        {
            var pasteboard = GetGeneralPasteboard();
            long currentChangeCount = (long)objc_msgSend_nint(pasteboard, Sel_changeCount);
            lock (_cacheLock)
            {
                // Entries from an older changeCount are dropped before the new count is recorded.
                // This keeps values read under different pasteboard states from sitting side by
                // side in the cache.
                if (currentChangeCount != _cacheChangeCount)
                {
                    _cachedText = null;
                    _cachedHasImage = null;
                    _cachedContainsFormat.Clear();
                    _cachedData.Clear();
                }
                _cacheChangeCount = currentChangeCount;
                _cacheTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Releases an NSObject via objc_msgSend([object release])
        /// </summary>
        private static void ReleaseNSObject(nint obj)
        {
            // Pass only objects this class obtained through alloc+init. Under Cocoa naming rules,
            // the caller does not own objects returned by stringForType:, dataForType:,
            // dictionary, representationUsingType:properties: or
            // propertyListWithData:options:format:error:, so they are never released here, and
            // releasing one would over-release it. Zero is ignored, so finally blocks can release
            // handles that were never created.
            if (obj != IntPtr.Zero)
            {
                objc_msgSend(obj, Sel_release);
            }
        }

        /// <summary>
        /// Creates a properly retained NSString from a C# string via alloc+initWithUTF8String:.
        /// The returned pointer is retained (RC=1) and must be released by the caller.
        /// This avoids passing a static string literal to objc_msgSend, which can cause
        /// selector routing anomalies with unprivileged/read-only memory in .NET P/Invoke.
        /// </summary>
        private static nint CreateRetainedNSString(string str)
        {
            // Marshal the C# string to a native UTF8 buffer without storing a persistent
            // MarshalAs field (avoids reserving GCHandle slots indefinitely).
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(str + "\0");
            // The trailing "\0" is needed because initWithUTF8String: reads a NUL-terminated C
            // string. A NUL inside str ends the NSString early at that point.
            var buffer = Marshal.AllocHGlobal(utf8Bytes.Length);
            Marshal.Copy(utf8Bytes, 0, buffer, utf8Bytes.Length);

            // objc_msgSend(receiver, selector, arg) — 3 args
            var classObj = Class_NSString;
            var alloc = objc_msgSend(classObj, Sel_alloc);
            var result = objc_msgSend(alloc, Sel_initWithUTF8String, buffer);

            // initWithUTF8String: copies the bytes into the NSString, so the native buffer can be
            // freed right away.
            Marshal.FreeHGlobal(buffer);

            return result; // Returns RC=1, caller must ReleaseNSObject
        }

        /// <summary>
        /// Creates a properly retained NSData from a byte array.
        /// </summary>
        private static nint CreateRetainedNSData(byte[] data)
        {
            var bytesPtr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, bytesPtr, data.Length);

            var classObj = Class_NSData;
            var alloc = objc_msgSend(classObj, Sel_alloc);
            var result = objc_msgSend(alloc, Sel_initWithBytes_length, bytesPtr, (nuint)data.Length);

            // initWithBytes:length: copies the bytes, so the buffer is freed immediately. An empty
            // array yields an empty NSData.
            Marshal.FreeHGlobal(bytesPtr);

            return result; // Returns RC=1, caller must ReleaseNSObject
        }

        // ======================================================================
        // SetText - Set plain text on clipboard
        // ======================================================================
        public bool SetText(string text)
        {
            try
            {
                // Invalidated before the write. clearContents also changes changeCount, so later
                // reads miss the cache either way.
                InvalidateCache();
                lock (_pasteboardLock)
                {
                    var pasteboard = GetGeneralPasteboard();

                    // Clear existing contents first (required by Cocoa NSPasteboard API)
                    objc_msgSend(pasteboard, Sel_clearContents);

                    // Create a properly retained NSString for the text
                    var tempStr = CreateRetainedNSString(text);

                    try
                    {
                        // [pasteboard setString:typeString forType:NSPasteboardTypeString]
                        // arg1 = text NSString, arg2 = Type_PlainText NSString (both RC=1)
                        return objc_msgSend_bool(pasteboard, Sel_setString_forType, tempStr, Type_PlainText);
                    }
                    finally
                    {
                        // Release the temporary text string immediately
                        ReleaseNSObject(tempStr);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard SetText error: {ex.Message}"));
                return false;
            }
        }

        // ======================================================================
        // GetText - Get plain text from clipboard
        // ======================================================================
        public string? GetText()
        {
            try
            {
                lock (_cacheLock)
                {
                    // A null _cachedText counts as "not cached", so absent text is re-queried on
                    // every call, while a cached empty string is served.
                    if (IsCacheValid() && _cachedText != null)
                    {
                        return _cachedText;
                    }
                }

                // Lock pasteboard for cache check and reading
                lock (_pasteboardLock)
                {
                    // Double-check cache after acquiring lock
                    lock (_cacheLock)
                    {
                        if (IsCacheValid() && _cachedText != null)
                        {
                            return _cachedText;
                        }
                    }

                    var pasteboard = GetGeneralPasteboard();
                    var type = Type_PlainText;
                    // stringForType: returns a string not owned here, so it is never released.
                    var nsString = objc_msgSend(pasteboard, Sel_stringForType, type);

                    if (nsString == IntPtr.Zero)
                        return null;

                    // The UTF8String pointer belongs to the NSString. It is copied into a managed
                    // string at once, still under _pasteboardLock.
                    var cStringPtr = objc_msgSend(nsString, Sel_UTF8String);

                    if (cStringPtr == IntPtr.Zero)
                        return null;

                    var result = Marshal.PtrToStringUTF8(cStringPtr);
                    lock (_cacheLock)
                    {
                        UpdateCacheTimestamp();
                        _cachedText = result;
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard GetText error: {ex.Message}"));
                return null;
            }
        }

        // ======================================================================
        // SetData - Set binary data on clipboard with custom format ID
        // ======================================================================
        public bool SetData(string formatId, byte[] data)
        {
            try
            {
                InvalidateCache();
                lock (_pasteboardLock)
                {
                    var pasteboard = GetGeneralPasteboard();

                    // Clear existing contents first
                    objc_msgSend(pasteboard, Sel_clearContents);

                    // Create a properly retained NSData for the binary data
                    var nsData = CreateRetainedNSData(data);

                    // Create a properly retained NSString for the format ID
                    var formatTypeStr = CreateRetainedNSString(formatId);

                    // The pasteboard keeps its own reference to what it stores, so both
                    // temporaries are released as soon as setData:forType: returns.
                    try
                    {
                        // [pasteboard setData:nsData forType:formatType]
                        return objc_msgSend_bool(pasteboard, Sel_setData_forType, nsData, formatTypeStr);
                    }
                    finally
                    {
                        // Release temporary objects immediately
                        ReleaseNSObject(nsData);
                        ReleaseNSObject(formatTypeStr);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard SetData error: {ex.Message}"));
                return false;
            }
        }

        // ======================================================================
        // GetData - Get binary data from clipboard with custom format ID
        // ======================================================================
        public byte[]? GetData(string formatId)
        {
            try
            {
                lock (_cacheLock)
                {
                    if (IsCacheValid() && _cachedData.TryGetValue(formatId, out var cached))
                    {
                        return cached;
                    }
                }

                lock (_pasteboardLock)
                {
                    lock (_cacheLock)
                    {
                        if (IsCacheValid() && _cachedData.TryGetValue(formatId, out var cached))
                        {
                            return cached;
                        }
                    }

                    var pasteboard = GetGeneralPasteboard();
                    var formatTypeStr = CreateRetainedNSString(formatId);

                    try
                    {
                        // The NSData from dataForType: is not owned here; only formatTypeStr,
                        // created by alloc+init, is released.
                        var nsData = objc_msgSend(pasteboard, Sel_dataForType, formatTypeStr);

                        if (nsData == IntPtr.Zero)
                        {
                            // Absent data is returned as null without being cached, so each such
                            // call re-queries. An empty NSData is cached as an empty array.
                            return null;
                        }

                        var result = ExtractBytesFromNSData(nsData);
                        lock (_cacheLock)
                        {
                            UpdateCacheTimestamp();
                            _cachedData[formatId] = result;
                        }
                        return result;
                    }
                    finally
                    {
                        ReleaseNSObject(formatTypeStr);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard GetData error: {ex.Message}"));
                return null;
            }
        }

        // ======================================================================
        // ContainsFormat - Check if clipboard contains a specific format
        // ======================================================================
        public bool ContainsFormat(string formatId)
        {
            try
            {
                lock (_cacheLock)
                {
                    if (IsCacheValid() && _cachedContainsFormat.TryGetValue(formatId, out var cached))
                    {
                        return cached;
                    }
                }

                lock (_pasteboardLock)
                {
                    lock (_cacheLock)
                    {
                        if (IsCacheValid() && _cachedContainsFormat.TryGetValue(formatId, out var cached))
                        {
                            return cached;
                        }
                    }

                    var pasteboard = GetGeneralPasteboard();
                    var formatTypeStr = CreateRetainedNSString(formatId);

                    try
                    {
                        // Presence is tested by fetching the data itself, but the bytes are never
                        // copied.
                        var nsData = objc_msgSend(pasteboard, Sel_dataForType, formatTypeStr);

                        bool result = nsData != IntPtr.Zero;
                        lock (_cacheLock)
                        {
                            UpdateCacheTimestamp();
                            _cachedContainsFormat[formatId] = result;
                        }
                        return result;
                    }
                    finally
                    {
                        ReleaseNSObject(formatTypeStr);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard ContainsFormat error: {ex.Message}"));
                return false;
            }
        }

        // ======================================================================
        // HasImage - MULTI-SOURCE: Check for image data or image files
        // ======================================================================
        public bool HasImage()
        {
            try
            {
                lock (_cacheLock)
                {
                    if (IsCacheValid() && _cachedHasImage.HasValue)
                    {
                        return _cachedHasImage.Value;
                    }
                }

                lock (_pasteboardLock)
                {
                    lock (_cacheLock)
                    {
                        if (IsCacheValid() && _cachedHasImage.HasValue)
                        {
                            return _cachedHasImage.Value;
                        }
                    }

                    var pasteboard = GetGeneralPasteboard();

                    // 1. First check for image files in clipboard
                    var filePaths = GetFilePathsInternal(pasteboard);
                    // A file list on the pasteboard decides the answer alone. When files are
                    // present but none has an image extension, the result is false even if PNG or
                    // TIFF data is also present.
                    if (filePaths != null && filePaths.Length > 0)
                    {
                        bool hasImageFile = filePaths.Any(IsImageFile);
                        lock (_cacheLock)
                        {
                            UpdateCacheTimestamp();
                            _cachedHasImage = hasImageFile;
                        }
                        return hasImageFile;
                    }

                    // 2. Check for image data formats directly from pasteboard
                    var nsData = objc_msgSend(pasteboard, Sel_dataForType, Type_Png);
                    if (nsData != IntPtr.Zero)
                    {
                        // Zero-length data does not count as an image.
                        int len = (int)objc_msgSend_nuint(nsData, Sel_length);
                        if (len > 0)
                        {
                            lock (_cacheLock)
                            {
                                UpdateCacheTimestamp();
                                _cachedHasImage = true;
                            }
                            return true;
                        }
                    }

                    // PNG is checked before TIFF, and either one is enough.
                    nsData = objc_msgSend(pasteboard, Sel_dataForType, Type_Tiff);
                    if (nsData != IntPtr.Zero)
                    {
                        int len = (int)objc_msgSend_nuint(nsData, Sel_length);
                        if (len > 0)
                        {
                            lock (_cacheLock)
                            {
                                UpdateCacheTimestamp();
                                _cachedHasImage = true;
                            }
                            return true;
                        }
                    }

                    lock (_cacheLock)
                    {
                        UpdateCacheTimestamp();
                        _cachedHasImage = false;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard HasImage error: {ex.Message}"));
                return false;
            }
        }

        /// <summary>
        /// Internal helper to get file paths from pasteboard
        /// </summary>
        private string[]? GetFilePathsInternal(nint pasteboard)
        {
            // Called only while _pasteboardLock is held. NSFilenamesPboardType is checked first
            // and can yield several paths, while public.file-url yields at most one.
            try
            {
                // Check NSFilenamesPboardType (traditional file list)
                var nsData = objc_msgSend(pasteboard, Sel_dataForType, Type_FilenamesPboard);
                if (nsData != IntPtr.Zero)
                {
                    var result = ParsePropertyListPaths(nsData);
                    // Both null and an empty array from the parser fall through to
                    // public.file-url.
                    if (result != null && result.Length > 0)
                        return result;
                }

                // Check public.file-url (modern macOS file URL)
                nsData = objc_msgSend(pasteboard, Sel_dataForType, Type_FileUrl);
                if (nsData != IntPtr.Zero)
                {
                    var byteArray = ExtractBytesFromNSData(nsData);
                    if (byteArray != null && byteArray.Length > 0)
                    {
                        // Trailing NUL bytes are trimmed so they do not end up inside the URL
                        // string.
                        var urlStr = Encoding.UTF8.GetString(byteArray).TrimEnd('\0');
                        if (!string.IsNullOrEmpty(urlStr) && Uri.TryCreate(urlStr, UriKind.Absolute, out var uri) && uri.IsFile)
                        {
                            return new[] { uri.LocalPath };
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard GetFilePathsInternal error: {ex.Message}"));
                return null;
            }
        }

        /// <summary>
        /// Check if a file path is an image file
        /// </summary>
        private static bool IsImageFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;

            // Matching is by extension only and ignores case, so .HEIC and .heic both match. File
            // content is never inspected.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            return ext switch
            {
                ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".tif" or ".tiff" or ".ico" or ".webp" or ".heic" => true,
                _ => false,
            };
        }

        // ======================================================================
        // GetImage - MULTI-SOURCE: Get image from clipboard (tries files first, then image data)
        // ======================================================================
        public byte[]? GetImage()
        {
            try
            {
                // Unlike HasImage, this method never consults the cache and reads the pasteboard
                // on every call.
                lock (_pasteboardLock)
                {
                    var pasteboard = GetGeneralPasteboard();

                    // 1. First try to get image from file paths in clipboard
                    var filePaths = GetFilePathsInternal(pasteboard);
                    // When files are present, they decide the result alone, as in HasImage. No
                    // image file, or a missing one, yields null without looking at PNG or TIFF
                    // data.
                    if (filePaths != null && filePaths.Length > 0)
                    {
                        var imageFile = filePaths.FirstOrDefault(IsImageFile);
                        if (imageFile != null && File.Exists(imageFile))
                        {
                            return LoadImageFromFile(imageFile);
                        }
                        return null;
                    }

                    // 2. Try to get raw PNG data from pasteboard
                    var nsData = objc_msgSend(pasteboard, Sel_dataForType, Type_Png);
                    if (nsData != IntPtr.Zero)
                    {
                        int len = (int)objc_msgSend_nuint(nsData, Sel_length);
                        if (len > 0)
                        {
                            // PNG bytes are returned exactly as stored, with no re-encoding.
                            var data = ExtractBytesFromNSData(nsData);
                            if (data != null && data.Length > 0)
                                return data;
                        }
                    }

                    // 3. Try TIFF and convert to PNG via native NSBitmapImageRep (no System.Drawing needed)
                    nsData = objc_msgSend(pasteboard, Sel_dataForType, Type_Tiff);
                    if (nsData != IntPtr.Zero)
                    {
                        int len = (int)objc_msgSend_nuint(nsData, Sel_length);
                        if (len > 0)
                        {
                            var data = ExtractBytesFromNSData(nsData);
                            if (data != null && data.Length > 0)
                            {
                                // TIFF is converted so that every successful return from this
                                // method is PNG data.
                                var pngData = ConvertImageDataToPngNative(data);
                                if (pngData != null && pngData.Length > 0)
                                    return pngData;
                            }
                        }
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard GetImage error: {ex.Message}"));
                return null;
            }
        }

        /// <summary>
        /// Load an image file and return PNG bytes
        /// </summary>
        private static byte[]? LoadImageFromFile(string imageFilePath)
        {
            try
            {
                // Use Skia to decode/encode (fast, no System.Drawing dependency)
                SkiaSharp.SKBitmap? bitmap = null;
                try
                {
                    // Decode returns null for formats Skia cannot read. The ArgumentNullException
                    // catch covers the case where it throws instead.
                    bitmap = SkiaSharp.SKBitmap.Decode(imageFilePath);
                }
                catch (ArgumentNullException)
                {
                    // Skia can't decode some image formats
                }

                if (bitmap == null)
                {
                    // Try native fallback for unsupported formats
                    var fileData = File.ReadAllBytes(imageFilePath);
                    var pngData = ConvertImageDataToPngNative(fileData);
                    if (pngData == null || pngData.Length == 0)
                    {
                        Logger.Error(LogMessage.Create($"Failed to decode image file: {imageFilePath}"));
                        return null;
                    }
                    return pngData;
                }

                // Skia re-encodes to PNG, so the result is PNG whatever the source format. The
                // bitmap is disposed after encoding.
                using (bitmap)
                {
                    using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
                    using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                    return data.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"Failed to load image from file '{imageFilePath}': {ex.Message}"));
                return null;
            }
        }

        /// <summary>
        /// Convert image data (typically TIFF) to PNG using native NSBitmapImageRep.
        /// This avoids the System.Drawing/libgdiplus overhead of Image.FromStream + Save.
        /// </summary>
        private static byte[]? ConvertImageDataToPngNative(byte[] imageBytes)
        {
            nint nsDataIn = IntPtr.Zero;
            nint imageRep = IntPtr.Zero;
            try
            {
                // Copy managed array into native buffer once
                nsDataIn = CreateRetainedNSData(imageBytes);

                // Create NSBitmapImageRep from the data
                var alloc = objc_msgSend(Class_NSBitmapImageRep, Sel_alloc);
                // initWithData: returns nil for data it cannot decode. imageRep then stays zero,
                // and the finally block skips it.
                imageRep = objc_msgSend(alloc, Sel_initWithData, nsDataIn);
                if (imageRep == IntPtr.Zero) return null;

                // Create empty properties dictionary
                var dictionary = objc_msgSend(Class_NSDictionary, Sel_dictionary);

                // [imageRep representationUsingType:NSBitmapImageFileTypePng properties:dictionary]
                var nsDataOut = objc_msgSend(imageRep,
                    Sel_representationUsingType_properties,
                    NSBitmapImageFileTypePng,
                    dictionary);
                if (nsDataOut == IntPtr.Zero) return null;

                // nsDataOut is not owned here and is not released. Only imageRep and nsDataIn,
                // both from alloc+init, are released.
                return ExtractBytesFromNSData(nsDataOut);
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard ConvertImageDataToPngNative error: {ex.Message}"));
                return null;
            }
            finally
            {
                ReleaseNSObject(imageRep);
                ReleaseNSObject(nsDataIn);
            }
        }

        /// <summary>
        /// Get image from clipboard file paths
        /// </summary>
        private byte[]? GetImageFromClipboardFiles()
        {
            var paths = GetFilePaths();
            if (paths == null) return null;

            // Find first image file
            var imagePath = paths.FirstOrDefault(IsImageFile);
            if (imagePath == null || !File.Exists(imagePath)) return null;

            // Load image file using Skia (fast path)
            return LoadImageFromFile(imagePath);
        }

        // ======================================================================
        // SetImageFromFile - Set image to clipboard from file path (native)
        // ======================================================================
        public bool SetImageFromFile(string filePath)
        {
            try
            {
                // Use Skia for fast decode/encode (no System.Drawing needed)
                if (!File.Exists(filePath))
                {
                    Logger.Error(LogMessage.Create($"Image file not found: {filePath}"));
                    return false;
                }

                // Unlike LoadImageFromFile, there is no native fallback here, so a file Skia
                // cannot decode returns false.
                using var bitmap = SkiaSharp.SKBitmap.Decode(filePath);
                if (bitmap == null)
                {
                    Logger.Error(LogMessage.Create($"Failed to decode image file: {filePath}"));
                    return false;
                }

                using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
                using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                // The image is always re-encoded to PNG because SetImageFromBytes writes only
                // public.png.
                return SetImageFromBytes(data.ToArray());
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard SetImageFromFile error: {ex.Message}"));
                return false;
            }
        }

        // ======================================================================
        // SetImageFromBytes - Set image to clipboard from PNG bytes
        // ======================================================================
        public bool SetImageFromBytes(byte[] pngData)
        {
            try
            {
                // The bytes are not checked to be PNG. They are stored under public.png exactly as
                // given.
                if (pngData == null || pngData.Length == 0)
                {
                    Logger.Error(LogMessage.Create("SetImageFromBytes called with null or empty data"));
                    return false;
                }

                InvalidateCache();
                lock (_pasteboardLock)
                {
                    var pasteboard = GetGeneralPasteboard();

                    // Clear existing contents
                    objc_msgSend(pasteboard, Sel_clearContents);

                    // Create proper NSData from PNG bytes directly (no NSImage/TIFF conversion chain)
                    var nsData = CreateRetainedNSData(pngData);

                    try
                    {
                        // [pasteboard setData:nsData forType:NSPasteboardTypePNG]
                        // Setting PNG data directly — modern apps handle public.png natively
                        // No need to convert through NSImage/TIFF which loses quality
                        var success = objc_msgSend_bool(pasteboard, Sel_setData_forType, nsData, Type_Png);
                        return success;
                    }
                    finally
                    {
                        ReleaseNSObject(nsData);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard SetImageFromBytes error: {ex.Message}"));
                return false;
            }
        }

        // ======================================================================
        // Clear - Clear all clipboard contents
        // ======================================================================
        public bool Clear()
        {
            try
            {
                InvalidateCache();
                lock (_pasteboardLock)
                {
                    var pasteboard = GetGeneralPasteboard();

                    // [pasteboard clearContents] - single call, no double-clear
                    objc_msgSend(pasteboard, Sel_clearContents);

                    // Returns true whenever no exception was thrown; clearContents' own result is
                    // not examined.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard Clear error: {ex.Message}"));
                return false;
            }
        }

        // ======================================================================
        // SetTextAndHtml - Set both plain text and HTML on clipboard
        // ======================================================================
        public bool SetTextAndHtml(string text, string html)
        {
            try
            {
                InvalidateCache();
                lock (_pasteboardLock)
                {
                    var pasteboard = GetGeneralPasteboard();

                    // Clear existing contents
                    objc_msgSend(pasteboard, Sel_clearContents);

                    // Set plain text FIRST, then HTML (HTML has priority for paste commands)
                    nint tempText = IntPtr.Zero;
                    nint tempHtml = IntPtr.Zero;

                    try
                    {
                        // Null or empty text or HTML is skipped, so with both empty the pasteboard
                        // is left cleared and true is still returned. Individual
                        // setString:forType: results are not checked.
                        if (!string.IsNullOrEmpty(text))
                        {
                            tempText = CreateRetainedNSString(text);
                            objc_msgSend_bool(pasteboard, Sel_setString_forType, tempText, Type_PlainText);
                        }

                        if (!string.IsNullOrEmpty(html))
                        {
                            tempHtml = CreateRetainedNSString(html);
                            objc_msgSend_bool(pasteboard, Sel_setString_forType, tempHtml, Type_Html);
                        }

                        return true;
                    }
                    finally
                    {
                        ReleaseNSObject(tempText);
                        ReleaseNSObject(tempHtml);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard SetTextAndHtml error: {ex.Message}"));
                return false;
            }
        }

        // ======================================================================
        // SetAllFormats - Set text, HTML, and custom format on clipboard
        // ======================================================================
        public bool SetAllFormats(string text, string html, string customFormat, byte[] customData)
        {
            try
            {
                InvalidateCache();
                lock (_pasteboardLock)
                {
                    var pasteboard = GetGeneralPasteboard();

                    // Clear existing contents
                    objc_msgSend(pasteboard, Sel_clearContents);

                    // Set plain text FIRST, then HTML (HTML has priority for paste commands)
                    nint tempText = IntPtr.Zero;
                    nint tempHtml = IntPtr.Zero;
                    nint tempData = IntPtr.Zero;
                    nint tempCustomFormat = IntPtr.Zero;

                    try
                    {
                        if (!string.IsNullOrEmpty(text))
                        {
                            tempText = CreateRetainedNSString(text);
                            objc_msgSend_bool(pasteboard, Sel_setString_forType, tempText, Type_PlainText);
                        }

                        if (!string.IsNullOrEmpty(html))
                        {
                            tempHtml = CreateRetainedNSString(html);
                            objc_msgSend_bool(pasteboard, Sel_setString_forType, tempHtml, Type_Html);
                        }

                        // The custom entry is written only when both the format ID and the data
                        // are non-empty.
                        if (!string.IsNullOrEmpty(customFormat) && customData != null && customData.Length > 0)
                        {
                            tempData = CreateRetainedNSData(customData);
                            tempCustomFormat = CreateRetainedNSString(customFormat);
                            objc_msgSend_bool(pasteboard, Sel_setData_forType, tempData, tempCustomFormat);
                        }

                        return true;
                    }
                    finally
                    {
                        ReleaseNSObject(tempText);
                        ReleaseNSObject(tempHtml);
                        ReleaseNSObject(tempData);
                        ReleaseNSObject(tempCustomFormat);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard SetAllFormats error: {ex.Message}"));
                return false;
            }
        }

        // ======================================================================
        // Private helpers
        // ======================================================================

        /// <summary>
        /// Extract bytes from an NSData instance into a managed byte array.
        /// Does NOT release nsData — the caller (pasteboard) manages NSData ownership.
        /// </summary>
        private static byte[] ExtractBytesFromNSData(nint nsData)
        {
            int length = (int)objc_msgSend_nuint(nsData, Sel_length);
            // An empty NSData returns an empty array before bytes is requested, since bytes may be
            // NULL for zero length.
            if (length == 0) return Array.Empty<byte>();

            var bytesPtr = objc_msgSend(nsData, Sel_bytes);
            if (bytesPtr == IntPtr.Zero) return null;

            var managedBytes = new byte[length];
            Marshal.Copy(bytesPtr, managedBytes, 0, length);
            return managedBytes;
        }

        // ======================================================================
        // MULTI-SOURCE FILE METHODS - Check all common macOS file clipboard sources
        // ======================================================================

        /// <summary>
        /// Check if clipboard contains any file or folder paths
        /// Checks: public.file-url and NSFilenamesPboardType
        /// </summary>
        public bool HasFiles()
        {
            try
            {
                lock (_cacheLock)
                {
                    if (IsCacheValid() && _cachedContainsFormat.TryGetValue("__hasFiles__", out var cached))
                    {
                        return cached;
                    }
                }

                lock (_pasteboardLock)
                {
                    lock (_cacheLock)
                    {
                        if (IsCacheValid() && _cachedContainsFormat.TryGetValue("__hasFiles__", out var cached))
                        {
                            return cached;
                        }
                    }

                    var pasteboard = GetGeneralPasteboard();

                    // Check for file URL (modern macOS)
                    var fileUrlData = objc_msgSend(pasteboard, Sel_dataForType, Type_FileUrl);
                    // Only presence is checked here and the data is not parsed, so a URL that
                    // GetFilePaths rejects still counts as files.
                    if (fileUrlData != IntPtr.Zero)
                    {
                        lock (_cacheLock)
                        {
                            UpdateCacheTimestamp();
                            _cachedContainsFormat["__hasFiles__"] = true;
                        }
                        return true;
                    }

                    // Check for NSFilenamesPboardType (traditional file list)
                    var filenamesData = objc_msgSend(pasteboard, Sel_dataForType, Type_FilenamesPboard);
                    bool result = filenamesData != IntPtr.Zero;
                    lock (_cacheLock)
                    {
                        UpdateCacheTimestamp();
                        _cachedContainsFormat["__hasFiles__"] = result;
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard HasFiles error: {ex.Message}"));
                return false;
            }
        }

        /// <summary>
        /// Get file or folder paths from clipboard
        /// Checks NSFilenamesPboardType and public.file-url
        /// Returns array of paths or null if no files found
        /// </summary>
        public string[]? GetFilePaths()
        {
            try
            {
                // Not cached: each call reads and parses the pasteboard.
                lock (_pasteboardLock)
                {
                    var pasteboard = GetGeneralPasteboard();
                    return GetFilePathsInternal(pasteboard);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard GetFilePaths error: {ex.Message}"));
                return null;
            }
        }

        /// <summary>
        /// Parse property-list–encoded paths (NSFilenamesPboardType) using the native
        /// NSPropertyListSerialization API — no library dependency required.
        /// </summary>
        private static string[]? ParsePropertyListPaths(nint nsData)
        {
            try
            {
                // The class and selectors are looked up on each call. objc_getClass and
                // sel_registerName return the same handles every time.
                var nsPropertyListSerializationClass = objc_getClass("NSPropertyListSerialization");
                var selPropertyListWithData = sel_registerName("propertyListWithData:options:format:error:");
                var selCount = sel_registerName("count");
                var selObjectAtIndex = sel_registerName("objectAtIndex:");

                // [NSPropertyListSerialization propertyListWithData:options:format:error:]
                var plist = objc_msgSend(nsPropertyListSerializationClass, selPropertyListWithData,
                    nsData, 0u, IntPtr.Zero, IntPtr.Zero);
                // The format and error out-parameters are passed as NULL, so a failed parse shows
                // up only as nil here.
                if (plist == IntPtr.Zero)
                {
                    return null;
                }

                // Result is an NSArray of NSString paths
                int count = (int)objc_msgSend_nuint(plist, selCount);
                // The result is treated as an NSArray of NSString. It is not owned here and is not
                // released.
                if (count == 0)
                {
                    // Zero entries give an empty array, while entries that all convert to empty
                    // strings give null at the end. GetFilePathsInternal treats both as no result.
                    return Array.Empty<string>();
                }

                var paths = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    var nsPath = objc_msgSend(plist, selObjectAtIndex, (nuint)i);
                    if (nsPath != IntPtr.Zero)
                    {
                        // Convert NSString to C# string via UTF8String
                        var cStr = objc_msgSend(nsPath, Sel_UTF8String);
                        if (cStr != IntPtr.Zero)
                        {
                            var pathStr = Marshal.PtrToStringUTF8(cStr);
                            if (!string.IsNullOrEmpty(pathStr))
                                paths.Add(pathStr);
                        }
                    }
                }

                return paths.Count > 0 ? paths.ToArray() : null;
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create($"macOS clipboard ParsePropertyListPaths error: {ex.Message}"));
                return null;
            }
        }
    }
}
