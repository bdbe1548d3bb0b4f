/*
 * Modal dialog that edits a date and time along with a confidence value. Value and Confidence read
 * and write the picker and slider directly, so they work only after InitializeComponent has run in
 * the constructor. The caller sets them, calls ShowDialog, and reads them back after a true
 * result. The title passed to the constructor is applied to the window and its label when the
 * window loads.
 */
using System.Collections.ObjectModel;

namespace System.Windows.Controls.Dialogs;

/// <summary>
/// Interaction logic for EditDateTimeDialog.xaml
/// </summary>
public partial class EditDateTimeDialog : Window
{
    ObservableCollection<RangeItems> customCollection = new ObservableCollection<RangeItems>();
    public ObservableCollection<RangeItems> CustomCollection
    {
        get { return customCollection; }
        set { customCollection = value; }
    }

    public double Confidence
    {
        get { return (double)confidenceRangeSlider.Value; }
        set { confidenceRangeSlider.Value = value; }
    }

    public DateTime Value
    {
        // The picker's value is nullable, and reading .Value when no date is entered throws
        // InvalidOperationException.
        get { return createdDateTimePicker.DateTime.Value; }
        set { createdDateTimePicker.DateTime = value; }
    }

    string _dialogTitle;
    public EditDateTimeDialog( string dialogTitle = "Edit time" )
    {
        _dialogTitle = dialogTitle;
        InitializeComponent();
        // DataContext is set to the dialog itself, so XAML bindings resolve against its own
        // properties, such as CustomCollection.
        DataContext = this;
    }

    void bOk_Click( object sender, RoutedEventArgs e )
    {
        // In a modal window, setting DialogResult to true closes it and makes ShowDialog return
        // true.
        DialogResult = true;
    }

    void Window_Loaded( object sender, RoutedEventArgs e )
    {
        base.Title = _dialogTitle;
        editDateDialogTitleLabel.Content = _dialogTitle;
        createdDateTimePicker.Focus();
    }

    void tbValue_TextChanged( object sender, TextChangedEventArgs e )
    {
    }
}
