/*
 * Modal dialog that edits a double value and a confidence value. The constructor fills
 * CustomCollection with Min and Max range labels, attaches the Loaded and KeyDown handlers in
 * code, and binds the window to itself. OK closes the dialog with true only when the numeric box
 * has text. Escape closes it with false.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Syncfusion.Windows.Shared;

namespace System.Windows.Controls.Dialogs;

/// <summary>
/// Interaction logic for EditDoubleNumberDialog.xaml
/// </summary>
public partial class EditDoubleNumberDialog : Window
{
    ObservableCollection<RangeItems> customCollection = new ObservableCollection<RangeItems>();
    public ObservableCollection<RangeItems> CustomCollection
    {
        get { return customCollection; }
        set { customCollection = value; }
    }

    public double Value
    {
        // The numeric box holds a nullable value, and reading .Value when it is empty throws
        // InvalidOperationException.
        get { return (double)tbValue.Value.Value; }
        set { tbValue.Value = value; }
    }

    public double Confidence
    {
        get { return (double)confidenceRangeSlider.Value; }
        set { confidenceRangeSlider.Value = value; }
    }

    public EditDoubleNumberDialog( string dialogTitle = "Edit number" )
    {
        // Two range labels are added, Min at 100 and Max at 200. They are in place before
        // InitializeComponent and before DataContext is set, so bindings see them on first
        // evaluation.
        customCollection.Add( new RangeItems { Label = "Min", Value = 100 } );
        customCollection.Add( new RangeItems { Label = "Max", Value = 200 } );
        _dialogTitle = dialogTitle;
        InitializeComponent();

        // This handler applies the stored title when the window loads. It is separate from
        // Window_Loaded, which sets the focus.
        Loaded += EditNumberDialog_Loaded;
        KeyDown += EntityRenameDialog_KeyDown;
        DataContext = this;
    }

    string _dialogTitle;
    void EditNumberDialog_Loaded( object sender, RoutedEventArgs e )
    {
        base.Title = _dialogTitle;
        dialogTitleLabel.Content = _dialogTitle;
    }

    void EntityRenameDialog_KeyDown( object sender, KeyEventArgs e )
    {
        // Setting DialogResult to false closes the modal window and tells the caller the edit was
        // cancelled.
        if ( e.Key == Key.Escape ) DialogResult = false;
    }

    void bOk_Click( object sender, RoutedEventArgs e )
    {
        // With an empty box, clicking OK does nothing and the dialog stays open.
        if ( tbValue.Text.Length > 0 )
        {
            DialogResult = true;
        }
    }

    void Window_Loaded( object sender, RoutedEventArgs e )
    {
        tbValue.Focus();
    }

    void tbValue_TextChanged( object sender, TextChangedEventArgs e )
    {
    }

    void tbValue_ValueChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
    {
    }
}
