using System;
using System.Collections;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell;

namespace ZALVIRIO.Apps.LocalFolders
{
    internal static class LocalFoldersConstants
    {
        internal static class Kinds
        {
            /// <summary>The kind of a folder of this computer that a space links to.</summary>
            internal const string Folder = "DalviRia.Apps.LocalFolders.Kinds.Folder";
        }
    }

    /// <summary>Orders the pane's shell items: folders before files, then by name, whatever the case.</summary>
    public class ShellItemSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            var first = x as ShellObject;
            var second = y as ShellObject;
            if (first == null || second == null)
                return first == null ? (second == null ? 0 : 1) : -1;
            bool firstIsFolder = first is ShellFolder, secondIsFolder = second is ShellFolder;
            if (firstIsFolder != secondIsFolder)
                return firstIsFolder ? -1 : 1;
            return string.Compare(first.Name, second.Name, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
