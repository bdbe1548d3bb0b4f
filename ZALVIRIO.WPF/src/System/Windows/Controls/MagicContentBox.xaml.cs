/*
 * Hosts a single text input that reports one outcome. Pressing Return, or the text changing to
 * contain a line break, raises Input with the text; Escape raises Cancelled. MagicContentText is
 * kept in step with the inner InputBox on every change, and focus given to the control is passed
 * on to that box. A one-shot flag shared by both raise paths means only the first of Input or
 * Cancelled ever fires for an instance.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace System.Windows.Controls
{
    /// <summary>
    /// Interaction logic for MagicContentBox.xaml
    /// </summary>
    public partial class MagicContentBox : UserControl
    {
        /// <summary>
        /// Set by whichever of FireInput or FireCancelled runs first and not reset here, so any
        /// later Return, Escape or line-break input is ignored.
        /// </summary>
        private bool _actionTaken;

        public static readonly DependencyProperty MagicContentTextProperty = DependencyProperty.Register(
            "MagicContentText",
            typeof(string),
            typeof(MagicContentBox),
            (PropertyMetadata) new FrameworkPropertyMetadata(string.Empty));

        public MagicContentBox()
        {
            this.InitializeComponent();
            // Lets the control itself take focus, so OnGotFocus can pass that focus on to
            // InputBox.
            this.Focusable = true;
        }

        public event TextChangedEventHandler TextChanged;

        public event MagicContentBoxInputEventHandler Input;

        public event EventHandler Cancelled;

        public string MagicContentText
        {
            get => (string) this.GetValue(MagicContentBox.MagicContentTextProperty) ;
            set => this.SetValue(MagicContentTextProperty, (object) value);
        }

        protected override void OnGotFocus(RoutedEventArgs e) => 
            this.InputBox.Focus();

        private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                FireInput(this.MagicContentText, Keyboard.Modifiers);
            else if (e.Key == Key.Escape)
                FireCancelled();


            base.OnKeyDown(e);
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            this.MagicContentText = this.InputBox.Text;
            TextChanged?.Invoke(this, e);


            // Text that arrives with a line break, such as a paste, is submitted with no
            // modifiers, and the text passed still contains the line break.
            if (this.MagicContentText.Contains(System.Environment.NewLine))
            {
                FireInput(this.MagicContentText, ModifierKeys.None);
            }
        }

        private void FireInput(string input, ModifierKeys modifiers)
        {
            if (this._actionTaken)
                return;
            this._actionTaken = true;

            if (this.Input != null)
            {
                MagicContentBoxInputEventArgs e = new MagicContentBoxInputEventArgs(input, modifiers);
                this.Input(this, e);
            }
        }

        private void FireCancelled()
        {
            if (this._actionTaken)
                return;
            this._actionTaken = true;

            if (this.Cancelled != null)
                this.Cancelled((object) this, new EventArgs());
        }
    }
}
