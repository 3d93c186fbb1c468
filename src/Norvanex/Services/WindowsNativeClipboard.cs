/*
 * Reads and writes the Windows clipboard through Win32 calls for plain text, HTML, registered
 * custom formats, bitmaps and file-drop lists. Each write method does the same steps in order:
 * invalidate the static cache, take _clipboardLock, open the clipboard, empty it, place each
 * format through SetClipboardBytes, and close the clipboard in a finally block. Readers first try
 * a cache that lasts 200 ms and is keyed by the clipboard sequence number, and open the clipboard
 * only when that misses, then store what they read. Images are read as DIB data and turned into
 * PNG with SkiaSharp, or loaded from image files listed on the clipboard, and are written back as
 * 32-bit bottom-up DIBs. Every public method catches exceptions, logs them and returns false or
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using TheBrain.Sys.Logging;

namespace Norvanex.Services
{
    /// <summary>
    /// Windows implementation of INativeClipboard using Win32 clipboard API.
    /// </summary>
    public class WindowsNativeClipboard : INativeClipboard
    {
        /// <summary>
        /// Shared by every instance and every static helper, so all log lines from this class go to
        /// one named logger.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger("Norvanex.WindowsNativeClipboard");

        #region Cache and Sequence Number Tracking

        /// <summary>
        /// Guards the cache fields below. When code holds both locks, it always takes
        /// _clipboardLock first and _cacheLock inside it, never the other way round, so the two
        /// cannot deadlock each other.
        /// </summary>
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Serializes the OpenClipboard/CloseClipboard pairs of all instances in this process. The
        /// lock is static because the Win32 clipboard is a single resource.
        /// </summary>
        private static readonly object _clipboardLock = new object(); // Synchronizes clipboard operations
        /// <summary>
        /// Sequence number of the clipboard contents the cached values belong to. InvalidateCache
        /// sets it to 0 and clears every entry, so a lookup after a write always misses.
        /// </summary>
        private static uint _cacheSequenceNumber = 0;
        /// <summary>
        /// Time of the last cache store or refresh, in UTC. It is compared against CacheDuration.
        /// </summary>
        private static DateTime _cacheTime = DateTime.MinValue;
        /// <summary>
        /// Bounds how stale a cached answer can be even when the sequence number matches. For
        /// example, a read at t=0 with sequence 42 is served again at t=150 ms if the sequence is
        /// still 42, but at t=250 ms the clipboard is read again.
        /// </summary>
        private static readonly TimeSpan CacheDuration = TimeSpan.FromMilliseconds(200); // Short cache

        // Cache storage - reused by all methods
        private static string? _cachedText;
        /// <summary>
        /// Null means nothing is cached, so a cached false can still be told apart from a missing
        /// entry.
        /// </summary>
        private static bool? _cachedHasImage;
        /// <summary>
        /// Keyed by format name. HasFiles also stores its answer here under the key "__hasFiles__",
        /// in the same dictionary as ContainsFormat.
        /// </summary>
        private static readonly Dictionary<string, bool> _cachedContainsFormat = new Dictionary<string, bool>();
        /// <summary>
        /// Holds the byte array GetData returned, keyed by format name. A cache hit hands back that
        /// same array instance, so callers should not change it.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _cachedData = new Dictionary<string, byte[]>();

        /// <summary>
        /// Checks if cache is still valid based on sequence number and time
        /// Uses provided seqNum to avoid redundant Win32 calls
        /// </summary>
        private static bool IsCacheValidUnsafe(uint seqNum)
        {
            // The caller must already hold _cacheLock and must pass a sequence number it read
            // itself. The cache counts as valid only when the number matches the cached one and
            // less than CacheDuration has passed since the last store.
            return seqNum == _cacheSequenceNumber && (DateTime.UtcNow - _cacheTime) < CacheDuration;
        }

        /// <summary>
        /// Checks if cache is still valid based on sequence number and time
        /// </summary>
        private static bool IsCacheValid()
        {
            // The sequence number is read before the lock is taken, so the Win32 call does not run
            // while _cacheLock is held.
            uint currentSeqNum = GetClipboardSequenceNumber();
            lock (_cacheLock)
            {
                return IsCacheValidUnsafe(currentSeqNum);
            }
        }

        private static void InvalidateCache()
        {
            lock (_cacheLock)
            {
                // Resetting the number together with clearing the entries means no later lookup
                // can match data that predates a write made through this class.
                _cacheSequenceNumber = 0;
                _cachedText = null;
                _cachedHasImage = null;
                _cachedContainsFormat.Clear();
                _cachedData.Clear();
            }
        }

        /// <summary>
        /// Updates cache timestamp and sequence number if needed
        /// Uses provided seqNum to avoid redundant Win32 calls
        /// </summary>
        private static void UpdateCacheTimestampUnsafe(uint seqNum)
        {
            // A different sequence number means the clipboard changed since the last store, so
            // every cached entry is dropped before the new value is written. With the same number
            // the other entries are kept. Either way the timestamp is reset, which renews the 200
            // ms window for all entries, not only the one being stored.
            if (seqNum != _cacheSequenceNumber)
            {
                // Clipboard changed - invalidate stale data
                _cachedText = null;
                _cachedHasImage = null;
                _cachedContainsFormat.Clear();
                _cachedData.Clear();
            }
            // This runs after the clearing step, so the entries that remain always belong to
            // seqNum.
            _cacheSequenceNumber = seqNum;
            _cacheTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Updates cache timestamp and sequence number if needed
        /// </summary>
        private static void UpdateCacheTimestamp()
        {
            uint currentSeqNum = GetClipboardSequenceNumber();
            lock (_cacheLock)
            {
                UpdateCacheTimestampUnsafe(currentSeqNum);
            }
        }

        #endregion

        #region Win32 Clipboard API

        // Standard clipboard formats
        private const uint CF_UNICODETEXT = 13;
        /// <summary>
        /// Besides DIB, GetImage and HasImage also accept this format, which has a larger header.
        /// </summary>
        private const uint CF_DIB = 8;          // Device-independent bitmap
        private const uint CF_DIBV5 = 17;       // BITMAPV5HEADER format
        private const uint CF_HDROP = 15;

        // Global memory flags
        private const uint GMEM_MOVEABLE = 0x0002;

        /// <summary>
        /// SetLastError is set so Marshal.GetLastWin32Error could report why a call failed. None of
        /// the shown methods read it; they only check the return values.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint RegisterClipboardFormat(string lpszFormat);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UIntPtr GlobalSize(IntPtr hMem);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool IsClipboardFormatAvailable(uint format);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetClipboardSequenceNumber();

        /// <summary>
        /// When iFile is 0xFFFFFFFF the call returns the number of files. When lpszFile is null it
        /// returns the length of file iFile in characters, without the terminator. Otherwise it
        /// copies at most cch characters, terminator included.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern uint DragQueryFile(IntPtr hDrop, uint iFile, StringBuilder? lpszFile, uint cch);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        /// <summary>
        /// DROPFILES struct for CF_HDROP
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DROPFILES
        {
            /// <summary>
            /// Byte offset from the start of the structure to the list of file names, as laid out
            /// by the CF_HDROP format.
            /// </summary>
            public uint pFiles;
            public int pt_x;
            public int pt_y;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fNC;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fWide;
        }

        #endregion

        #region Text Operations

        /// <summary>
        /// Replaces all clipboard contents with the text in CF_UNICODETEXT. It returns true once
        /// the data is handed to SetClipboardBytes, which does not report its own failures.
        /// </summary>
        public bool SetText(string text)
        {
            try
            {
                // The cache is cleared before the write, so a read on another thread cannot return
                // text cached from the old contents once this call begins.
                InvalidateCache();
                
                lock (_clipboardLock)
                {
                    // A null owner window is passed. The call fails if another process has the
                    // clipboard open, and this method then returns false without retrying.
                    if (!OpenClipboard(IntPtr.Zero))
                    {
                        Logger.Error(LogMessage.Create("Failed to open clipboard for SetText"));
                        return false;
                    }

                    try
                    {
                        // Formats that were on the clipboard before are removed, so after this
                        // call the clipboard holds only the text.
                        EmptyClipboard();

                        // Convert to Unicode and add null terminator
                        byte[] textBytes = Encoding.Unicode.GetBytes(text + "\0");
                        // The text is UTF-16LE with a terminating null, as CF_UNICODETEXT
                        // requires. For example, "Hi" becomes 6 bytes: 2 per character plus 2 for
                        // the terminator.
                        SetClipboardBytes(CF_UNICODETEXT, textBytes);

                        return true;
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard SetText error: " + ex.Message));
                return false;
            }
        }

        public string? GetText()
        {
            try
            {
                // This first check runs without _clipboardLock, so a cache hit never waits behind
                // another thread's clipboard access.
                uint currentSeqNum = GetClipboardSequenceNumber();
                
                lock (_cacheLock)
                {
                    // Only a non-null _cachedText counts as a hit. A result of null (no text on
                    // the clipboard) is never cached, so it is looked up again on every call.
                    if (IsCacheValidUnsafe(currentSeqNum) && _cachedText != null)
                    {
                        return _cachedText;
                    }
                }

                // Threads that missed the cache queue up here. The check is repeated under this
                // lock because the thread ahead may have just filled the cache.
                lock (_clipboardLock)
                {
                    // The sequence number is read again because the contents may have changed
                    // while this thread waited for the lock.
                    currentSeqNum = GetClipboardSequenceNumber();
                    lock (_cacheLock)
                    {
                        if (IsCacheValidUnsafe(currentSeqNum) && _cachedText != null)
                        {
                            return _cachedText;
                        }
                    }

                    // The clipboard stays open until the finally at the end of this block, which
                    // also covers the early returns below.
                    if (!OpenClipboard(IntPtr.Zero))
                    {
                        Logger.Error(LogMessage.Create("Failed to open clipboard for GetText"));
                        return null;
                    }

                    try
                    {
                        // Returns null when there is no Unicode text, without touching the cache.
                        if (!IsClipboardFormatAvailable(CF_UNICODETEXT))
                        {
                            return null;
                        }

                        IntPtr hMem = GetClipboardData(CF_UNICODETEXT);
                        if (hMem == IntPtr.Zero)
                        {
                            return null;
                        }

                        IntPtr ptr = GlobalLock(hMem);
                        if (ptr == IntPtr.Zero)
                        {
                            return null;
                        }

                        try
                        {
                            // Reads UTF-16 characters up to the first null. The clipboard still
                            // owns hMem; it is locked only for the time of this copy.
                            string text = Marshal.PtrToStringUni(ptr) ?? string.Empty;
                            // The text is stored under the sequence number current after the read,
                            // which keeps it tied to the contents it came from.
                            currentSeqNum = GetClipboardSequenceNumber();
                            lock (_cacheLock)
                            {
                                // This may clear other cached entries if the sequence moved on,
                                // and then stores the text against the new number.
                                UpdateCacheTimestampUnsafe(currentSeqNum);
                                _cachedText = text;
                            }
                            return text;
                        }
                        finally
                        {
                            GlobalUnlock(hMem);
                        }
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard GetText error: " + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Registers formatId (or gets its existing ID) and writes the raw bytes as the only format
        /// on the clipboard. No terminator or header is added.
        /// </summary>
        public bool SetData(string formatId, byte[] data)
        {
            try
            {
                InvalidateCache();
                
                lock (_clipboardLock)
                {
                    if (!OpenClipboard(IntPtr.Zero))
                    {
                        Logger.Error(LogMessage.Create("Failed to open clipboard for SetData"));
                        return false;
                    }

                    try
                    {
                        EmptyClipboard();
                        // RegisterClipboardFormat returns the same ID for the same name in every
                        // process, so a reader that uses the same name finds this data.
                        uint format = RegisterClipboardFormat(formatId);
                        SetClipboardBytes(format, data);
                        return true;
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard SetData error: " + ex.Message));
                return false;
            }
        }

        #endregion

        #region Image Operations

        /// <summary>
        /// Reports an image when a DIB or DIBV5 bitmap is present, or when a file drop lists at
        /// least one file whose extension IsImageFile accepts.
        /// </summary>
        public bool HasImage()
        {
            try
            {
                uint currentSeqNum = GetClipboardSequenceNumber();
                
                lock (_cacheLock)
                {
                    if (IsCacheValidUnsafe(currentSeqNum) && _cachedHasImage.HasValue)
                    {
                        return _cachedHasImage.Value;
                    }
                }

                // IsClipboardFormatAvailable is called without opening the clipboard, so this
                // check does not take _clipboardLock.
                bool hasImage = IsClipboardFormatAvailable(CF_DIB) || IsClipboardFormatAvailable(CF_DIBV5);

                // Also check for file paths that might be images (copying images from Explorer)
                if (!hasImage && IsClipboardFormatAvailable(CF_HDROP))
                {
                    string[]? filePaths = GetFilePaths();
                    if (filePaths != null)
                    {
                        hasImage = filePaths.Any(path => IsImageFile(path));
                    }
                }

                // The result is cached only when the sequence number is unchanged since the start
                // of the check. If the clipboard changed in between, the answer is returned but
                // not stored.
                uint afterSeqNum = GetClipboardSequenceNumber();
                if (afterSeqNum == currentSeqNum)
                {
                    lock (_cacheLock)
                    {
                        UpdateCacheTimestampUnsafe(afterSeqNum);
                        _cachedHasImage = hasImage;
                    }
                }
                
                return hasImage;
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard HasImage error: " + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Decides by file extension only, ignoring case, so "photo.PNG" counts and the file's
        /// contents are never read. Null, empty or extensionless paths return false.
        /// </summary>
        private static bool IsImageFile(string? filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            // Path.GetExtension keeps the leading dot and returns an empty string when there is no
            // extension, so the list below needs the dot.
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            return ext is ".jpg" or ".png" or ".gif" or ".bmp" or ".tif" or ".ico" or ".jpeg" or ".tiff" or ".webp";
        }

        /// <summary>
        /// Returns PNG bytes. It prefers a DIBV5 bitmap, then a DIB, and otherwise loads the first
        /// image file listed in a file drop. This method does not use the cache.
        /// </summary>
        public byte[]? GetImage()
        {
            try
            {
                lock (_clipboardLock)
                {
                    if (!OpenClipboard(IntPtr.Zero))
                    {
                        Logger.Error(LogMessage.Create("Failed to open clipboard for GetImage"));
                        return null;
                    }

                    try
                    {
                        // When DIBV5 is missing this falls back to CF_DIB. The check below then
                        // confirms that one of them is actually present.
                        uint format = IsClipboardFormatAvailable(CF_DIBV5) ? CF_DIBV5 : CF_DIB;

                        if (IsClipboardFormatAvailable(format))
                        {
                            IntPtr hMem = GetClipboardData(format);
                            if (hMem != IntPtr.Zero)
                            {
                                // GlobalSize reports the size of the whole memory block, so the
                                // copy below covers the block as the system allocated it.
                                var size = GlobalSize(hMem);
                                int byteCount = (int)size.ToUInt64();
                                if (byteCount > 0)
                                {
                                    IntPtr ptr = GlobalLock(hMem);
                                    if (ptr != IntPtr.Zero)
                                    {
                                        try
                                        {
                                            var dibData = new byte[byteCount];
                                            // The DIB bytes are copied out while the block is
                                            // locked. The conversion below works only on this
                                            // managed copy.
                                            Marshal.Copy(ptr, dibData, 0, byteCount);

                                            // Convert DIB to PNG
                                            return ConvertDibToPng(dibData);
                                        }
                                        finally
                                        {
                                            GlobalUnlock(hMem);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // When a DIB was found and read, the method has already returned with the
                        // converted result, even if that result is null. Execution reaches the
                        // file fallback only when no bitmap could be read.
                        CloseClipboard();
                    }
                }

                // Fallback: Check if clipboard contains image files
                return GetImageFromClipboardFiles();
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard GetImage error: " + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Loads the first image file named in the clipboard file drop and re-encodes it as PNG. It
        /// opens the clipboard through GetFilePaths, which is why GetImage calls it only after
        /// closing the clipboard itself.
        /// </summary>
        private byte[]? GetImageFromClipboardFiles()
        {
            string[]? filePaths = GetFilePaths();
            if (filePaths == null)
            {
                return null;
            }

            // Find the first image file
            string? imagePath = filePaths.FirstOrDefault(IsImageFile);
            // Files that have an image extension but no longer exist on disk give null. Later
            // image files in the list are not tried.
            if (imagePath == null || !File.Exists(imagePath))
            {
                return null;
            }

            try
            {
                // Decode works out the format from the file contents, not the extension, and
                // returns null for data it cannot decode.
                using (var bitmap = SkiaSharp.SKBitmap.Decode(imagePath))
                {
                    if (bitmap == null)
                    {
                        Logger.Error(LogMessage.Create("Failed to decode image file: " + imagePath));
                        return null;
                    }

                    // Encode as PNG
                    using (var image = SkiaSharp.SKImage.FromBitmap(bitmap))
                    using (var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                    {
                        return data.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Failed to load image from file '" + imagePath + "': " + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Anything shorter than a 40-byte BITMAPINFOHEADER is rejected. Otherwise it tries the
        /// BMP-wrapping route first and uses manual pixel parsing only when that gives null.
        /// </summary>
        private static byte[]? ConvertDibToPng(byte[] dibData)
        {
            // The header fields read later need at least these 40 bytes to be present.
            if (dibData.Length < BitmapInfoHeaderSize)
            {
                return null;
            }

            // First, try to interpret the DIB data as a full BMP by adding the file header
            // This is the most reliable approach for preserving color fidelity
            byte[]? pngResult = TryConvertDibViaBmpFormat(dibData);
            if (pngResult != null)
            {
                return pngResult;
            }

            // Fallback to manual DIB parsing if BMP format fails
            return TryConvertDibManually(dibData);
        }

        /// <summary>
        /// Attempt to convert a DIB to PNG by treating it as BMP format (adds file header)
        /// </summary>
        private static byte[]? TryConvertDibViaBmpFormat(byte[] dibData)
        {
            // Puts a 14-byte BITMAPFILEHEADER in front of the clipboard DIB so SkiaSharp's BMP
            // decoder can read it. The only value it has to work out is where the pixels start.
            try
            {
                // Parse the DIB header to get dimensions and compute pixel data offset
                using (var headerStream = new MemoryStream(dibData))
                using (var headerReader = new BinaryReader(headerStream))
                {
                    // DIB header - what we read here IS part of the DIB structure
                    int biSize = headerReader.ReadInt32();           // DWORD biSize
                    int width = headerReader.ReadInt32();            // LONG biWidth
                    int height = headerReader.ReadInt32();           // LONG biHeight
                    // biPlanes is read only to move past it to biBitCount.
                    headerReader.ReadInt16(); // biPlanes
                    short bitCount = headerReader.ReadInt16(); // biBitCount

                    // Calculate header size: DIB header + palette (if any)
                    int dibHeaderSize = biSize;
                    // Formats of 8 bits or fewer are assumed to carry a full palette of 2^bitCount
                    // entries of 4 bytes each. For example, an 8-bit DIB with a 40-byte header
                    // gives 40 + 256 × 4 = 1064 bytes before the pixels.
                    if (bitCount <= 8)
                    {
                        int colorsUsed = (1 << bitCount) * 4; // Standard palette
                        dibHeaderSize += colorsUsed;
                    }

                    // Create a BMP with proper file header + DIB header + pixel data
                    // BMP file header is 14 bytes, so we need to shift all DIB data
                    int totalSize = 14 + dibData.Length;
                    // The result is the DIB unchanged, shifted by 14 bytes. For example, a
                    // 1000-byte DIB gives a 1014-byte BMP with a file size field of 1014.
                    byte[] bmpData = new byte[totalSize];

                    // BITMAPFILEHEADER (14 bytes)
                    bmpData[0] = (byte)'B';
                    bmpData[1] = (byte)'M';
                    // BitConverter writes in the machine's byte order, which is little-endian on
                    // Windows and so matches the BMP layout. Bytes 6 to 9 are the reserved fields
                    // and stay zero.
                    BitConverter.GetBytes(totalSize).CopyTo(bmpData, 2);  // File size
                    // For a 32-bit DIB with a 40-byte header and no palette, this offset is 14 +
                    // 40 = 54. For the 8-bit example above it is 14 + 1064 = 1078.
                    BitConverter.GetBytes(14 + dibHeaderSize).CopyTo(bmpData, 10);  // bfOffBits points to pixel data after BMP header + DIB header

                    // Copy DIB data as-is (unmodified)
                    dibData.CopyTo(bmpData, 14);

                    // Decode BMP via SkiaSharp (preserves full color fidelity)
                    using (var sourceBitmap = SkiaSharp.SKBitmap.Decode(bmpData))
                    {
                        // A null here means SkiaSharp could not decode the data. The method then
                        // returns null so the caller falls back to manual parsing.
                        if (sourceBitmap != null)
                        {
                            // Encode to PNG directly from the original bitmap
                            using (var image = SkiaSharp.SKImage.FromBitmap(sourceBitmap))
                            using (var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                            {
                                return data.ToArray();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(LogMessage.Create("BMP format conversion failed, trying manual: " + ex.Message));
            }
            return null;
        }

        /// <summary>
        /// Manual DIB parsing as fallback
        /// </summary>
        private static byte[]? TryConvertDibManually(byte[] dibData)
        {
            // Handles only uncompressed (BI_RGB) or BI_BITFIELDS DIBs of 24 or 32 bits. Pixels are
            // copied one by one into a BGRA bitmap, which is then encoded as PNG.
            try
            {
                using (var stream = new MemoryStream(dibData))
                using (var reader = new BinaryReader(stream))
                {
                    // BITMAPINFOHEADER structure
                    int headerSize = reader.ReadInt32();
                    int width = reader.ReadInt32();
                    int height = reader.ReadInt32();
                    reader.ReadInt16(); // planes
                    short bitCount = reader.ReadInt16();
                    // Compression 0 is BI_RGB and 3 is BI_BITFIELDS. Other values, such as palette
                    // or compressed formats, are rejected below.
                    int compression = reader.ReadInt32();

                    // Support 24-bit and 32-bit uncompressed
                    if ((compression != 0 && compression != 3) || (bitCount != 24 && bitCount != 32))
                    {
                        Logger.Error(LogMessage.Create($"Unsupported DIB format for manual conversion: {bitCount}-bit, compression={compression}"));
                        return null;
                    }

                    // Determine orientation
                    bool isTopDown = height < 0;
                    height = Math.Abs(height);

                    // Skip bitmask headers if present
                    int pixelDataOffset = headerSize;
                    // For BI_BITFIELDS, three 4-byte color masks follow the header. The masks are
                    // skipped and the channels are still read in B, G, R order.
                    if (compression == 3) // BI_BITFIELDS
                    {
                        pixelDataOffset += 12;
                    }

                    // Calculate stride
                    int bytesPerPixel = bitCount / 8;
                    // Each DIB row is padded to a multiple of 4 bytes. For example, width 3 at 24
                    // bits gives 9 bytes, rounded up to 12.
                    int rowSize = (width * bytesPerPixel + 3) & ~3;

                    // Checks that the rows fit in the buffer before any pixel is read. This keeps
                    // the span indexing below within range.
                    if (pixelDataOffset + (rowSize * height) > dibData.Length)
                    {
                        Logger.Error(LogMessage.Create($"DIB data too small: expected {pixelDataOffset + (rowSize * height)}, got {dibData.Length}"));
                        return null;
                    }

                    // The span starts at the first pixel, so row offsets below are counted from
                    // there.
                    var pixelData = dibData.AsSpan(pixelDataOffset);

                    // Create SkiaSharp bitmap
                    using var bitmap = new SkiaSharp.SKBitmap(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);

                    // Copy pixel data - convert from BGR(A) to BGRA
                    for (int y = 0; y < height; y++)
                    {
                        // Bottom-up DIBs, which have a positive height, store the last screen row
                        // first. For example, with height 4, output row 0 reads source row 3.
                        // Top-down data is read in order.
                        int srcRow = isTopDown ? y : (height - 1 - y);
                        int srcOffset = srcRow * rowSize;

                        for (int x = 0; x < width; x++)
                        {
                            int pixelOffset = srcOffset + x * bytesPerPixel;
                            byte b = pixelData[pixelOffset];
                            byte g = pixelData[pixelOffset + 1];
                            byte r = pixelData[pixelOffset + 2];
                            // 24-bit pixels get full opacity. 32-bit pixels keep their fourth byte
                            // as alpha.
                            byte a = bytesPerPixel == 4 ? pixelData[pixelOffset + 3] : (byte)255;

                            // SetPixel is called once for each pixel, so the time this takes grows
                            // with width × height.
                            bitmap.SetPixel(x, y, new SkiaSharp.SKColor(r, g, b, a));
                        }
                    }

                    // Encode as PNG
                    using (var image = SkiaSharp.SKImage.FromBitmap(bitmap))
                    using (var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100))
                    {
                        return data.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Manual DIB conversion failed: " + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Set an image on the clipboard from a file path (used for testing)
        /// </summary>
        /// <param name="filePath">Path to the image file</param>
        /// <returns>True if successful</returns>
        public bool SetImageFromFile(string filePath)
        {
            try
            {
                // The file is read whole, and decoding is left to SetImageFromBytes, so any format
                // SkiaSharp can decode is accepted.
                if (!File.Exists(filePath))
                {
                    Logger.Error(LogMessage.Create("Image file not found: " + filePath));
                    return false;
                }

                // Read the file
                byte[] fileData = File.ReadAllBytes(filePath);

                // Use existing SetImageFromBytes method
                return SetImageFromBytes(fileData);
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard SetImageFromFile error: " + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Set an image on the clipboard from PNG/JPEG/etc encoded bytes
        /// </summary>
        /// <param name="imageData">The encoded image data (PNG, JPEG, etc)</param>
        /// <returns>True if successful</returns>
        public bool SetImageFromBytes(byte[] imageData)
        {
            try
            {
                // Decoding and DIB conversion happen before the cache is cleared or the clipboard
                // is opened. If they fail, the clipboard keeps its old contents and is never held
                // during the slow work.
                if (imageData == null || imageData.Length == 0)
                {
                    Logger.Error(LogMessage.Create("SetImageFromBytes called with null or empty data"));
                    return false;
                }

                // Decode the image using SkiaSharp
                using (var bitmap = SkiaSharp.SKBitmap.Decode(imageData))
                {
                    if (bitmap == null)
                    {
                        Logger.Error(LogMessage.Create("Failed to decode image bytes for SetImageFromBytes"));
                        return false;
                    }

                    // Convert to DIB (Device-Independent Bitmap) format for Windows clipboard
                    byte[]? dibData = ConvertToDib(bitmap);
                    if (dibData == null)
                    {
                        Logger.Error(LogMessage.Create("Failed to convert image bytes to DIB"));
                        return false;
                    }

                    // The cache is cleared only once valid DIB data exists, just before the write.
                    InvalidateCache();

                    lock (_clipboardLock)
                    {
                        if (!OpenClipboard(IntPtr.Zero))
                        {
                            Logger.Error(LogMessage.Create("Failed to open clipboard for SetImageFromBytes"));
                            return false;
                        }

                        try
                        {
                            EmptyClipboard();
                            SetClipboardBytes(CF_DIB, dibData);
                            return true;
                        }
                        finally
                        {
                            CloseClipboard();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard SetImageFromBytes error: " + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Builds a 40-byte BITMAPINFOHEADER plus 32-bit bottom-up pixel rows from the bitmap. When
        /// the bitmap is not Bgra8888 it is first copied into that color type.
        /// </summary>
        private static byte[]? ConvertToDib(SkiaSharp.SKBitmap bitmap)
        {
            // When the source is already Bgra8888 the same instance is used without copying, and a
            // null result from Copy makes the method return null.
            using (var argbBitmap = bitmap.ColorType == SkiaSharp.SKColorType.Bgra8888
                ? bitmap
                : bitmap.Copy(SkiaSharp.SKColorType.Bgra8888))
            {
                if (argbBitmap == null) return null;

                int width = argbBitmap.Width;
                int height = argbBitmap.Height;
                // 32-bit rows are always a multiple of 4 bytes, so no row padding is needed. For
                // example, a 2×2 image gives a stride of 8, an imageSize of 16, and 56 bytes in
                // all.
                int stride = width * 4;
                int imageSize = stride * height;
                var dibHeaderSize = BitmapInfoHeaderSize;

                var dibData = new byte[dibHeaderSize + imageSize];
                using (var memoryStream = new MemoryStream(dibData))
                using (var writer = new BinaryWriter(memoryStream))
                {
                    // The writer writes straight into dibData, since the MemoryStream wraps that
                    // fixed array. The 11 fields take exactly 40 bytes: biSize, width, a positive
                    // height (bottom-up), planes 1, 32 bits, BI_RGB, the image size, two
                    // resolutions of 0, and zero palette counts.
                    writer.Write(BitmapInfoHeaderSize);
                    writer.Write(width);
                    writer.Write(height);
                    writer.Write((short)1);
                    writer.Write((short)32);
                    // Compression 0 is BI_RGB: the pixels are stored uncompressed in BGRA byte
                    // order, which is the same order as Bgra8888.
                    writer.Write(0);
                    writer.Write(imageSize);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                }

                // Reads the bitmap's pixel memory in place, with rows assumed to be width × 4
                // bytes apart.
                var pixelBytes = argbBitmap.GetPixelSpan();

                for (int y = 0; y < height; y++)
                {
                    int srcOffset = y * stride;
                    // Rows are written in reverse order because the positive height marks the DIB
                    // as bottom-up. For height 2, source row 0 goes to the second row after the
                    // header.
                    int dstOffset = dibHeaderSize + (height - 1 - y) * stride;
                    pixelBytes.Slice(srcOffset, stride).CopyTo(dibData.AsSpan(dstOffset, stride));
                }

                return dibData;
            }
        }

        /// <summary>
        /// Size of BITMAPINFOHEADER. It is both the minimum size ConvertDibToPng accepts and the
        /// header length ConvertToDib writes.
        /// </summary>
        private const int BitmapInfoHeaderSize = 40;

        #endregion

        #region Clipboard Management

        /// <summary>
        /// Empties the clipboard of every format. The cache is cleared first so that no read
        /// returns the old contents.
        /// </summary>
        public bool Clear()
        {
            try
            {
                InvalidateCache();
                
                lock (_clipboardLock)
                {
                    if (!OpenClipboard(IntPtr.Zero))
                    {
                        Logger.Error(LogMessage.Create("Failed to open clipboard for Clear"));
                        return false;
                    }

                    try
                    {
                        EmptyClipboard();
                        return true;
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard Clear error: " + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Writes plain text and HTML in one open/close pair, so other programs see both formats
        /// appear together. An empty argument skips its format; if both are empty the clipboard is
        /// only emptied and true is still returned.
        /// </summary>
        public bool SetTextAndHtml(string text, string html)
        {
            try
            {
                InvalidateCache();
                
                lock (_clipboardLock)
                {
                    if (!OpenClipboard(IntPtr.Zero))
                    {
                        Logger.Error(LogMessage.Create("Failed to open clipboard for SetTextAndHtml"));
                        return false;
                    }

                    try
                    {
                        // Everything is emptied first, so the clipboard holds only the formats
                        // placed below.
                        EmptyClipboard();

                        // Set plain text first if provided
                        if (!string.IsNullOrEmpty(text))
                        {
                            byte[] textBytes = Encoding.Unicode.GetBytes(text + "\0");
                            SetClipboardBytes(CF_UNICODETEXT, textBytes);
                        }

                        // For HTML, wrap in Windows HTML Clipboard Format if HTML is provided
                        if (!string.IsNullOrEmpty(html))
                        {
                            // "HTML Format" is the registered name other Windows programs look for
                            // when reading HTML.
                            uint htmlFormat = RegisterClipboardFormat("HTML Format");
                            string wrappedHtml = CreateWindowsHtmlFormat(html);
                            // The payload is UTF-8 because the offsets in the header that
                            // CreateWindowsHtmlFormat writes are counted in UTF-8 bytes. A null
                            // terminator follows the HTML and lies past EndHTML.
                            byte[] htmlBytes = Encoding.UTF8.GetBytes(wrappedHtml + "\0");
                            SetClipboardBytes(htmlFormat, htmlBytes);
                        }

                        return true;
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard SetTextAndHtml error: " + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Sets multiple clipboard formats atomically using a single OpenClipboard/CloseClipboard pair
        /// </summary>
        public bool SetAllFormats(string? text, string? html, string? customFormat, byte[]? customData)
        {
            // Same pattern as SetTextAndHtml, plus one optional custom format. Each format is
            // written only if its input is non-empty, and all of them appear in one open/close
            // pair.
            try
            {
                InvalidateCache();
                
                lock (_clipboardLock)
                {
                    if (!OpenClipboard(IntPtr.Zero))
                    {
                        Logger.Error(LogMessage.Create("Failed to open clipboard"));
                        return false;
                    }

                    try
                    {
                        // Formats not supplied to this call are removed here, not left over from
                        // earlier contents.
                        EmptyClipboard();

                        // Set plain text first if provided
                        if (!string.IsNullOrEmpty(text))
                        {
                            byte[] textBytes = Encoding.Unicode.GetBytes(text + "\0");
                            SetClipboardBytes(CF_UNICODETEXT, textBytes);
                        }

                        // Set HTML format if provided
                        if (!string.IsNullOrEmpty(html))
                        {
                            uint htmlFormat = RegisterClipboardFormat("HTML Format");
                            string wrappedHtml = CreateWindowsHtmlFormat(html);
                            byte[] htmlBytes = Encoding.UTF8.GetBytes(wrappedHtml + "\0");
                            SetClipboardBytes(htmlFormat, htmlBytes);
                        }

                        // Set custom format if provided
                        if (!string.IsNullOrEmpty(customFormat) && customData != null && customData.Length > 0)
                        {
                            // The custom format is written only when both the name and the data
                            // are non-empty. For example, a name with an empty array adds nothing.
                            uint customFormatId = RegisterClipboardFormat(customFormat);
                            SetClipboardBytes(customFormatId, customData);
                        }

                        return true;
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard error: " + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Copies data into movable global memory and hands it to the clipboard under format. The
        /// clipboard must already be open and emptied by the caller.
        /// </summary>
        private static void SetClipboardBytes(uint format, byte[] data)
        {
            // Clipboard data must live in GMEM_MOVEABLE memory. If the allocation fails the format
            // is not placed, and nothing is reported to the caller.
            IntPtr hMem = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)data.Length);
            if (hMem == IntPtr.Zero)
            {
                return;
            }

            // A movable block must be locked to get a usable address. If locking fails the block
            // is freed here, because it was never handed to the clipboard.
            IntPtr ptr = GlobalLock(hMem);
            if (ptr == IntPtr.Zero)
            {
                GlobalFree(hMem);
                return;
            }

            // The block is unlocked before SetClipboardData, because the clipboard needs an
            // unlocked handle.
            Marshal.Copy(data, 0, ptr, data.Length);
            GlobalUnlock(hMem);

            // Note: Ownership of hMem is transferred to the clipboard on success.
            // If SetClipboardData fails, the memory may leak, but this is rare.
            SetClipboardData(format, hMem);
        }

        #endregion

        #region Custom Format & File Operations

        /// <summary>
        /// Checks whether a format with this registered name is on the clipboard. Answers are
        /// cached per name in the same way HasImage caches its result.
        /// </summary>
        public bool ContainsFormat(string formatId)
        {
            try
            {
                uint currentSeqNum = GetClipboardSequenceNumber();
                
                lock (_cacheLock)
                {
                    if (IsCacheValidUnsafe(currentSeqNum) && _cachedContainsFormat.TryGetValue(formatId, out bool cachedValue))
                    {
                        return cachedValue;
                    }
                }

                // Registering the name gives its shared format ID; a name that is already
                // registered returns the same ID.
                uint format = RegisterClipboardFormat(formatId);
                bool result = IsClipboardFormatAvailable(format);
                
                // As in HasImage, the answer is cached only if the clipboard did not change while
                // it was being checked.
                uint afterSeqNum = GetClipboardSequenceNumber();
                if (afterSeqNum == currentSeqNum)
                {
                    lock (_cacheLock)
                    {
                        UpdateCacheTimestampUnsafe(afterSeqNum);
                        _cachedContainsFormat[formatId] = result;
                    }
                }
                
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard ContainsFormat error: " + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Gets data for a specific clipboard format by name
        /// </summary>
        public byte[]? GetData(string formatId)
        {
            // Returns a copy of the raw bytes stored under a named format, or null if the format
            // is missing or cannot be read. It uses the same two-stage cache check as GetText.
            try
            {
                uint currentSeqNum = GetClipboardSequenceNumber();
                
                lock (_cacheLock)
                {
                    if (IsCacheValidUnsafe(currentSeqNum) && _cachedData.TryGetValue(formatId, out byte[]? cachedBytes))
                    {
                        return cachedBytes;
                    }
                }

                // The cache is checked a second time under _clipboardLock, because a thread that
                // got the lock earlier may already have stored this format.
                lock (_clipboardLock)
                {
                    currentSeqNum = GetClipboardSequenceNumber();
                    lock (_cacheLock)
                    {
                        if (IsCacheValidUnsafe(currentSeqNum) && _cachedData.TryGetValue(formatId, out byte[]? existingBytes))
                        {
                            return existingBytes;
                        }
                    }

                    if (!OpenClipboard(IntPtr.Zero))
                    {
                        Logger.Error(LogMessage.Create("Failed to open clipboard for GetData"));
                        return null;
                    }

                    try
                    {
                        // No availability check is made here. A missing format makes
                        // GetClipboardData return a zero handle, which leads to a null result.
                        uint format = RegisterClipboardFormat(formatId);
                        IntPtr hMem = GetClipboardData(format);

                        if (hMem == IntPtr.Zero)
                        {
                            return null;
                        }

                        // The size is that of the whole memory block, which can be larger than the
                        // data the writer placed, so trailing bytes may come back as well.
                        var size = GlobalSize(hMem);
                        int byteCount = (int)size.ToUInt64();
                        // A zero-length block gives an empty array, and that result is not cached.
                        if (byteCount == 0)
                        {
                            return new byte[0];
                        }

                        IntPtr ptr = GlobalLock(hMem);
                        if (ptr == IntPtr.Zero)
                        {
                            return null;
                        }

                        try
                        {
                            var data = new byte[byteCount];
                            Marshal.Copy(ptr, data, 0, byteCount);
                            
                            // The sequence number is read again after the copy so the cached bytes
                            // are stored against the contents they came from.
                            currentSeqNum = GetClipboardSequenceNumber();
                            lock (_cacheLock)
                            {
                                UpdateCacheTimestampUnsafe(currentSeqNum);
                                _cachedData[formatId] = data;
                            }
                            return data;
                        }
                        finally
                        {
                            GlobalUnlock(hMem);
                        }
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard GetData error: " + ex.Message));
                return null;
            }
        }

        /// <summary>
        /// Checks only that a CF_HDROP file list is present; the paths are not read. The answer is
        /// cached under a fixed key in _cachedContainsFormat.
        /// </summary>
        public bool HasFiles()
        {
            try
            {
                uint currentSeqNum = GetClipboardSequenceNumber();
                
                lock (_cacheLock)
                {
                    // This key shares the dictionary with ContainsFormat, so it is cleared
                    // together with all other format answers.
                    if (IsCacheValidUnsafe(currentSeqNum) && _cachedContainsFormat.TryGetValue("__hasFiles__", out bool cachedValue))
                    {
                        return cachedValue;
                    }
                }

                bool result = IsClipboardFormatAvailable(CF_HDROP);
                
                uint afterSeqNum = GetClipboardSequenceNumber();
                if (afterSeqNum == currentSeqNum)
                {
                    lock (_cacheLock)
                    {
                        UpdateCacheTimestampUnsafe(afterSeqNum);
                        _cachedContainsFormat["__hasFiles__"] = result;
                    }
                }
                
                return result;
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard HasFiles error: " + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Lists the paths in a CF_HDROP file drop. Returns null when there is no drop or no path
        /// could be read, and an empty array when the drop holds zero files.
        /// </summary>
        public string[]? GetFilePaths()
        {
            try
            {
                lock (_clipboardLock)
                {
                    if (!OpenClipboard(IntPtr.Zero))
                    {
                        Logger.Error(LogMessage.Create("Failed to open clipboard for GetFilePaths"));
                        return null;
                    }

                    try
                    {
                        // Checked after opening the clipboard, so the answer and the handle read
                        // below both come from the same contents.
                        if (!IsClipboardFormatAvailable(CF_HDROP))
                        {
                            return null;
                        }

                        IntPtr hDrop = GetClipboardData(CF_HDROP);
                        if (hDrop == IntPtr.Zero)
                        {
                            return null;
                        }

                        // Get number of files
                        uint fileCount = DragQueryFile(hDrop, 0xFFFFFFFF, null, 0);
                        // A valid drop with zero files gives an empty array, which callers can
                        // tell apart from null.
                        if (fileCount == 0)
                        {
                            return Array.Empty<string>();
                        }

                        var paths = new List<string>();
                        for (uint i = 0; i < fileCount; i++)
                        {
                            // The first call, with no buffer, only gets the path length. A path of
                            // length 0 is skipped.
                            uint pathLength = DragQueryFile(hDrop, i, null, 0);
                            if (pathLength > 0)
                            {
                                // The extra character is for the terminator DragQueryFile writes.
                                // For example, a 10-character path needs room for 11.
                                var buffer = new StringBuilder((int)pathLength + 1);
                                uint result = DragQueryFile(hDrop, i, buffer, pathLength + 1);
                                if (result > 0)
                                {
                                    paths.Add(buffer.ToString());
                                }
                            }
                        }

                        // If every path failed to read, this returns null rather than an empty
                        // array.
                        return paths.Count > 0 ? paths.ToArray() : null;
                    }
                    finally
                    {
                        CloseClipboard();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(LogMessage.Create("Windows clipboard GetFilePaths error: " + ex.Message));
                return null;
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Creates proper Windows HTML Clipboard Format wrapper around HTML content
        /// Reference: https://docs.microsoft.com/en-us/windows/win32/dataxchg/html-clipboard-format
        /// </summary>
        private static string CreateWindowsHtmlFormat(string html)
        {
            // Headers with 8-digit placeholders
            string headers =
                "Version:0.9\r\n" +
                "StartHTML:SSSSSSSS\r\n" +
                "EndHTML:EEEEEEEE\r\n" +
                "StartFragment:FFFFFFFF\r\n" +
                "EndFragment:GGGGGGGG\r\n";

            // HTML with fragment markers
            string htmlWithMarkers =
                "<!DOCTYPE html><html><body>" +
                "<!--StartFragment-->" +
                html +
                "<!--EndFragment-->" +
                "</body></html>";

            // Calculate offsets based on UTF-8 byte length
            int startHTMLPos = Encoding.UTF8.GetByteCount(headers);
            // The 8-character placeholders are the same length as the 8-digit numbers that replace
            // them, so the header's byte length and every offset worked out from it stay the same
            // after replacement. The header is 97 bytes, so StartHTML is 97 and StartFragment is
            // 97 + 47 = 144.
            int startFragmentPos = startHTMLPos + Encoding.UTF8.GetByteCount(
                "<!DOCTYPE html><html><body>" +
                "<!--StartFragment-->");
            // Offsets are UTF-8 byte counts, not character counts, so non-ASCII characters in the
            // HTML move EndFragment by their encoded size.
            int htmlLength = Encoding.UTF8.GetByteCount(html);
            // For example, "<b>x</b>" is 8 bytes, so EndFragment is 144 + 8 = 152.
            int endFragmentPos = startFragmentPos + htmlLength;
            // The closing markers add 32 bytes, so for the same example EndHTML is 152 + 32 = 184.
            // Only the header text is searched for placeholders, so HTML content that contains the
            // same letters is left unchanged.
            int endHTMLPos = endFragmentPos + Encoding.UTF8.GetByteCount(
                "<!--EndFragment-->" +
                "</body></html>");

            // Replace placeholders with actual offsets
            return headers
                .Replace("SSSSSSSS", startHTMLPos.ToString("D8"))
                .Replace("EEEEEEEE", endHTMLPos.ToString("D8"))
                .Replace("FFFFFFFF", startFragmentPos.ToString("D8"))
                .Replace("GGGGGGGG", endFragmentPos.ToString("D8")) + htmlWithMarkers;
        }

        #endregion
    }
}
