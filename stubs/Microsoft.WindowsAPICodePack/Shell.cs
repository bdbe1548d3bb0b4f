// Stand-in for the Windows API Code Pack's shell objects, which no package registry serves: the members this
// program calls. A file's thumbnail is the file's own picture, scaled, when the file is a picture.
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellFile
    {
        private ShellFile(string path) => Path = path;

        public string Path { get; }

        public static ShellFile FromFilePath(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("No such file", path);
            return new ShellFile(path);
        }

        public ShellThumbnail Thumbnail => new ShellThumbnail(Path);
    }

    public class ShellThumbnail
    {
        private readonly string _path;

        internal ShellThumbnail(string path) => _path = path;

        public BitmapSource ExtraLargeBitmapSource => Load(1024);
        public BitmapSource LargeBitmapSource => Load(256);

        private BitmapSource Load(int width)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = width;
                image.UriSource = new Uri(_path);
                image.EndInit();
                return image;
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }
    }
}
