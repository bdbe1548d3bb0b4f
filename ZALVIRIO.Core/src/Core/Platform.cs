using System;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using ZALVIRIO.Core;

namespace ZALVIRIO
{
    public static class Platform
    {
        /// <summary>The dispatcher of the program's window, for the time before the system information model has one.</summary>
        public static System.Windows.Threading.Dispatcher UIDispatcher { get; set; }

        /// <summary>Runs the action on the UI dispatcher of the system information model, or here when there is none or this is its thread.</summary>
        public static void InvokeInUI(Action action)
        {
            var dispatcher = SystemInformationModel.Instance?.Dispatcher ?? UIDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke((Delegate)action);
        }
    }

    public class NetworkStatusChangedArgs : EventArgs
    {
        public bool IsAvailable { get; }
        public NetworkStatusChangedArgs(bool isAvailable) => IsAvailable = isAvailable;
    }

    /// <summary>Whether the network can be used: a network is up and the offline mode is off.</summary>
    public static class NetworkStatus
    {
        private static bool _isOfflineModeEnabled;

        static NetworkStatus()
        {
            NetworkChange.NetworkAvailabilityChanged += (o, e) => OnAvailabilityChanged();
        }

        public static bool IsOfflineModeEnabled
        {
            get => _isOfflineModeEnabled;
            set { _isOfflineModeEnabled = value; OnAvailabilityChanged(); }
        }

        public static bool IsAvailable => !_isOfflineModeEnabled && NetworkInterface.GetIsNetworkAvailable();

        public static event EventHandler<NetworkStatusChangedArgs> AvailabilityChanged;

        private static void OnAvailabilityChanged() => AvailabilityChanged?.Invoke(null, new NetworkStatusChangedArgs(IsAvailable));
    }

    public static class RegexUtilities
    {
        public static bool EmailIsValid(string email)
            => !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
    }
}
