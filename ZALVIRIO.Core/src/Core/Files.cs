/*
 * Provides the file-system plumbing the folder apps use. Watcher turns a WatcherInfo into a set of
 * FileSystemWatchers and re-raises their notices as WatcherEventArgs, whose WatcherArguments copy
 * plain values out of the framework's event. The path helpers tell where a path lies: on a local
 * drive, inside a folder, or in the temporary rename of an Office save. XCopy copies a file in 1
 * MiB chunks and reports its progress. TryFindMovedFile searches folder trees for a file with a
 * known name, size and SHA-256 checksum. A Watcher reports nothing until Start is called, and
 * Dispose releases all of its watchers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ZALVIRIO.Configuration.Settings;
using ZALVIRIO.Core;

namespace ZALVIRIO.Core
{
    /// <summary>What a Watcher watches: a folder, its subfolders if asked, the changes to report.</summary>
    public class WatcherInfo
    {
        /// <summary>
        /// Every FileSystemWatcher is constructed on this path, and that constructor throws
        /// ArgumentException when the folder does not exist.
        /// </summary>
        public string WatchPath { get; set; }
        public bool IncludeSubFolders { get; set; }
        /// <summary>
        /// Each flag set here gets a watcher of its own that raises the matching EventChanged…
        /// event. WatchesFilters then decides which kinds of change are wired to events at all.
        /// </summary>
        public NotifyFilters ChangesFilters { get; set; }
        public WatcherChangeTypes WatchesFilters { get; set; }
        public bool WatchForDisposed { get; set; }
        public bool WatchForError { get; set; }
        /// <summary>
        /// The size is in kilobytes, and values below 4 are raised to 4: 0 gives a 4096-byte buffer
        /// and 64 gives 65536 bytes.
        /// </summary>
        public int BufferKBytes { get; set; }
    }

    /// <summary>A change a Watcher saw; Arguments holds its paths (OldFullPath is set for a rename only).</summary>
    public class WatcherEventArgs : EventArgs
    {
        /// <summary>
        /// The framework's arguments are copied into WatcherArguments straight away, so handlers
        /// read plain values.
        /// </summary>
        public WatcherEventArgs(FileSystemEventArgs arguments) => Arguments = new WatcherArguments(arguments);

        public WatcherArguments Arguments { get; }
    }

    public class WatcherArguments
    {
        internal WatcherArguments(FileSystemEventArgs arguments)
        {
            ChangeType = arguments.ChangeType;
            FullPath = arguments.FullPath;
            Name = arguments.Name;
            // Only RenamedEventArgs carries an old path; for Created, Changed and Deleted the cast
            // yields null, and so OldFullPath is null.
            OldFullPath = (arguments as RenamedEventArgs)?.OldFullPath;
        }

        public WatcherChangeTypes ChangeType { get; }
        public string FullPath { get; }
        public string Name { get; }
        public string OldFullPath { get; }
    }

    public delegate void WatcherEventHandler(object sender, WatcherEventArgs e);

    /// <summary>
    /// Watches a folder for changes and reports each kind of change through its own event: one file-system watcher
    /// per kind of change asked for, since a watcher does not tell which property changed.
    /// </summary>
    public class Watcher : IDisposable
    {
        /// <summary>
        /// Holds every watcher the constructor made, so Start, Stop and Dispose act on all of them
        /// together.
        /// </summary>
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        public Watcher(WatcherInfo info)
        {
            Info = info;
            // Pairs each NotifyFilters flag with a getter for its event. The getter reads the
            // event field when a change arrives, not at construction, so handlers added after the
            // constructor still receive notices.
            var filters = new (NotifyFilters Filter, Func<WatcherEventHandler> Event)[]
            {
                (NotifyFilters.Attributes, () => EventChangedAttribute), (NotifyFilters.CreationTime, () => EventChangedCreationTime),
                (NotifyFilters.DirectoryName, () => EventChangedDirectoryName), (NotifyFilters.FileName, () => EventChangedFileName),
                (NotifyFilters.LastAccess, () => EventChangedLastAccess), (NotifyFilters.LastWrite, () => EventChangedLastWrite),
                (NotifyFilters.Security, () => EventChangedSecurity), (NotifyFilters.Size, () => EventChangedSize)
            };
            // Only flags set in ChangesFilters get a watcher. For example, LastWrite | Size makes
            // two watchers, and each routes its Changed notices to the event of the one flag it
            // watches.
            foreach (var (filter, changed) in filters.Where(f => (info.ChangesFilters & f.Filter) != 0))
            {
                var watcher = NewWatcher(filter);
                // Without Changed in WatchesFilters, these watchers are still created and started,
                // but no handler is attached, so their notices go nowhere.
                if ((info.WatchesFilters & WatcherChangeTypes.Changed) != 0)
                    watcher.Changed += (o, e) => changed()?.Invoke(this, new WatcherEventArgs(e));
                _watchers.Add(watcher);
            }
            // Created, Deleted and Renamed all come from one further watcher on file and folder
            // names. It is made even when none of those three is asked for.
            var main = NewWatcher(NotifyFilters.FileName | NotifyFilters.DirectoryName);
            if ((info.WatchesFilters & WatcherChangeTypes.Created) != 0)
                main.Created += (o, e) => EventCreated?.Invoke(this, new WatcherEventArgs(e));
            if ((info.WatchesFilters & WatcherChangeTypes.Deleted) != 0)
                main.Deleted += (o, e) => EventDeleted?.Invoke(this, new WatcherEventArgs(e));
            if ((info.WatchesFilters & WatcherChangeTypes.Renamed) != 0)
                main.Renamed += (o, e) => EventRenamed?.Invoke(this, new WatcherEventArgs(e));
            _watchers.Add(main);
        }

        /// <summary>
        /// All watchers share the path, the subfolder setting and the buffer size; only the notify
        /// filter differs between them.
        /// </summary>
        private FileSystemWatcher NewWatcher(NotifyFilters filter)
            => new FileSystemWatcher(Info.WatchPath)
            {
                IncludeSubdirectories = Info.IncludeSubFolders,
                NotifyFilter = filter,
                InternalBufferSize = Math.Max(4, Info.BufferKBytes) * 1024
            };

        public WatcherInfo Info { get; }

        public event WatcherEventHandler EventChangedAttribute;
        public event WatcherEventHandler EventChangedCreationTime;
        public event WatcherEventHandler EventChangedDirectoryName;
        public event WatcherEventHandler EventChangedFileName;
        public event WatcherEventHandler EventChangedLastAccess;
        public event WatcherEventHandler EventChangedLastWrite;
        public event WatcherEventHandler EventChangedSecurity;
        public event WatcherEventHandler EventChangedSize;
        public event WatcherEventHandler EventCreated;
        public event WatcherEventHandler EventDeleted;
        public event WatcherEventHandler EventRenamed;

        /// <summary>
        /// Watchers raise nothing until EnableRaisingEvents is set, so handlers attached before
        /// Start miss no notices. Stop pauses all the watchers, and Start resumes them.
        /// </summary>
        public void Start() => _watchers.ForEach(w => w.EnableRaisingEvents = true);
        public void Stop() => _watchers.ForEach(w => w.EnableRaisingEvents = false);
        public void Dispose() => _watchers.ForEach(w => w.Dispose());
    }
}

namespace ZALVIRIO.Plugins
{
    public delegate void OnInformationStructureChangedEventHandler(object sender, WatcherEventArgs e);

    /// <summary>An app whose accounts reach folders of this computer, or folders a sync service shares.</summary>
    public interface ISharedFolderApp : ICallavioApp
    {
        bool IsShellItemRootedInAppRoot(string shellItemPath, out List<IAppAccount> accounts);
        bool TryGetSharedFolderAppItemDataContainerFromShellItem(string shellItemPath, IAppAccount account, out ZALVIRIO.WPF.Data.SharedFolderAppItemDataContainer container);
    }

    /// <summary>An app of this computer's folders, which watches the files and folders spaces link to.</summary>
    public interface ILocalFolderApp : ISharedFolderApp
    {
        event OnInformationStructureChangedEventHandler OnInformationStructureChanged;
        Task<bool> TryWatchShellItem(string shellItemPath, string entityId, string modelId, bool blockNewShellItemsScan);
    }

    /// <summary>An app that keeps files for spaces.</summary>
    public interface IFileStorageApp
    {
        Task ImportShellItem(string localFileNamePath, IAppAccount account, IModel holdingModel, Rect pos);
    }
}

namespace ZALVIRIO.WPF.Data
{
    /// <summary>A file or folder of a shared-folder app, dragged onto the zoomable space.</summary>
    [Serializable]
    public class SharedFolderAppItemDataContainer
    {
        public SharedFolderAppItemDataContainer(string fileSystemPath, string title, string rootFolder, bool isFolder, string accountId, string containerEntityKind)
        {
            FileSystemPath = fileSystemPath;
            Title = title;
            RootFolder = rootFolder;
            IsFolder = isFolder;
            AccountId = accountId;
            ContainerEntityKind = containerEntityKind;
        }

        public string FileSystemPath { get; }
        public string Title { get; }
        public string RootFolder { get; }
        public bool IsFolder { get; }
        public string AccountId { get; }
        public string ContainerEntityKind { get; }
    }
}

namespace ZALVIRIO
{
    public static class PathExtensions
    {
        /// <summary>
        /// Gives true only for an existing folder; a file path or a missing path gives false.
        /// </summary>
        public static bool IsDirectory(this string path) => Directory.Exists(path);

        /// <summary>Whether the path is on a fixed or removable drive of this computer.</summary>
        public static bool IsLocalPath(this string path)
        {
            // Relative paths and UNC paths starting with \\ count as not local without any drive
            // being queried.
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) || path.StartsWith(@"\\"))
                return false;
            try
            {
                // The drive is read from the path's root, for example C:\ for C:\data\x.txt. A
                // mapped network letter reports DriveType.Network and so counts as not local.
                var drive = new DriveInfo(Path.GetPathRoot(path));
                return drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable;
            }
            catch (ArgumentException)
            {
                // When DriveInfo rejects the root, the path counts as local only if its root is a
                // single /.
                return Path.GetPathRoot(path) == "/";
            }
        }

        /// <summary>Whether the other path lies inside this folder path.</summary>
        public static bool IsParentPathOf(this string folder, string path)
        {
            // The trailing separator keeps siblings that share a prefix out: for the folder C:\a,
            // the path C:\ab\f.txt does not start with C:\a\ and gives false. The folder itself
            // also gives false. Case is ignored in the comparison.
            string parent = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(parent, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a rename is the step of an Office save that turns the document into a temporary file (the new name
        /// a .tmp file, or one starting with ~, in the same folder).
        /// </summary>
        public static bool IsRenameOfOfficeFileToTmpFile(this string oldPath, string newPath)
        {
            // A null newPath becomes an empty name, which fails both name tests. For example,
            // report.docx renamed to ~WRL0001.tmp in the same folder gives true; the same rename
            // into another folder gives false.
            string newName = Path.GetFileName(newPath ?? string.Empty);
            return string.Equals(Path.GetDirectoryName(oldPath), Path.GetDirectoryName(newPath), StringComparison.OrdinalIgnoreCase)
                && (newName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) || newName.StartsWith("~"));
        }

        /// <summary>Whether the folder's content can be listed.</summary>
        public static bool IsDirectoryAccessable(this string path)
        {
            try
            {
                // Any() forces the first read of the folder, which is where access errors surface.
                // An empty but readable folder still gives true, while a missing folder raises
                // DirectoryNotFoundException, an IOException, and gives false.
                Directory.EnumerateFileSystemEntries(path).Any();
                return true;
            }
            catch (Exception exc) when (exc is UnauthorizedAccessException || exc is IOException)
            {
                return false;
            }
        }
    }
}

namespace Microsoft.Win32
{
    /// <summary>How far a copy of an entity's file has got.</summary>
    public class EntityCopyProgressChangedEventArgs : EventArgs
    {
        public Guid Id { get; set; }
        public object Entity { get; set; }
        public string AppId { get; set; }
        public string Title { get; set; }
        public string Source { get; set; }
        public string Destination { get; set; }
        public int ProgressPercentage { get; set; }
        public bool Completed { get; set; }
        public Exception Error { get; set; }
    }

    /// <summary>Copies (or moves) a file in chunks, telling the caller how far it has got and when it is done.</summary>
    public static class XCopy
    {
        /// <summary>
        /// One progress report is made per 1 MiB chunk, so a 10 MiB file gives ten reports before
        /// the final one.
        /// </summary>
        private const int ChunkSize = 1 << 20;

        public static void Copy(string source, string destination, Guid id, bool overwrite, bool createDestinationFolder, bool move,
            EventHandler<EntityCopyProgressChangedEventArgs> progressChanged)
            => Copy(source, destination, id, overwrite, createDestinationFolder, move, null, progressChanged);

        /// <summary>Copies the file of the entity with the given id and title.</summary>
        public static void Copy(string source, string destination, Guid id, bool overwrite, bool createDestinationFolder, bool move, string title,
            EventHandler<EntityCopyProgressChangedEventArgs> progressChanged)
            => Copy(source, destination, null, id, null, overwrite, createDestinationFolder, move, progressChanged, title);

        /// <summary>
        /// Both shorter overloads end up here; the entity, app id and title are only carried along
        /// in the progress arguments.
        /// </summary>
        public static void Copy(string source, string destination, object entity, Guid id, string appId, bool overwrite, bool createDestinationFolder, bool move,
            EventHandler<EntityCopyProgressChangedEventArgs> progressChanged, string title = null)
        {
            // One arguments object is reused for every report, so a handler that keeps a reference
            // to it sees later values.
            var progress = new EntityCopyProgressChangedEventArgs { Id = id, Entity = entity, AppId = appId, Title = title, Source = source, Destination = destination };
            try
            {
                if (createDestinationFolder)
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(destination)));
                // With overwrite false, FileMode.CreateNew throws IOException when the destination
                // exists; that exception is caught below, and the source is left untouched.
                using (var input = System.IO.File.OpenRead(source))
                using (var output = new System.IO.FileStream(destination, overwrite ? System.IO.FileMode.Create : System.IO.FileMode.CreateNew))
                {
                    var buffer = new byte[ChunkSize];
                    long copied = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        copied += read;
                        // The percentage comes from the bytes copied so far: 3 MiB of a 4 MiB file
                        // gives 3 × 100 / 4 = 75. The product is computed in long, so large files
                        // do not overflow an int.
                        progress.ProgressPercentage = input.Length == 0 ? 100 : (int)(copied * 100 / input.Length);
                        progressChanged?.Invoke(null, progress);
                    }
                }
                // The source is deleted only after both streams are closed, and only when no
                // exception was thrown before this point.
                if (move)
                    System.IO.File.Delete(source);
            }
            catch (Exception exc) when (exc is System.IO.IOException || exc is UnauthorizedAccessException)
            {
                // Only IO and access errors are caught here; they go into the progress arguments
                // and the log instead of reaching the caller.
                progress.Error = exc;
                ZALVIRIO.Log.Exception("Copy of " + source + " to " + destination, exc);
            }
            // The final report says 100 and Completed after a caught error too, so listeners must
            // check Error to tell success from failure.
            progress.ProgressPercentage = 100;
            progress.Completed = true;
            progressChanged?.Invoke(null, progress);
        }
    }
}

namespace System.IO
{
    using System.Collections.Generic;
    using System.Linq;
    using ZALVIRIO;

    public static class PathExtensions
    {
        /// <summary>The path relative to the root folder; the path itself when it lies outside it.</summary>
        public static string GetRelativePath(string path, string root)
        {
            // For the root C:\data, the path C:\data\a\b.txt gives a\b.txt. A path outside the
            // root, such as D:\x.txt, comes back exactly as given, not in its full form.
            string folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? full.Substring(folder.Length) : path;
        }
    }

    public static class FileInfoExtensions
    {
        /// <summary>
        /// Looks for the file that was at the path and was moved: a file of the same name, size and checksum in the
        /// folder tree the path was in, or else in the user's own folders. Its path, when one is found.
        /// </summary>
        public static System.Threading.Tasks.Task<Tuple<bool, string>> TryFindMovedFile(string fileHash, long fileSize, string oldFullPath, bool skipLargeFiles, long largeFileSizeThreshold)
            => System.Threading.Tasks.Task.Run(() =>
            {
                string name = Path.GetFileName(oldFullPath);
                var roots = new[] { Directory.GetParent(Path.GetDirectoryName(oldFullPath) ?? string.Empty)?.FullName, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) }
                    .Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r)).Distinct();
                // Each candidate is checked by name and size before its checksum is computed, and
                // the first full match wins. When skipLargeFiles is set and a candidate exceeds
                // the threshold, its checksum attempt fails, so it cannot match.
                foreach (string root in roots)
                    foreach (string candidate in FilesNamed(root, name))
                        if (candidate != oldFullPath && new FileInfo(candidate).Length == fileSize
                            && new FileInfo(candidate).TryComputeSHAChecksum(skipLargeFiles, largeFileSizeThreshold) is var hash && hash.Item1 && hash.Item2 == fileHash)
                            return new Tuple<bool, string>(true, candidate);
                return new Tuple<bool, string>(false, string.Empty);
            });

        /// <summary>
        /// Walks the tree depth-first with an explicit stack instead of recursion. A folder that
        /// can't be read is skipped together with everything below it.
        /// </summary>
        private static IEnumerable<string> FilesNamed(string folder, string name)
        {
            var pending = new Stack<string>();
            pending.Push(folder);
            while (pending.Count > 0)
            {
                string current = pending.Pop();
                string[] files, folders;
                try
                {
                    files = Directory.GetFiles(current, name);
                    folders = Directory.GetDirectories(current);
                }
                catch (Exception exc) when (exc is UnauthorizedAccessException || exc is IOException)
                {
                    continue;
                }
                foreach (string file in files)
                    yield return file;
                foreach (string sub in folders)
                    pending.Push(sub);
            }
        }

        /// <summary>Copies the file over any file at the destination; false when it can't be copied.</summary>
        public static bool CopyFileUsingAlphaFS(string sourceFileName, string destFileName)
        {
            try
            {
                // The true argument overwrites any file at the destination; the copy runs
                // synchronously on the caller's thread.
                File.Copy(sourceFileName, destFileName, true);
                return true;
            }
            catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException)
            {
                // A failure is logged and reported as false rather than thrown; other exception
                // types still reach the caller.
                ZALVIRIO.Log.Exception("Copy of " + sourceFileName, exc);
                return false;
            }
        }
    }
}
