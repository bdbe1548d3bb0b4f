using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZALVIRIO.Core;
using ZALVIRIO.Semantic.Text;


namespace System.Windows.Controls.Dialogs
{
    /// <summary>
    /// Interaction logic for WebPagePinDialog.xaml
    /// </summary>
    public partial class WebPagePinDialog : Window
    {
        private Uri _uri;
        public Uri Uri{get{return _uri;} 
            set{ _uri = value;}}

        public WebPagePinDialog()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(WebPagePinDialog_Loaded);
        }

        private void WebPagePinDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // At the maximum, slMinimalImageSize_ValueChanged leaves the size label blank.
            slMinimalImageSize.Value = slMinimalImageSize.Maximum;
            tbSubtopicName.Focus();
        }

        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            // Empty text does nothing, so the dialog stays open.
            if (tbSubtopicName.Text.Length > 0)
            {                
                string protocol = tbSubtopicName.Text;
                Uri uri = ValidateTextAsUri(protocol);
                if (uri == null)
                {
                    // Text that has no scheme fails the first parse, and the prefixed form gives
                    // it an http scheme.
                    string httpPrefixed = "http://" + tbSubtopicName.Text;
                    uri = ValidateTextAsUri(httpPrefixed);
                }

                // Assigned even when both attempts fail, in which case Uri becomes null and the
                // dialog does not close.
                this.Uri = uri;

                if (this.Uri != null)
                {
                    this.DialogResult = true;
                }
            }
        }

        private Uri ValidateTextAsUri(string originalText)
        {
            Uri uri;
            // On failure TryCreate leaves uri null, so null is returned; on success the parsed
            // value is also stored in Uri.
            if (Uri.TryCreate(originalText, UriKind.Absolute, out uri))
            {
                this.Uri = uri;
            }
            return uri;
        }

        private void tbSubtopicName_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void slMinimalImageSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Either control can still be null if the slider raises this while the XAML is being
            // loaded.
            if (slMinimalImageSize != null && lbMinimalImageSizeValue != null)
            {
                // Both ends of the slider show a blank label; a value of 150 in between shows "150
                // pixels".
                if (e.NewValue == slMinimalImageSize.Minimum)
                    lbMinimalImageSizeValue.Content = "";
                else
                    if (e.NewValue == slMinimalImageSize.Maximum)
                        lbMinimalImageSizeValue.Content = "";
                    else
                        lbMinimalImageSizeValue.Content = e.NewValue.ToString() + " pixels";
            }
        }

        private void Border_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }

        private void Border_TouchDown(object sender, System.Windows.Input.TouchEventArgs e)
        {

        }
    }
}
