// Stand-in for the Windows API Code Pack's common file dialog, which is not served here: it opens the
// WPF open-file dialog with the given title and filters.
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            ExtensionList = extensionList;
        }

        public string DisplayName { get; }
        public string ExtensionList { get; }
    }

    public class CommonOpenFileDialog
    {
        public CommonOpenFileDialog(string title) { Title = title; }

        public string Title { get; set; }
        public bool AllowNonFileSystemItems { get; set; }
        public bool Multiselect { get; set; }
        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog(Window ownerWindow)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Title,
                Multiselect = Multiselect,
                // "*.jpg,*.jpeg" lists several patterns, which the WPF dialog separates with ';'.
                Filter = string.Join("|", Filters.Select(f => f.DisplayName + "|" + f.ExtensionList.Replace(',', ';')))
            };
            if (dialog.ShowDialog(ownerWindow) != true) return CommonFileDialogResult.Cancel;
            FileName = dialog.FileName;
            return CommonFileDialogResult.Ok;
        }
    }
}
