/*
 * Collects an email address to set up a temporary space, and builds an identity reference once
 * that address passes the shared email check. Typing updates the hint text and the Configure
 * button as the text changes; the button or the Enter key leads to Complete. Complete stores the
 * email in UserId, puts a newly generated EntityRef in UID, then sets DialogResult to true, which
 * only works when the window was opened with ShowDialog. The caller reads UserId and UID after the
 * dialog returns true. The title area drags the window by sending a Win32 caption-click message.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace ZALVIRIO.Core.Installer
{
    /// <summary>
    /// This wizard runs to get a temporary space configured right away.
    /// 
    /// Only email is required for the configuration. The application will generate ID automatically.
    /// </summary>
    public partial class TemporaryInstallationWizard : Window
    {
        /// <summary>
        /// These imports let the custom title area move the window: after capture is released, a
        /// WM_NCLBUTTONDOWN with HT_CAPTION makes Windows run its normal caption drag.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        public const int WM_NCLBUTTONDOWN = 0xA1, HT_CAPTION = 0x2;
        System.Windows.Interop.WindowInteropHelper _winHelper;
        Application App { get; set; }
        public string UserId { get; internal set; }
        public ZALVIRIO.Semantic.EntityRef UID { get; internal set; }
        public TemporaryInstallationWizard()
        {
            InitializeComponent();
            // The helper is kept for its Handle, which is read only in the drag handlers, when the
            // window has been shown and has a handle.
            _winHelper = new System.Windows.Interop.WindowInteropHelper(this);
        }
        private void Run_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenUrl(new Uri("http://www.product-site.example/license.html"));
        }
        private void Run_TouchDown(object sender, TouchEventArgs e)
        {
            OpenUrl(new Uri("http://www.product-site.example/license.html"));
        }
        private void OpenUrl(Uri uri)
        {
            Process browser = new Process();
            browser.StartInfo = new ProcessStartInfo(uri.ToString());
            // With shell execute on, the URL opens in the default browser instead of being started
            // as a program file.
            browser.StartInfo.UseShellExecute = true;
            browser.Start();
        }

        private void Run_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            OpenUrl(new Uri("https://www.dropbox.com/downloading"));
        }

        private void Run_TouchDown_1(object sender, TouchEventArgs e)
        {
            OpenUrl(new Uri("https://www.dropbox.com/downloading"));
        }

        /// <summary>
        /// Empty text shows the welcome hint and disables Configure. Any text hides the hint, and
        /// the button is enabled only while EmailIsValid accepts the current text, so clearing the
        /// box restores the start state.
        /// </summary>
        private void userId_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (userId.Text.Length > 0)
            {
                tbSpaceWelcomeText.Visibility = Visibility.Collapsed;

                if (ZALVIRIO.RegexUtilities.EmailIsValid(userId.Text))
                    buttonConfigure.IsEnabled = true;
                else
                    buttonConfigure.IsEnabled = false;
            }
            else
            {
                tbSpaceWelcomeText.Visibility = Visibility.Visible;
                buttonConfigure.IsEnabled = false;
            }
        }

        private void buttonConfigure_Click(object sender, RoutedEventArgs e)
        {
            Complete();
        }
        private void Complete()
        {
            // The button path relies on the button having been enabled only for valid text, while
            // the Enter path checks the text again before calling this.
            UserId = userId.Text;


            // A new GUID on every call gives each completion a different EntityId.
            var g = System.Guid.NewGuid();
            UID = new ZALVIRIO.Semantic.EntityRef()
            {
                EntityId = g.ToString(),
                ModelId = Guid.Empty.ToString(),
                Confidence=1.0f,
                Direction=Semantic.RelationDirection.NoDirection,
                Relation="IsCurrentDalviRiaUser",
                State= ZALVIRIO.Semantic.Core.EntityFragmentState.Connected
            };

            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
        private void minimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            // When the dialog is closed this way, UserId and UID stay null unless Complete ran
            // earlier.
            DialogResult = false;
        }

        private void windowIconAndTitle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_winHelper != null)
            {
                var wProcess = _winHelper.Handle;
                var handle = _winHelper.Handle;
                ReleaseCapture();
                SendMessage(handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        private void windowIconAndTitle_TouchDown(object sender, TouchEventArgs e)
        {
            if (_winHelper != null)
            {
                var wProcess = _winHelper.Handle;
                var handle = _winHelper.Handle;
                // Touch holds touch captures rather than mouse capture, so those are released
                // before the same caption message is sent.
                ReleaseAllTouchCaptures();
                SendMessage(handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        private void userId_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // On Enter, invalid or empty text shows a message box instead of closing the dialog.
            if (e.Key == Key.Enter)
            {
                if (userId.Text.Length > 0 && 
                        ZALVIRIO.RegexUtilities.EmailIsValid(userId.Text))
                {
                    Complete();
                }
                else
                {
                    MessageBox.Show("Please enter correct email.", "DalviRia Installation Wizard");
                }
            }
        }
    }
}
