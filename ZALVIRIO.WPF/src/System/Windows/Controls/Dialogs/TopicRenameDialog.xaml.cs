/*
 * Modal dialog for editing a topic name and a subtopic name. TopicName and SubtopicName read and
 * write the two text boxes directly. The caller reads them back after ShowDialog returns true from
 * OK.
 */
namespace System.Windows.Controls.Dialogs;

/// <summary>
/// Interaction logic for TopicRenameDialog.xaml
/// </summary>
public partial class TopicRenameDialog : Window
{
    public TopicRenameDialog()
    {
        InitializeComponent();
        // DataContext is set to the dialog itself, so XAML bindings resolve against its
        // properties.
        DataContext = this;
    }

    public string TopicName
    {
        get { return tbTopicName.Text; }
        set { tbTopicName.Text = value; }
    }

    public string SubtopicName
    {
        get { return tbSubtopicName.Text; }
        set { tbSubtopicName.Text = value; }
    }

    void bOk_Click( object sender, RoutedEventArgs e )
    {
        DialogResult = true;
    }

    void Window_Loaded( object sender, RoutedEventArgs e )
    {
        // Focus starts in the topic box, so typing edits the topic name first.
        tbTopicName.Focus();
    }

    void tbSubtopicName_TextChanged( object sender, TextChangedEventArgs e )
    {
    }

    void tbTopicName_TextChanged( object sender, TextChangedEventArgs e )
    {
    }
}
