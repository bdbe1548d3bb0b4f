/*
 * Code-behind for a user control whose layout is defined in XAML; the constructor does nothing
 * except load that markup through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using Microsoft.AspNet.SignalR.Client;

namespace System.Windows.Controls
{
    /// <summary>
    /// Interaction logic for ExplorerView.xaml
    /// </summary>
    public partial class ExplorerView : UserControl
    {
        public ExplorerView()
        {

            this.InitializeComponent();
        }
    }
}
