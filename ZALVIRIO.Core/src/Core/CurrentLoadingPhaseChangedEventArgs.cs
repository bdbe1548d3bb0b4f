using System;

namespace ZALVIRIO.Core
{
    // Define a class to hold custom event info
    public class CurrentLoadingPhaseChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Set only within this assembly; handlers just read the phase text.
        /// </summary>
        public string CurrentLoadingPhaseText { get; internal set; }

        public CurrentLoadingPhaseChangedEventArgs() : base()
        {
        }
    }
}
