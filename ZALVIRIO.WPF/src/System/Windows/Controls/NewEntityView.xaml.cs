using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace System.Windows.Controls
{
    /// <summary>
    /// Interaction logic for NewEntityView.xaml
    /// </summary>
    public partial class NewEntityView : UserControl
    {
        
        /// <summary>
        /// Identifies the NewEntityTitle dependency property.
        /// </summary>
        public static readonly DependencyProperty NewEntityTitleProperty =
            DependencyProperty.Register("NewEntityTitle", typeof(string), typeof(NewEntityView),
                new PropertyMetadata("New Entity Title"));

        /// <summary>
        /// Gets or sets the title shown for the new entity.
        /// </summary>
        public string NewEntityTitle
        {
            // Returns "New Entity Title" until a value is set. The result can be null if null was
            // assigned.
            get { return (string)GetValue(NewEntityTitleProperty); }
            set { SetValue(NewEntityTitleProperty, value); }
        }

        /// <summary>
        /// InitializeComponent must run first, so the markup and its named element "self" exist
        /// before anything uses them.
        /// </summary>
        public NewEntityView()
        {
            this.InitializeComponent();
        }
    }
}
