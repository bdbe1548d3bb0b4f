/*
 * Modal dialog that edits a date and a confidence value. Value reads and writes the date picker,
 * and Confidence reads and writes the slider. The caller reads both after ShowDialog returns true.
 * The constructor's title is shown on the window and its label when the window loads, and the date
 * picker then takes focus.
 */
using System.Collections.ObjectModel;

namespace System.Windows.Controls.Dialogs;

/// <summary>
/// Interaction logic for EditKeyDateDialog.xaml
/// </summary>
public partial class EditKeyDateDialog : Window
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
        // The picker's value is nullable, and reading .Value without a chosen date throws
        // InvalidOperationException.
        get { return createdDatePicker.Value.Value; }
        set { createdDatePicker.Value = value; }
    }

    string _dialogTitle;
    public EditKeyDateDialog( string dialogTitle = "Edit date" )
    {
        _dialogTitle = dialogTitle;
        InitializeComponent();
        DataContext = this;
    }

    void bOk_Click( object sender, RoutedEventArgs e )
    {
        // Setting DialogResult to true closes the modal window with a confirmed result.
        DialogResult = true;
    }

    void Window_Loaded( object sender, RoutedEventArgs e )
    {
        base.Title = _dialogTitle;
        editDateDialogTitleLabel.Content = _dialogTitle;
        createdDatePicker.Focus();
    }

    void tbValue_TextChanged( object sender, TextChangedEventArgs e )
    {
    }
}
