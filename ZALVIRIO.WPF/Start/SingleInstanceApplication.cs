using System.Windows;
using ZALVIRIO.Configuration.Settings;

namespace ZALVIRIO.WPF
{
    /// <summary>The program's WPF application; a second start of the program brings its window forward.</summary>
    public class SingleInstanceApplication : Application
    {
        public IConfigurationSettings ConfigurationSettings { get; set; }

        public void Activate()
        {
            if (MainWindow == null)
                return;
            if (MainWindow.WindowState == WindowState.Minimized)
                MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
        }
    }
}
