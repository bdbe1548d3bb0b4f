// Stand-in for the Windows API Code Pack's shell objects, which no package registry serves: the members this
// program calls, over the file system. Folders list their folders and files; the known folders are the
// desktop and the computer (its drives), and the shell's virtual folders by their parsing names. A file's
// thumbnail is the file's own picture, scaled, when the file is a picture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum DisplayNameType { Default }

    /// <summary>A file, a folder or a virtual folder of the shell, known by its parsing name (a path, or ::{CLSID}).</summary>
    public abstract class ShellObject : IDisposable
    {
        protected ShellObject(string parsingName) => ParsingName = parsingName;

        public string ParsingName { get; }
        public virtual string Name => System.IO.Path.GetFileName(ParsingName.TrimEnd('\\', '/')) is string name && name.Length > 0 ? name : ParsingName;
        public bool IsFileSystemObject => !ParsingName.StartsWith("::") && (File.Exists(ParsingName) || Directory.Exists(ParsingName));
        public bool IsLink => string.Equals(System.IO.Path.GetExtension(ParsingName), ".lnk", StringComparison.OrdinalIgnoreCase);

        /// <summary>The folder that holds this one; a drive's is the computer.</summary>
        public virtual ShellObject Parent
            => System.IO.Path.GetPathRoot(ParsingName) != ParsingName && Directory.GetParent(ParsingName.TrimEnd('\\', '/')) is DirectoryInfo parent
                ? new ShellFolder(parent.FullName) : (ShellObject)KnownFolders.Computer;

        public string GetDisplayName(DisplayNameType type) => Name;

        public static ShellObject FromParsingName(string parsingName)
            => parsingName == KnownFolders.Computer.ParsingName ? KnownFolders.Computer
            : File.Exists(parsingName) ? new ShellFile(parsingName) : (ShellObject)new ShellFolder(parsingName);

        public void Dispose()
        {
        }
    }

    /// <summary>A folder: its folders, then its files.</summary>
    public class ShellFolder : ShellObject, IEnumerable<ShellObject>
    {
        internal ShellFolder(string path) : base(path)
        {
        }

        protected virtual IEnumerable<ShellObject> Children()
        {
            try
            {
                return Directory.GetDirectories(ParsingName).Select(d => (ShellObject)new ShellFolder(d))
                    .Concat(Directory.GetFiles(ParsingName).Select(f => new ShellFile(f))).ToList();
            }
            catch (Exception exc) when (exc is UnauthorizedAccessException || exc is IOException)
            {
                return new ShellObject[0];
            }
        }

        public IEnumerator<ShellObject> GetEnumerator() => Children().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The computer: its drives that are ready.</summary>
    internal sealed class ComputerFolder : ShellFolder
    {
        internal ComputerFolder() : base("::{20D04FE0-3AEA-1069-A2D8-08002B30309D}")
        {
        }

        public override string Name => "Computer";
        public override ShellObject Parent => KnownFolders.Desktop;

        protected override IEnumerable<ShellObject> Children()
            => DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => (ShellObject)new ShellFolder(d.RootDirectory.FullName)).ToList();
    }

    /// <summary>A virtual folder of the shell that holds nothing here.</summary>
    internal sealed class VirtualFolder : ShellFolder
    {
        internal VirtualFolder(string parsingName) : base(parsingName)
        {
        }

        protected override IEnumerable<ShellObject> Children() => new ShellObject[0];
    }

    /// <summary>The desktop: its folders and files, with the computer first.</summary>
    internal sealed class DesktopFolder : ShellFolder
    {
        internal DesktopFolder() : base(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))
        {
        }

        public override ShellObject Parent => null;

        protected override IEnumerable<ShellObject> Children()
            => new ShellObject[] { KnownFolders.Computer }.Concat(Directory.Exists(ParsingName) ? base.Children() : new ShellObject[0]);
    }

    public static class KnownFolders
    {
        public static ShellObject Desktop { get; } = new DesktopFolder();
        public static ShellObject Computer { get; } = new ComputerFolder();
        public static ShellObject ControlPanel { get; } = new VirtualFolder("::{26EE0668-A00A-44D7-9371-BEB064C98683}");
        public static ShellObject RecycleBin { get; } = new VirtualFolder("::{645FF040-5081-101B-9F08-00AA002F954E}");
        public static ShellObject Network { get; } = new VirtualFolder("::{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}");
        public static ShellObject Libraries { get; } = new VirtualFolder("::{031E4825-7B94-4DC3-B131-E946B44C8DD5}");
    }

    public class ShellFile : ShellObject
    {
        internal ShellFile(string path) : base(path)
        {
        }

        public string Path => ParsingName;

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
