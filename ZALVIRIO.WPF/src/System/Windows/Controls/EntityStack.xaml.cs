/*
 * Code-behind for a user control whose content comes entirely from its XAML, which the constructor
 * loads through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace System.Windows.Controls
{
    /// <summary>
    /// Interaction logic for EntityStack.xaml
    /// </summary>
    public partial class EntityStack : UserControl
    {
        public EntityStack()
        {
            this.InitializeComponent();
        }
    }
}
