using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ZALVIRIO.Semantic.Text.Extraction.COMTypeDef;

namespace ZALVIRIO.Semantic.Text.Extraction
{
    /// <summary>
    /// Reads the text of a file: plain-text files as they are, other files through the Windows IFilter that the
    /// system has for their type.
    /// </summary>
    public class FilterReader : IDisposable
    {
        /// <summary>
        /// These are compared after ToLowerInvariant, so ".TXT" is also read as plain text.
        /// </summary>
        private static readonly string[] PlainTextExtensions = { ".txt", ".text", ".md", ".csv", ".log", ".xml", ".json", ".htm", ".html" };
        private readonly string _path;
        private MixedIFilterClass _filter;
        private string _plainText;

        public FilterReader(string path) => _path = path;

        /// <summary>Opens the file for reading; false when no reader is there for its type.</summary>
        public bool Init()
        {
            // A path without an extension gives an empty string, which skips plain text and goes
            // to the IFilter path.
            if (Array.IndexOf(PlainTextExtensions, Path.GetExtension(_path).ToLowerInvariant()) >= 0)
            {
                _plainText = File.ReadAllText(_path);
                return true;
            }
            // IFilter loading needs query.dll, which exists only on Windows; other platforms
            // return false without trying.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return false;
            try
            {
                // Any result other than zero, success codes included, is treated as having no
                // filter.
                if (NativeMethods.LoadIFilter(_path, null, out object filter) != 0 || filter == null)
                    return false;
                // The filter is stored before Init, so Dispose releases it even when Init then
                // fails.
                _filter = new MixedIFilterClass { InternalObj = filter };
                const int IFILTER_INIT_APPLY_INDEX_ATTRIBUTES = 16;
                // Zero attributes are passed with a null array. Init must return exactly zero to
                // count as opened.
                return ((IFilter)filter).Init(IFILTER_INIT_APPLY_INDEX_ATTRIBUTES, 0, IntPtr.Zero, out _) == 0;
            }
            catch (Exception exc) when (exc is COMException || exc is DllNotFoundException || exc is EntryPointNotFoundException)
            {
                Log.Exception("No text filter for " + _path, exc);
                return false;
            }
        }

        /// <summary>All the text of the file.</summary>
        public string ReadToEnd()
        {
            // Precondition: Init returned true. Otherwise _filter is null and the cast below
            // throws.
            if (_plainText != null)
                return _plainText;
            var text = new StringBuilder();
            var filter = (IFilter)_filter.InternalObj;
            var buffer = new char[4096];
            // A nonzero result ends the loop; this includes both the end of the chunks and any
            // error.
            while (filter.GetChunk(out STAT_CHUNK chunk) == 0)
            {
                // Value-only chunks carry no text and are skipped.
                if ((chunk.flags & CHUNKSTATE.CHUNK_TEXT) == 0)
                    continue;
                while (true)
                {
                    // GetText overwrites length with the number of characters written, so it is
                    // reset before every call.
                    uint length = (uint)buffer.Length;
                    int result = filter.GetText(ref length, buffer);
                    // A negative result, such as the end of the chunk's text, stops reading this
                    // chunk.
                    if (result < 0 || length == 0)
                        break;
                    text.Append(buffer, 0, (int)length);
                    // A positive success code marks the last text of the chunk, so it is appended
                    // and then reading stops.
                    if (result != 0)
                        break;
                }
                // The space keeps the last word of one chunk from joining the first word of the
                // next; Trim removes the final space.
                text.Append(' ');
            }
            return text.ToString().Trim();
        }

        /// <summary>
        /// Plain-text readers have no filter, so Dispose does nothing for them.
        /// </summary>
        public void Dispose() => _filter?.Dispose();
    }

    /// <summary>A text filter of the system, held through COM.</summary>
    public abstract class IFilterClass
    {
        public abstract string TmpFilePath { get; set; }
        public abstract object InternalObj { get; set; }
    }

    [Flags]
    internal enum CHUNKSTATE { CHUNK_TEXT = 1, CHUNK_VALUE = 2, CHUNK_FILTER_OWNED_VALUE = 4 }

    /// <summary>
    /// Field order and types must match the native STAT_CHUNK layout, or GetChunk fills the wrong
    /// fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FULLPROPSPEC
    {
        public Guid guidPropSet;
        public uint ulKind;
        public IntPtr propid;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct STAT_CHUNK
    {
        public uint idChunk;
        public int breakType;
        public CHUNKSTATE flags;
        public uint locale;
        public FULLPROPSPEC attribute;
        public uint idChunkSource;
        public uint cwcStartSource;
        public uint cwcLenSource;
    }

    [ComImport, Guid("89BCB740-6119-101A-BCB7-00DD010655AF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IFilter
    {
        /// <summary>
        /// With PreserveSig, HRESULTs are returned as ints instead of being thrown, which is why
        /// callers compare them with zero.
        /// </summary>
        [PreserveSig] int Init(int grfFlags, int cAttributes, IntPtr aAttributes, out int pdwFlags);
        [PreserveSig] int GetChunk(out STAT_CHUNK pStat);
        [PreserveSig] int GetText(ref uint pcwcBuffer, [Out, MarshalAs(UnmanagedType.LPArray)] char[] awcBuffer);
        [PreserveSig] int GetValue(out IntPtr ppPropValue);
        [PreserveSig] int BindRegion(IntPtr origPos, ref Guid riid, out object ppunk);
    }

    internal static class NativeMethods
    {
        [DllImport("query.dll", CharSet = CharSet.Unicode)]
        internal static extern int LoadIFilter(string pwcsPath, [MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter, [MarshalAs(UnmanagedType.IUnknown)] out object ppIUnk);
    }
}
