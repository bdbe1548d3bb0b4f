/*
 * Holds Frame's shared state: a FilterBy dependency property, static settings shared by all
 * instances, a per-user pipe name, and a helper that queues file additions on the thread pool
 * while spacing them left to right.
 */
#region Using

using System;
using System.ComponentModel;
using System.Reflection;

using System.Runtime.Versioning;

using System.Security.Principal;

using System.Threading;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.TextFormatting;
using System.Windows.Shell;
using System.Windows.Threading;

using WinForms = System.Windows.Forms;

using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;

#endregion Using

namespace ZALVIRIO.WPF {
    public partial class Frame : UserControl, IFrame, INotifyPropertyChanged {

        public delegate void FilterByChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);

        #region Fields and Properties

        /// <summary>
        /// Defaults to EntityFilter.Everything; FilterByChangedInternally runs whenever the value
        /// changes.
        /// </summary>
        public static readonly DependencyProperty FilterByProperty =
            DependencyProperty.Register(
                "FilterBy",
                typeof(EntityFilter),
                typeof(Frame),
                new PropertyMetadata(
                    EntityFilter.Everything,
                    new PropertyChangedCallback(FilterByChangedInternally)));

        public static Model CurrentModel = null;
        public static Boolean IsProjectsFilterShown = false;
        /// <summary>
        /// True when GetEntryAssembly returns null, as it does when an unmanaged host starts the
        /// code.
        /// </summary>
        public static Boolean IsShellHosted = Assembly.GetEntryAssembly() == null;    // This instance can be hosted independently or within our own shell.
        public static Boolean UseClusters = true;
        public static String RootFolder = string.Empty;

        /// <summary>
        /// The user's SID makes the name per-user; a null User leaves just the prefix.
        /// </summary>
        private static readonly string PipeName = "QuickLook.App.Pipe." + WindowsIdentity.GetCurrent().User?.Value;
        #endregion Fields and Properties


        /// <summary>
        /// Adds the entity file on a worker thread, and shifts the caller's placement rectangle to the
        /// right for the next file.
        /// </summary>
        void AddEntityFileList(string file, bool cut, ref Rect initRect) {
            // Ref parameters can't be captured by lambdas, so the worker gets a copy of the
            // rectangle as it was at call time.
            Rect pos = initRect;
            ThreadPool.QueueUserWorkItem((state) => {
                AddEntityFile(file, cut, pos);
            });
            // Moves right by 1.5 widths, leaving half a width of gap: X=0 and Width=100 give the
            // next X=150.
            initRect = new Rect(initRect.X + initRect.Width * 1.5, initRect.Y, initRect.Width, initRect.Height);
        }
    }
}
