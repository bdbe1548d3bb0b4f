using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ZALVIRIO
{
    /// <summary>Joins the platform helpers to the program's window.</summary>
    public static class PlatformWpf
    {
        public static void Init(FrameworkElement root) => Platform.UIDispatcher = root.Dispatcher;
    }

    /// <summary>A GUID written short: 22 characters of URL-safe base 64.</summary>
    public struct ShortGuid
    {
        private readonly Guid _guid;

        public ShortGuid(Guid guid) { _guid = guid; }

        public override string ToString() => Convert.ToBase64String(_guid.ToByteArray()).Replace('/', '_').Replace('+', '-').Substring(0, 22);
    }

    public static class MimeTypeParser
    {
        /// <summary>Whether the content type (as an HTTP answer gives it, with its parameters) is that of a web page.</summary>
        public static bool IsWebPage(string mimeType)
        {
            var type = (mimeType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
            return type == "text/html" || type == "application/xhtml+xml";
        }
    }

    public static class ValueExtensions
    {
        /// <summary>The number, or 0 when it is not one (an unset Canvas.Left, say).</summary>
        public static double GetValueOrDefault(this double value) => double.IsNaN(value) ? 0d : value;

        /// <summary>A size in bytes for people: "1.5 MB".</summary>
        public static string BytesToString(this long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            for (; Math.Abs(size) >= 1024 && unit < units.Length - 1; unit++)
                size /= 1024;
            return size.ToString(unit == 0 ? "0" : "0.#", CultureInfo.CurrentCulture) + " " + units[unit];
        }

        public static string AsStr(this object value) => value?.ToString();

        /// <summary>The text read as a value of the type, or the type's default when it is not one.</summary>
        public static T As<T>(this string text)
        {
            try { return (T)Convert.ChangeType(text, typeof(T), CultureInfo.CurrentCulture); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { return default; }
        }

        /// <summary>A time span for people: "1 h 5 min 3 s".</summary>
        public static string ToReadableString(this TimeSpan span)
        {
            var parts = new List<string>();
            if (span.Days > 0) parts.Add(span.Days + " d");
            if (span.Hours > 0) parts.Add(span.Hours + " h");
            if (span.Minutes > 0) parts.Add(span.Minutes + " min");
            parts.Add(span.Seconds + " s");
            return string.Join(" ", parts);
        }
    }
}

namespace System.Windows
{
    public static class FrameworkElementExtensions
    {
        public static Point ToPoint(this Vector vector) => new Point(vector.X, vector.Y);

        public static T FindVisualParent<T>(this DependencyObject child) where T : DependencyObject => child.TryFindParent<T>();

        /// <summary>The element's own bounds: its actual size from its origin.</summary>
        public static Rect GetActualBoundaries(this FrameworkElement element) => new Rect(0, 0, element.ActualWidth, element.ActualHeight);

        /// <summary>Writes a picture of the element, at its actual size times the scale, to a PNG file.</summary>
        public static void ToPngImageOfActualSize(this FrameworkElement element, double scale, int quality, string path)
        {
            int width = (int)Math.Ceiling(element.ActualWidth * scale), height = (int)Math.Ceiling(element.ActualHeight * scale);
            if (width <= 0 || height <= 0)
                return;
            var bitmap = new RenderTargetBitmap(width, height, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bitmap.Render(element);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(path))
                encoder.Save(file);
        }
    }
}

namespace System.Windows.Controls
{
    public static class ZoomableCanvasExtensions
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool GetCursorPos(out CursorPoint point);

        private struct CursorPoint { public int X, Y; }

        /// <summary>
        /// Where the pointer is over the canvas now, in the units of its content: the canvas's own transform (its scale and
        /// offset) makes it so. It is asked of the system, as WPF's mouse position stands still during a drag and drop.
        /// </summary>
        public static Point GetCorrectPosition(this ZoomableCanvas canvas)
            => GetCursorPos(out var p) ? canvas.PointFromScreen(new Point(p.X, p.Y)) : Mouse.GetPosition(canvas);
    }
}

namespace System.Windows.Threading
{
    public static class DispatcherExtensions
    {
        private static readonly Dictionary<string, DispatcherTimer> Pending = new Dictionary<string, DispatcherTimer>();

        /// <summary>
        /// Runs the action once the delay has passed, unless another call with the same key comes first, which
        /// takes its place; a call without an action just drops the one waiting under the key.
        /// </summary>
        public static void DelayInvoke(this Dispatcher dispatcher, string key, Action action, TimeSpan delay, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (Pending.TryGetValue(key, out var waiting))
            {
                waiting.Stop();
                Pending.Remove(key);
            }
            if (action == null)
                return;
            var timer = new DispatcherTimer(delay, priority, (s, e) =>
            {
                ((DispatcherTimer)s).Stop();
                Pending.Remove(key);
                action();
            }, dispatcher);
            Pending[key] = timer;
            timer.Start();
        }

        public static void DelayInvoke(this Dispatcher dispatcher, string key, Action action, int milliseconds, DispatcherPriority priority = DispatcherPriority.Normal)
            => dispatcher.DelayInvoke(key, action, TimeSpan.FromMilliseconds(milliseconds), priority);
    }
}

namespace Microsoft.Win32
{
    public static class ClipboardImageHelper
    {
        /// <summary>The picture on the clipboard written to a PNG file of its own, or null when there is none.</summary>
        public static string ImageFileFromClipboardDib()
        {
            var image = System.Windows.Clipboard.GetImage();
            if (image == null)
                return null;
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var file = System.IO.File.Create(path))
                encoder.Save(file);
            return path;
        }
    }
}

namespace System.Net
{
    using Microsoft.Win32;

    /// <summary>Downloads a file of the web for an entity, telling the caller how far it has got and when it is done.</summary>
    public static class RemoteXCopy
    {
        public static void Download(string url, string destination, Guid id, EventHandler<EntityCopyProgressChangedEventArgs> progressChanged)
        {
            var progress = new EntityCopyProgressChangedEventArgs { Id = id, Source = url, Destination = destination };
            var client = new WebClient();
            client.DownloadProgressChanged += (s, e) =>
            {
                progress.ProgressPercentage = e.ProgressPercentage;
                progressChanged?.Invoke(null, progress);
            };
            client.DownloadFileCompleted += (s, e) =>
            {
                progress.Error = e.Error;
                progress.ProgressPercentage = 100;
                progress.Completed = true;
                progressChanged?.Invoke(null, progress);
                client.Dispose();
            };
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
            client.DownloadFileAsync(new Uri(url), destination);
        }
    }
}

namespace ZALVIRIO.WPF
{
    /// <summary>A command that runs an action.</summary>
    public class RelayCommand : System.Windows.Input.ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute) { _execute = execute; }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute(parameter);
    }
}
