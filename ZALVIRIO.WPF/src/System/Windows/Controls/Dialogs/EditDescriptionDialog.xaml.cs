/*
 * Modal dialog for editing a text value, with an optional confidence slider. Value and Confidence
 * read and write the text box and slider directly. The caller reads them after ShowDialog returns
 * true. On load, the constructor's title is applied, and the confidence controls are hidden when
 * the default title is used.
 */
using System.Collections.ObjectModel;

namespace System.Windows.Controls.Dialogs;

/// <summary>
/// Interaction logic for EditDescriptionDialog.xaml
/// </summary>
public partial class EditDescriptionDialog : Window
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

    public string Value
    {
        get { return tbValue.Text; }
        set { tbValue.Text = value; }
    }

    string _dialogTitle;
    public EditDescriptionDialog( string dialogBoxTitle = "Edit description" )
    {
        _dialogTitle = dialogBoxTitle;
        InitializeComponent();
        DataContext = this;
    }

    void bOk_Click( object sender, RoutedEventArgs e )
    {
        DialogResult = true;
    }

    void Window_Loaded( object sender, RoutedEventArgs e )
    {
        base.Title = _dialogTitle;
        editTextDialogTitleLabel.Content = _dialogTitle;
        // Only an exact match with the default title hides the slider. Any other title, including
        // one with different capitalization, keeps the confidence controls visible.
        if ( _dialogTitle == "Edit description" )
        {
            confidenceTextBlock.Visibility = Visibility.Collapsed;
            confidenceRangeSlider.Visibility = Visibility.Collapsed;
        }

        // Focus goes to the text box so the user can type at once.
        tbValue.Focus();
    }

    void tbValue_TextChanged( object sender, TextChangedEventArgs e )
    {
    }
}
