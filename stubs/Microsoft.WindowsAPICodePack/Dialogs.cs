// Stand-in for the Windows API Code Pack's common file dialog, which is not served here: it opens the
// WPF open-file dialog with the given title and filters; its task dialog is a WPF message box.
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

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum TaskDialogStandardIcon { None, Warning, Error, Information, Shield }

    public enum TaskDialogExpandedDetailsLocation { Hide, ExpandContent, ExpandFooter }

    [System.Flags]
    public enum TaskDialogStandardButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None, Ok, Yes, No, Cancel, Retry, Close }

    /// <summary>The Windows task dialog, shown as a WPF message box with its instruction, text and details.</summary>
    public class TaskDialog
    {
        public string Caption { get; set; }
        public string InstructionText { get; set; }
        public string Text { get; set; }
        public TaskDialogStandardIcon Icon { get; set; }
        public bool Cancelable { get; set; }
        public TaskDialogExpandedDetailsLocation ExpansionMode { get; set; }
        public TaskDialogStandardButtons StandardButtons { get; set; }
        public bool DetailsExpanded { get; set; }
        public string DetailsCollapsedLabel { get; set; }
        public string DetailsExpandedLabel { get; set; }
        public string DetailsExpandedText { get; set; }

        public TaskDialogResult Show()
        {
            // The details text is always part of the message, not hidden behind an expander as in
            // the Windows task dialog; ExpansionMode and the details labels are never read.
            var text = string.Join(System.Environment.NewLine + System.Environment.NewLine,
                new[] { InstructionText, Text, DetailsExpandedText }.Where(t => !string.IsNullOrEmpty(t)));
            // Only Yes, No and Cancelable choose the buttons. The Cancel, Retry and Close flags,
            // which the task dialog shows as buttons, are never read, and Cancelable adds a Cancel
            // button.
            bool yesNo = (StandardButtons & (TaskDialogStandardButtons.Yes | TaskDialogStandardButtons.No)) != 0;
            var buttons = yesNo ? (Cancelable ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo) : (Cancelable ? MessageBoxButton.OKCancel : MessageBoxButton.OK);
            var image = Icon == TaskDialogStandardIcon.Error ? MessageBoxImage.Error : Icon == TaskDialogStandardIcon.Warning ? MessageBoxImage.Warning
                : Icon == TaskDialogStandardIcon.Information ? MessageBoxImage.Information : MessageBoxImage.None;
            switch (MessageBox.Show(text, Caption, buttons, image))
            {
                case MessageBoxResult.Yes: return TaskDialogResult.Yes;
                case MessageBoxResult.No: return TaskDialogResult.No;
                case MessageBoxResult.OK: return TaskDialogResult.Ok;
                default: return TaskDialogResult.Cancel;
            }
        }
    }
}
