// Stand-in for the Wpf.Ui controls library, which is not served here: its button is a plain WPF button.
namespace Wpf.Ui.Controls
{
    public class Button : System.Windows.Controls.Button
    {
    }
}
