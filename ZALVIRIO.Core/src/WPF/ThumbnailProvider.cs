/*
 * Supplies WPF thumbnail images for entities. GetThumbnail first picks a source from the entity's
 * kind, its file and its stored thumbnail path. It then loads the image from a file on disk, from
 * the Windows shell through the COM declarations inside this class, from a static cache of frozen
 * built-in images, or from an ontology kind node, and falls back to Empty. Initialize must run
 * before any lookup, because it fills that cache and sets Empty. Entities are given
 * NotifyThumbnailToUpdate as a callback, which drops their held thumbnails and raises change
 * notices on the UI thread. DownloadAndSetThumbnail copies or downloads an image into the store
 * folder and records its file name as the entity's ThumbnailUri.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.WindowsAPICodePack.Shell;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;
using ZALVIRIO.Core.Apps;

namespace ZALVIRIO.WPF
{
    /// <summary>
    /// Implements IThumbnailProvider. An instance holds only Empty, while the built-in image cache
    /// is static and so is shared by every instance.
    /// </summary>
    [Serializable]
    public class ThumbnailProvider : IThumbnailProvider
    {
        /// <summary>
        /// Maps full kind strings such as DalviRia.Kinds.Media.Music to a frozen built-in image
        /// paired with the UTC time it was registered. Because it is static, entries added by one
        /// instance's Initialize are visible to all instances. It is read by GetDefaultThumbnail
        /// and by the BuiltInCached and built-in-kind paths of GetThumbnail.
        /// </summary>
        private static Dictionary<string, Tuple<ImageSource, DateTime>> _builtInImagesCache = new Dictionary<string, Tuple<ImageSource, DateTime>>();

        /// <summary>
        /// Turns a parsing name, here a file path, into a shell item. With PreserveSig false the
        /// runtime turns a failing HRESULT into a thrown exception rather than a return value.
        /// IidParameterIndex 2 tells the marshaller that the riid argument names the interface
        /// written to ppv.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        public static extern void SHCreateItemFromParsingName(
            [In][MarshalAs(UnmanagedType.LPWStr)] string pszPath,
            [In] IntPtr pbc,
            [In][MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            [Out][MarshalAs(UnmanagedType.Interface, IidParameterIndex = 2)] out IShellItem ppv
        );

        /// <summary>
        /// Managed view of the native shell item interface. Calls on a ComImport interface are
        /// dispatched by vtable slot position, so these methods must keep their native order and
        /// count whether or not they are called here. Reordering or removing one would make calls
        /// land on the wrong native method.
        /// </summary>
        [ComImport]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
        public interface IShellItem
        {
            void BindToHandler(IntPtr pbc,
                [MarshalAs(UnmanagedType.LPStruct)] Guid bhid,
                [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
                out IntPtr ppv);

            void GetParent(out IShellItem ppsi);

            /// <summary>
            /// The name comes back as a raw pointer to a native string, not a managed string, so a
            /// caller must marshal it itself.
            /// </summary>
            void GetDisplayName(SIGDN sigdnName, out IntPtr ppszName);

            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);

            void Compare(IShellItem psi, uint hint, out int piOrder);
        };
        
        /// <summary>
        /// Display-name forms for GetDisplayName; the values are the native constants and must be
        /// passed through unchanged.
        /// </summary>
        public enum SIGDN : uint
        {
            NORMALDISPLAY = 0,
            PARENTRELATIVEPARSING = 0x80018001,
            PARENTRELATIVEFORADDRESSBAR = 0x8001c001,
            DESKTOPABSOLUTEPARSING = 0x80028000,
            PARENTRELATIVEEDITING = 0x80031001,
            DESKTOPABSOLUTEEDITING = 0x8004c000,
            FILESYSPATH = 0x80058000,
            URL = 0x80068000
        }

        /// <summary>
        /// Passed by value to GetImage, so its sequential layout of two ints must match the native
        /// size structure: cx is the width and cy the height in pixels.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE
        {
            public int cx;
            public int cy;

            public SIZE(int cx, int cy)
            {
                this.cx = cx;this.cy = cy;
            }
        }

        /// <summary>
        /// Bit flags for GetImage that combine with |. RESIZETOFIT is zero and so means no flag
        /// set, while BIGGERSIZEOK | ICONONLY, for example, is 1 + 4 = 5.
        /// </summary>
        [Flags]
        public enum SIIGBF
        {
            SIIGBF_RESIZETOFIT = 0,
            SIIGBF_BIGGERSIZEOK = 1,
            SIIGBF_MEMORYONLY = 2,
            SIIGBF_ICONONLY = 4,
            SIIGBF_THUMBNAILONLY = 8,
            SIIGBF_INCACHEONLY = 16
        }

        /// <summary>
        /// Reached from a shell item by a COM cast. GetImage writes a native bitmap handle to phbm,
        /// which GetShellThumbnail wraps in a SafeHBitmapHandle and converts to a WPF image.
        /// </summary>
        [ComImport]
        [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IShellItemImageFactory
        {
            void GetImage(
                [In][MarshalAs(UnmanagedType.Struct)] SIZE size,
                [In] SIIGBF flags,
                out IntPtr phbm);
        }

        /// <summary>
        /// Fallback image returned whenever no thumbnail is found or a load fails. It is null until
        /// Initialize runs, so any fallback taken before then returns null instead of an image.
        /// </summary>
        public ImageSource Empty { get; internal set; }

        /// <summary>
        /// Must be called before thumbnails are requested, since it fills the built-in cache and
        /// assigns Empty.
        /// </summary>
        public void Initialize(IConfigurationSettings settings)
        {
            InitBuilInKinds();
        }

        /// <summary>
        /// Loads each built-in image from the assembly resources by pack URI, freezes it and stores
        /// it under its kind string. Freezing makes the image read-only, so the one shared cached
        /// copy can be handed to callers on any thread. The ContainsKey guards make a repeated call
        /// keep the existing entries, so the first image registered for a key wins. Empty, by
        /// contrast, is replaced with a new image on every call. A missing resource makes the
        /// BitmapImage constructor throw, which stops the method part way through.
        /// </summary>
        private void InitBuilInKinds()
        {
            // Empty is built from the same generic file image that is loaded again at the end of
            // this method.
            BitmapImage bitmapImage = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/generic_file.png"));
            bitmapImage.Freeze();
            this.Empty = bitmapImage;
            BitmapImage _ImageSource_bitmapImage = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Appointment-WF.png"));
            _ImageSource_bitmapImage.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Calendar.Appointment"))  _builtInImagesCache.Add("DalviRia.Kinds.Calendar.Appointment", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage1 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Article.png"));
            _ImageSource_bitmapImage1.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Documents.Article"))  _builtInImagesCache.Add("DalviRia.Kinds.Documents.Article", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage1, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage2 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Book.png"));
            _ImageSource_bitmapImage2.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Documents.Book"))  _builtInImagesCache.Add("DalviRia.Kinds.Documents.Book", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage2, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage3 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/CalendarMeeting.png"));
            _ImageSource_bitmapImage3.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Calendar.Meeting"))  _builtInImagesCache.Add("DalviRia.Kinds.Calendar.Meeting", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage3, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage4 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Concept.png"));
            _ImageSource_bitmapImage4.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Concept"))  _builtInImagesCache.Add("DalviRia.Kinds.Concept", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage4, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage5 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Contact-WF.png"));
            _ImageSource_bitmapImage5.Freeze();
            // The call kind reuses the contact image; each key still gets its own BitmapImage
            // instance.
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Communications.Call"))  _builtInImagesCache.Add("DalviRia.Kinds.Communications.Call", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage5, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage6 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Email-WF.png"));
            _ImageSource_bitmapImage6.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Communications.Email"))  _builtInImagesCache.Add("DalviRia.Kinds.Communications.Email", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage6, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage7 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Document-WF.png"));
            _ImageSource_bitmapImage7.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Documents.Document"))  _builtInImagesCache.Add("DalviRia.Kinds.Documents.Document", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage7, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage8 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/GraphView.png"));
            _ImageSource_bitmapImage8.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Views.GraphView"))  _builtInImagesCache.Add("DalviRia.Kinds.Views.GraphView", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage8, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage9 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Message-WF.png"));
            _ImageSource_bitmapImage9.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Communications.InstantMessage"))  _builtInImagesCache.Add("DalviRia.Kinds.Communications.InstantMessage", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage9, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage10 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Stack.png"));
            _ImageSource_bitmapImage10.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.List"))  _builtInImagesCache.Add("DalviRia.Kinds.List", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage10, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage11 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Place-WF.png"));
            _ImageSource_bitmapImage11.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Locations.Location"))  _builtInImagesCache.Add("DalviRia.Kinds.Locations.Location", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage11, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage12 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Movie.png"));
            _ImageSource_bitmapImage12.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Media.Video.Movie"))  _builtInImagesCache.Add("DalviRia.Kinds.Media.Video.Movie", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage12, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage13 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Music.png"));
            _ImageSource_bitmapImage13.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Media.Music"))  _builtInImagesCache.Add("DalviRia.Kinds.Media.Music", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage13, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage14 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/MusicalPlaylist.png"));
            _ImageSource_bitmapImage14.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Media.Music.MusicalPlaylist"))  _builtInImagesCache.Add("DalviRia.Kinds.Media.Music.MusicalPlaylist", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage14, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage15 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Org.png"));
            _ImageSource_bitmapImage15.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Organization"))  _builtInImagesCache.Add("DalviRia.Kinds.Organization", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage15, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage16 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/customer_256px.png"));
            _ImageSource_bitmapImage16.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.People.Person"))  _builtInImagesCache.Add("DalviRia.Kinds.People.Person", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage16, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage17 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/PeopleGroup.png"));
            _ImageSource_bitmapImage17.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.People.Group"))  _builtInImagesCache.Add("DalviRia.Kinds.People.Group", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage17, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage18 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Location-WF.png"));
            _ImageSource_bitmapImage18.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Locations.Place"))  _builtInImagesCache.Add("DalviRia.Kinds.Locations.Place", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage18, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage19 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Project Plan_01-WF.png"));
            _ImageSource_bitmapImage19.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Space"))  _builtInImagesCache.Add("DalviRia.Kinds.Space", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage19, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage20 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Photo.png"));
            _ImageSource_bitmapImage20.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Media.Picture"))  _builtInImagesCache.Add("DalviRia.Kinds.Media.Picture", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage20, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage21 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Adobe-Acrobat.png"));
            _ImageSource_bitmapImage21.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Documents.PdfDocument"))  _builtInImagesCache.Add("DalviRia.Kinds.Documents.PdfDocument", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage21, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage22 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Microsoft-PowerPoint.png"));
            _ImageSource_bitmapImage22.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Documents.PptxDocument"))  _builtInImagesCache.Add("DalviRia.Kinds.Documents.PptxDocument", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage22, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage23 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/RecordedTV.png"));
            _ImageSource_bitmapImage23.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Media.Video.RecordedTV"))  _builtInImagesCache.Add("DalviRia.Kinds.Media.Video.RecordedTV", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage23, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage24 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/gear_256px.png"));
            _ImageSource_bitmapImage24.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.System"))  _builtInImagesCache.Add("DalviRia.Kinds.System", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage24, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage25 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Cluster_New.png"));
            _ImageSource_bitmapImage25.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Topic"))  _builtInImagesCache.Add("DalviRia.Kinds.Topic", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage25, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage26 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Video.png"));
            _ImageSource_bitmapImage26.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Media.Video"))  _builtInImagesCache.Add("DalviRia.Kinds.Media.Video", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage26, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage27 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Globe-WF.png"));
            _ImageSource_bitmapImage27.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.WebPage"))  _builtInImagesCache.Add("DalviRia.Kinds.WebPage", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage27, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage28 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/Kind.png"));
            _ImageSource_bitmapImage28.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Kind"))  _builtInImagesCache.Add("DalviRia.Kinds.Kind", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage28, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage29 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/agent.png"));
            _ImageSource_bitmapImage29.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Agent"))  _builtInImagesCache.Add("DalviRia.Kinds.Agent", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage29, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage30 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/user.png"));
            _ImageSource_bitmapImage30.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.UserIdentificator"))  _builtInImagesCache.Add("DalviRia.Kinds.UserIdentificator", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage30, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage31 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/calendar_entry.png"));
            _ImageSource_bitmapImage31.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Calendar"))  _builtInImagesCache.Add("DalviRia.Kinds.Calendar", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage31, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage32 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/communication.png"));
            _ImageSource_bitmapImage32.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Communication"))  _builtInImagesCache.Add("DalviRia.Kinds.Communication", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage32, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage33 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/file_folder.png"));
            _ImageSource_bitmapImage33.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Folder"))  _builtInImagesCache.Add("DalviRia.Kinds.Folder", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage33, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage34 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/link.png"));
            _ImageSource_bitmapImage34.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Link"))  _builtInImagesCache.Add("DalviRia.Kinds.Link", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage34, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage35 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/media.png"));
            _ImageSource_bitmapImage35.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Media"))  _builtInImagesCache.Add("DalviRia.Kinds.Media", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage35, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage36 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/app_space.png"));
            _ImageSource_bitmapImage36.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.AppSpace"))  _builtInImagesCache.Add("DalviRia.Kinds.AppSpace", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage36, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage37 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/view.png"));
            _ImageSource_bitmapImage37.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Views.View"))  _builtInImagesCache.Add("DalviRia.Kinds.Views.View", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage37, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage38 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/application.png"));
            _ImageSource_bitmapImage38.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.System.Application"))  _builtInImagesCache.Add("DalviRia.Kinds.System.Application", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage38, DateTime.UtcNow));
            BitmapImage _ImageSource_bitmapImage39 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/abstract_kind.png"));
            _ImageSource_bitmapImage39.Freeze();
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.AbstractKind"))  _builtInImagesCache.Add("DalviRia.Kinds.AbstractKind", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage39, DateTime.UtcNow));
            // A separate generic file image is created here, independent of the one assigned to
            // Empty.
            BitmapImage _ImageSource_bitmapImage40 = new BitmapImage(new Uri("pack://application:,,,/ZALVIRIO.Core;component/Images/generic_file.png"));
            _ImageSource_bitmapImage40.Freeze();
            // "DalviRia.Kinds.Kind" is already added further up with Kind.png. Because of the
            // guard, the first registration stays in the cache.
            if (!_builtInImagesCache.ContainsKey("DalviRia.Kinds.Kind"))  _builtInImagesCache.Add("DalviRia.Kinds.Kind", new Tuple<ImageSource, DateTime>( _ImageSource_bitmapImage40, DateTime.UtcNow));
        }

        /// <summary>
        /// Makes sure the entity has a thumbnail callback, logs whether its linked item has gone or
        /// come back, and then invokes the callback with the entity's current availability flag.
        /// Throws for any IEntity that is not an Entity, because the callback property exists only
        /// on that concrete type.
        /// </summary>
        public void NotifyEntityToUpdateThumbnail(IEntity ent)
        {
            if (!(ent is Entity concreteEnt))
                throw new Exception("Passed IEntity is not an Entity");

            // ??= assigns only when no callback is set yet, so a callback the entity already holds
            // is kept and repeated calls do not replace it.
            concreteEnt.NotifyThumbnailToUpdate ??= NotifyThumbnailToUpdate;

            // This text is used only in the log message; the flag is read again from the entity
            // for the actual call below.
            string linkedItemAvailabiliity = "is no longer available";
            if (!ent.IsLinkedItemNoLongerAvailable)
                linkedItemAvailabiliity = "is now available";

            Log.Info("Notified entity for file \"{0}\" to update its thumbnail cause {1}", ent.FullPath, linkedItemAvailabiliity);

            // Invokes whatever callback is stored on the entity. That is this provider's
            // NotifyThumbnailToUpdate only if no other callback had been set earlier.
            concreteEnt.NotifyThumbnailToUpdate(ent, concreteEnt.IsLinkedItemNoLongerAvailable);
        }

        /// <summary>
        /// Looks up the cache by the kind's ShortName, so it finds an image only when ShortName
        /// equals one of the full keys such as DalviRia.Kinds.Topic. Otherwise, and also before
        /// Initialize has run, it returns Empty.
        /// </summary>
        internal ImageSource GetDefaultThumbnail(Semantic.Ontology.Kind kind)
        {
            if (_builtInImagesCache.ContainsKey(kind.ShortName))
                return _builtInImagesCache[kind.ShortName].Item1;

            return Empty;
        }

        /// <summary>
        /// Works in two steps. The first switch, on the entity kind, picks a ThumbnailSource and,
        /// where needed, a path and a size. The second switch then loads the image from that
        /// source. Two paths skip the second step: a built-in kind with no file returns its cached
        /// image at once, and an app kind with a default thumbnail sets getExplicit so that image
        /// is returned as it is.
        /// </summary>
        public System.Windows.Media.ImageSource GetThumbnail(IEntity ent, bool getLarge, bool refreshCached = false)
        {
            // Stays empty for sources that need no file path, such as the cached and inherited
            // ones.
            string path = string.Empty;

            // Throws for any other IEntity, since the callback and kind data used below belong to
            // Entity. The callback is also wired here, so an entity receives it the first time its
            // thumbnail is read.
            var concreteEnt = ent as Entity;
            if(concreteEnt == null)
            {
                throw new Exception("Passed IEntity is not an Entity");
            }
            else
            {
                concreteEnt.NotifyThumbnailToUpdate ??= NotifyThumbnailToUpdate;
            }

            // Carries the chosen image between the two steps; when getExplicit is set it becomes
            // the return value directly.
            ImageSource defaultThumbnailSource = null;
            
            // When true, defaultThumbnailSource is already the final answer and the loading switch
            // below is skipped.
            bool getExplicit = false;
            string uri = "";
            // Decode size in pixels for file-based thumbnails: 128, or 1024 when getLarge is set.
            // Shell thumbnails ignore it and choose 256 or 1024 themselves.
            int size = 128;
            
            var builtInImages = _builtInImagesCache;
            if (getLarge)
                size = 1024;

            // Stays Empty unless a case below chooses another source, so a case that leaves it
            // untouched ends with the Empty image.
            ThumbnailSource source = ThumbnailSource.Empty;
            switch (concreteEnt.Kind)
            {
                // These kinds always use their cached built-in image, with no file lookup at all.
                case "DalviRia.Kinds.System":
                case "DalviRia.Kinds.List":
                case "DalviRia.Kinds.Topic":
                    getExplicit = false;
                    source = ThumbnailSource.BuiltInCached;
                    break;
                // Abstract kinds borrow the thumbnail of the ontology kind they point to, which is
                // resolved in the InheritedFromTargetKind case below.
                case "DalviRia.Kinds.AbstractKind":
                    getExplicit = false;
                    source = ThumbnailSource.InheritedFromTargetKind;
                    break;
                // For these kinds a stored thumbnail file is used only when the entity is
                // file-backed. When it is not file-backed, or no such file exists, the kind's
                // built-in image is used instead.
                case "DalviRia.Kinds.WebPage":                
                case "DalviRia.Kinds.Space":
                case "DalviRia.Kinds.Views.GraphView":
                case "DalviRia.Kinds.People.Person":
                case "DalviRia.Kinds.People.Group":
                case "DalviRia.Kinds.Organization":
                
                    if (concreteEnt.IsFileBacked)
                    {
                        string tmpUri = concreteEnt.ThumbnailUri;
                        bool foundAlternativeThumbnail = false;

                        // With no ThumbnailUri of its own, the entity searches its SameEntity
                        // relations for an alias whose thumbnail file exists, resolved against
                        // that alias's own base folder. The first alias with an existing file wins
                        // and leaves its full path in path.
                        if (String.IsNullOrEmpty(concreteEnt.ThumbnailUri))
                        {
                            var sameAsRelations = concreteEnt.Related.Where(r => r.Relation == "SameEntity").ToList();
                            if (sameAsRelations.Count > 0)
                            {
                                foreach (var sameAsRelation in sameAsRelations)
                                {
                                    if (SystemInformationModel.Instance.TryResolve(sameAsRelation, out var aliasedEntity))
                                    {
                                        if (!String.IsNullOrEmpty(aliasedEntity.ThumbnailUri))
                                        {
                                            path = Path.Combine(aliasedEntity.ModelContext.BaseFolder, aliasedEntity.ThumbnailUri);
                                            if (File.Exists(path))
                                            {
                                                foundAlternativeThumbnail = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // No alias had a file, so the built-in image is used. This break
                            // leaves the whole switch and skips the file check further down.
                            if (!foundAlternativeThumbnail)
                            {
                                getExplicit = false;
                                source = ThumbnailSource.BuiltInCached;
                                break;
                            }
                        }
                        else
                        {
                            // ThumbnailUri is stored relative to the model's base folder.
                            // Path.Combine returns the second part unchanged if it is already
                            // rooted.
                            tmpUri = concreteEnt.ThumbnailUri.ToString();
                            path = Path.Combine(concreteEnt.ModelContext.BaseFolder, tmpUri);
                        }

                        // Also reached after a successful alias search; in that case this check
                        // passes again on the alias's path.
                        if (File.Exists(path))
                        {
                            // Only a small Space thumbnail is decoded at 180 pixels instead of
                            // 128; a large one stays at 1024.
                            if (concreteEnt.Kind == "DalviRia.Kinds.Space")
                            {
                                if (!getLarge)
                                {
                                    size = 180;
                                }
                            }

                            source = ThumbnailSource.FileSystem;
                            break;
                        }
                    }

                    // Reached when the entity is not file-backed or its stored thumbnail file is
                    // missing.
                    getExplicit = false;
                    source = ThumbnailSource.BuiltInCached;
                    break;
                // A picture serves as its own thumbnail: if the file exists, the image itself is
                // decoded at the requested size.
                case "DalviRia.Kinds.Media.Picture":

                    if (File.Exists(concreteEnt.FullPath))
                    {
                        path = concreteEnt.FullPath;
                        source = ThumbnailSource.FileSystem;
                    }
                    else
                    {
                        getExplicit = false;
                        source = ThumbnailSource.BuiltInCached;
                    }

                    break;
                // A document whose file is missing gets Empty, not a built-in image. A PDF first
                // tries its stored thumbnail file. Every other existing document, and a PDF
                // without a usable stored file, is handed to the shell.
                case "DalviRia.Kinds.Documents.Document":

                    if (!File.Exists(concreteEnt.FullPath))
                        source = ThumbnailSource.Empty;
                    else
                    {
                        // The extension is lowercased before comparing, so .PDF and .Pdf also
                        // match.
                        if (Path.GetExtension(concreteEnt.FullPath).ToLowerInvariant() == ".pdf")
                        {
                            if (!String.IsNullOrEmpty(concreteEnt.ThumbnailUri))
                            {
                                uri = concreteEnt.ThumbnailUri;
                                path = Path.Combine(concreteEnt.ModelContext.BaseFolder, uri);
                                if (File.Exists(path))
                                {
                                    source = ThumbnailSource.FileSystem;
                                    break;
                                }
                            }
                        }

                        path = concreteEnt.FullPath;
                        source = ThumbnailSource.Shell;
                    }

                    break;

                // Order for all other kinds: first a stored thumbnail file, then a shell thumbnail
                // of the entity's own file, then a kind-level image. For kinds outside the
                // built-in set, that image comes from the matching AppEntityKindDefinition; for
                // built-in kinds it comes from the cache.
                default:

                    if (!String.IsNullOrEmpty(concreteEnt.ThumbnailUri))
                    {
                        uri = concreteEnt.ThumbnailUri.ToString();
                        path = Path.Combine(concreteEnt.ModelContext.BaseFolder, uri);
                        if (File.Exists(path))
                        {
                            source = ThumbnailSource.FileSystem;
                            break;
                        }
                    }

                    if (File.Exists(concreteEnt.FullPath))
                    {
                        path = concreteEnt.FullPath;
                        source = ThumbnailSource.Shell;
                    }
                    else
                    {
                        if (!Constants.Kinds.IsBuiltInKind(concreteEnt.Kind))
                        {
                            // The first definition whose Kind equals the entity's kind is used;
                            // when none matches, source stays Empty.
                            AppEntityKindDefinition kindDefinition = concreteEnt.ModelContext.SIM.AppEntityKindDefinitions.Where(k => k.Kind == concreteEnt.Kind).FirstOrDefault();
                            if (kindDefinition == null)
                            {
                                source = ThumbnailSource.Empty;
                            }
                            else
                            {
                                // If the definition's DefaultThumbnail is null, getExplicit stays
                                // false and source is still Empty, so the result is the Empty
                                // image.
                                defaultThumbnailSource = (ImageSource)kindDefinition.DefaultThumbnail;
                                if(defaultThumbnailSource != null)
                                {
                                    // The image is frozen through Platform.InvokeInUI. Setting
                                    // getExplicit then makes the method return this image without
                                    // any further loading.
                                    Platform.InvokeInUI(() => defaultThumbnailSource.Freeze());
                                    getExplicit = true;
                                }
                            }
                        }
                        else
                        {
                            // Returns at once and skips the loading step. A built-in kind missing
                            // from the cache falls through to Empty.
                            if (builtInImages.TryGetValue(concreteEnt.Kind, out var builtInImage))
                            {
                                defaultThumbnailSource = builtInImage.Item1;
                                return defaultThumbnailSource;
                            }
                            else
                            {
                                source = ThumbnailSource.Empty;
                            }
                        }                                
                    }

                    break;
            }

            // Default result. Every branch below that fails to load an image leaves it at Empty or
            // sets it back to Empty.
            ImageSource retValue = Empty;

            if (!getExplicit)
            {

                switch (source)
                {
                    // Decodes the file at size pixels. Any exception, such as one from an
                    // unreadable or non-image file, yields Empty instead of propagating.
                    case ThumbnailSource.FileSystem:
                        try
                        {
                            defaultThumbnailSource = BitmapSourceExtensions.FromFile(path, size, false);
                            retValue = defaultThumbnailSource;
                        }
                        catch (Exception)
                        {
                            retValue = Empty;
                        }

                        break;
                    case ThumbnailSource.Shell:
                        // With no SystemInformationModel instance every file is allowed. Otherwise
                        // the model decides whether this path may be processed, and a refused file
                        // gets Empty without the shell being called.
                        if (SystemInformationModel.Instance == null || SystemInformationModel.Instance.FileShouldBeProcessed(path))
                        {
                            try
                            {
                                // Shell and COM failures arrive as exceptions, because the interop
                                // is declared with PreserveSig false, and are turned into Empty
                                // here.
                                defaultThumbnailSource = GetShellThumbnail(getLarge, defaultThumbnailSource, path);
                                retValue = defaultThumbnailSource;
                            }
                            catch (Exception)
                            {
                                retValue = Empty;
                            }
                        }
                        else
                        {
                            retValue = Empty;
                        }
                        break;
                    // These sources load nothing in this method and always give Empty.
                    case ThumbnailSource.SyncFusion:
                    case ThumbnailSource.Custom:
                    case ThumbnailSource.Empty:
                        retValue =  Empty;
                        break;
                    case ThumbnailSource.BuiltInCached:
                        // Looks up the entity's full Kind string, which uses the same keys
                        // InitBuilInKinds registers; an unknown kind gives Empty.
                        if (!builtInImages.TryGetValue(concreteEnt.Kind, out var builtInimage))
                        {
                            retValue =  Empty;
                        }
                        else
                        {
                            defaultThumbnailSource = builtInimage.Item1;
                            retValue = defaultThumbnailSource;
                        }

                        break;
                    // Only AbstractKind entities are handled here; any other kind that ends up in
                    // this case gives Empty.
                    case ThumbnailSource.InheritedFromTargetKind:
                        bool foundThumbnail = false;

                        if (concreteEnt.Kind == "DalviRia.Kinds.AbstractKind")
                        {
                            // The entity's Uri names the target kind. If it is empty, the first
                            // SameEntity alias with a non-empty Uri supplies one. If none does,
                            // uriToCheck stays empty and the kind-node lookup below decides the
                            // outcome.
                            var uriToCheck = concreteEnt.Uri;
                            if (String.IsNullOrEmpty(uriToCheck)) // then check with its aliases.
                            {
                                var sameAsRelations = concreteEnt.Related.Where(r => r.Relation == "SameEntity").ToList();
                                if (sameAsRelations.Count > 0)
                                {
                                    foreach (var sameAsRelation in sameAsRelations)
                                    {
                                        if (SystemInformationModel.Instance.TryResolve(sameAsRelation, out var aliasedEntity))
                                        {
                                            if (!String.IsNullOrEmpty(aliasedEntity.Uri))
                                            {
                                                uriToCheck = aliasedEntity.Uri;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // A kind node's ready-made Thumbnail takes precedence over its
                            // ThumbnailUri, which is loaded from disk at size pixels. This load is
                            // not inside a try block, so an exception here reaches the caller
                            // instead of becoming Empty.
                            if (Semantic.Ontology.OntologyGraph.Instance.TryGetKindNode(uriToCheck, out var kindNode))
                            {
                                var kind = kindNode.Value;

                                if (kind.Thumbnail != null)
                                {
                                    defaultThumbnailSource = kind.Thumbnail;
                                    foundThumbnail = true;
                                }
                                else if (!string.IsNullOrEmpty(kind.ThumbnailUri))
                                {
                                    defaultThumbnailSource = BitmapSourceExtensions.FromFile(kind.ThumbnailUri, size, false);
                                    foundThumbnail = true;
                                }
                            }
                        }

                        if (foundThumbnail)
                            retValue = defaultThumbnailSource;
                        else
                            retValue = Empty;
                        break;
                    default:
                        retValue = Empty;
                        break;
                }
            }
            else
            {
                // The app kind's frozen default thumbnail is returned as it is, without resizing.
                retValue = defaultThumbnailSource;
            }

            return retValue;
        }

        /// <summary>
        /// Callback installed on entities. The work runs through Platform.InvokeInUI: when the
        /// linked item is gone, both held thumbnails are dropped first, and then change notices for
        /// Thumbnail and LargeThumbnail are raised so that bindings read them again.
        /// </summary>
        private void NotifyThumbnailToUpdate(IEntity entity, bool isLinkedItemNoLongerAvailable)
        {
            Platform.InvokeInUI(() =>
            {
                if (isLinkedItemNoLongerAvailable)
                {
                    ClearThumbnail(entity);
                }

                entity.Changed("Thumbnail");
                entity.Changed("LargeThumbnail");
            });
        }

        /// <summary>
        /// Shorthand that always clears, because it passes notify as true.
        /// </summary>
        public void ClearThumbnail(IEntity entity)
        {
            ClearThumbnail(entity, true);
        }

        /// <summary>
        /// Clears the normal thumbnail and then the large one held by the entity, but only when
        /// notify is true; with false the call does nothing.
        /// </summary>
        public void ClearThumbnail(IEntity entity, bool notify)
        {
            if (notify)
            {
                ClearWeakReferencesToThumbnails(entity, false);
                ClearWeakReferencesToThumbnails(entity, true);
            }
        }

        /// <summary>
        /// Throws for an IEntity that is not an Entity. Otherwise it asks the entity to drop either
        /// its normal or its large thumbnail, chosen by the flag.
        /// </summary>
        private void ClearWeakReferencesToThumbnails(IEntity ent, bool clearLargeThumbnail)
        {
            if (!(ent is Entity concreteEnt))
                throw new Exception("Passed IEntity doesn't convert to Entity");

            if (!clearLargeThumbnail)
                concreteEnt.ClearNormalThumbnail();
            else
                concreteEnt.ClearLargeThumbnail();
        }

        /// <summary>
        /// Re-encodes any bitmap as PNG in memory and decodes it again at 128 pixels wide. Only the
        /// width is set, so the height is scaled to keep the aspect ratio: a 512 by 256 source, for
        /// example, becomes 128 by 64. A null argument throws ArgumentNullException.
        /// </summary>
        public BitmapImage ToNormalThumbnailSize(BitmapSource bitmapSource)
        {
            if (bitmapSource == null)
                throw new ArgumentNullException(nameof(bitmapSource), "should not be null.");

            PngBitmapEncoder pngBitmapEncoder = new PngBitmapEncoder();

            BitmapImage res = new BitmapImage();
            using (MemoryStream bitmapData2 = new MemoryStream())
            {
                // BitmapFrame.Create wraps the source so the encoder can write it as a single
                // frame.
                pngBitmapEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));

                pngBitmapEncoder.Save(bitmapData2);

                res.BeginInit();
                res.DecodePixelWidth = 128;
                // StreamSource gets its own stream over the byte array from ToArray, so disposing
                // bitmapData2 at the end of the using block does not affect the decoded image.
                res.StreamSource = new System.IO.MemoryStream(bitmapData2.ToArray());
                res.EndInit();
                // A frozen result can be shared across threads. The CanFreeze check avoids the
                // exception Freeze throws on an image that cannot be frozen.
                if (res.CanFreeze)
                    res.Freeze();
            }

            return res;
        }

        /// <summary>
        /// Tries the URLs in order and stops at the first one that is saved into the storage folder
        /// and found on disk. It then sets the entity's ThumbnailUri to the bare file name, not the
        /// full path. A null entity or a null or empty list does nothing. Being async void, it
        /// returns to the caller at its first await, and callers cannot wait for it to complete.
        /// </summary>
        public async void DownloadAndSetThumbnail(IEntity entity, List<string> imageUrls)
        {
            if (entity == null)
                return;

            if (imageUrls == null)
                return;

            if (imageUrls.Count == 0)
                return;

            // Try to download the thumbnail
            foreach (var url in imageUrls)
            {
                // Attempts run one after another; the next URL is tried only when the previous
                // attempt failed or its file cannot be found.
                var attempt = await TryDownloadAndSaveImage(url, entity.ModelContext.StorageContext.StorageProvider.StorePath);
                if (attempt.Succeeded)
                {
                    string simpleThumbnailPath = attempt.LocalThumbnailPath;
                    if (File.Exists(attempt.FullThumbnailPath))
                    {
                        entity.ThumbnailUri = simpleThumbnailPath;
                        break; // Don't download the rest of thumbnails. Succeeded with this one
                    }
                }
            }
        }

        /// <summary>
        /// A string that is not an absolute URI makes this method return false.
        /// </summary>
        private bool TryGetFileName(string url, out string fileName)
        {
            fileName = string.Empty;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return false;
            // LocalPath drops the query string, so a URL whose path is /img/photo.jpg followed by
            // a query gives photo.jpg. A path that ends in / gives an empty name.
            fileName = Path.GetFileName(uri.LocalPath);
            return true;
        }

        /// <summary>
        /// Brings the image into storePath under a fresh random name that keeps the source's
        /// extension. A rooted path is treated as a local file and copied; anything else must parse
        /// as an absolute URI and is downloaded. On any failure the exception is caught, and the
        /// result is returned without being marked as succeeded.
        /// </summary>
        private async Task<DownloadOperationResult> TryDownloadAndSaveImage(string url, string storePath)
        {
            bool download = false;

            DownloadOperationResult result = new DownloadOperationResult();

            string fileName;
            // Path.IsPathRooted is true for local paths such as drive-letter paths and false for
            // web URLs, which go to the download branch.
            if (Path.IsPathRooted(url))
            {
                fileName = Path.GetFileName(url);
            }
            else
            {
                download = true;
                if (!TryGetFileName(url, out fileName))
                    return result;
            }
            string ext = Path.GetExtension(fileName);
            // Example: the random name abcd1234.efg plus the extension .jpg gives
            // abcd1234.efg.jpg, so each attempt gets its own file name. A source with no extension
            // gets no extension added.
            string tempName = Path.GetRandomFileName();
            string thumbnailName = tempName + ext;
            string fullFileName = Path.Combine(storePath, thumbnailName);

            if (download)
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        // Save to disk
                        await client.DownloadFileTaskAsync(url, fullFileName);
                        result.LocalThumbnailPath = thumbnailName;
                        result.FullThumbnailPath = fullFileName;
                        result.Succeeded = true;
                    }
                }
                catch(Exception ex)
                {
                }
            }
            else
            {
                try
                {
                    // File.Copy runs on a worker thread so the calling thread is not blocked
                    // during the copy. It throws if the target already exists, and the catch turns
                    // that into a failed result.
                    await Task.Run(() =>
                    {
                        File.Copy(url, fullFileName);
                    });

                    result.LocalThumbnailPath = thumbnailName;
                    result.FullThumbnailPath = fullFileName;
                    result.Succeeded = true;
                }
                catch (Exception ex)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Gets a native bitmap from the shell, converts it into a WPF BitmapSource and freezes it.
        /// The handle is wrapped in SafeHBitmapHandle inside a using block, so it is released when
        /// the block ends, after the conversion has read it.
        /// </summary>
        private static ImageSource GetShellThumbnail(bool getLarge, ImageSource imgSrc, string uri)
        {
            IntPtr hbitmap = GetShellItemThumbnail(getLarge, uri);

            SafeHBitmapHandle safeHBitmapHandle = new SafeHBitmapHandle(hbitmap, ownsHandle: true);
            using (safeHBitmapHandle)
            {
                // Int32Rect.Empty converts the whole bitmap, and FromEmptyOptions keeps the bitmap
                // at its own size.
                imgSrc = Imaging.CreateBitmapSourceFromHBitmap(
                    hbitmap,
                    IntPtr.Zero, // palette, only for indexed formats
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }

            // Frozen so the result can be used from threads other than the one that created it.
            imgSrc.Freeze();

            return imgSrc;
        }

        /// <summary>
        /// Requests a 256 by 256 thumbnail, or 1024 by 1024 when large, scaled to fit. Because the
        /// interop uses PreserveSig false, failures in either COM call are thrown as exceptions, so
        /// no return code has to be checked here.
        /// </summary>
        private static IntPtr GetShellItemThumbnail(bool large, string uri)
        {
            ThumbnailProvider.SIZE sz = new ThumbnailProvider.SIZE(1024, 1024);
            if (!large)
            {
                sz.cx = 256;
                sz.cy = 256;
            }

            ThumbnailProvider.IShellItem shellItem = null;
            IntPtr thBmp = IntPtr.Zero;

            // The same GUID as in the IShellItem declaration above, so the shell item is returned
            // as that interface.
            Guid g = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");
            SHCreateItemFromParsingName(uri, IntPtr.Zero, g, out shellItem);

            // The cast performs a COM QueryInterface and throws InvalidCastException if the item
            // does not offer the image factory.
            var imageFactory = (ThumbnailProvider.IShellItemImageFactory)shellItem;
            imageFactory.GetImage(sz, ThumbnailProvider.SIIGBF.SIIGBF_RESIZETOFIT, out thBmp);

            shellItem = null;

            return thBmp;
        }

        /// <summary>
        /// Alternative path that goes through the Windows API Code Pack's ShellFile instead of
        /// direct COM calls. It returns the pack's extra-large or large bitmap source, frozen so it
        /// can be used across threads.
        /// </summary>
        private static ImageSource GetShellThumbnailOLD(bool getLarge, ImageSource imgSrc, string uri)
        {
            var shellItem = ShellFile.FromFilePath(uri);

            if (getLarge)
            {
                imgSrc = shellItem.Thumbnail.ExtraLargeBitmapSource;
                imgSrc.Freeze();
            }
            else
            {
                imgSrc = shellItem.Thumbnail.LargeBitmapSource;
                imgSrc.Freeze();
            }

            return imgSrc;
        }
    }
}
