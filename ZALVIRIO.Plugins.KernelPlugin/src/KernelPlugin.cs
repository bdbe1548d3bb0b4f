/*
 * Implements the plugin kernel contract with a host reference that callers can set, accepting
 * every connection and disconnection and answering any invoked message with null.
 */
using SAL.Flatbed;

namespace ZALVIRIO.Plugins
{
    public class KernelPlugin : IPluginKernel
    {

        // ----------------------------------------------------------------
        #region IPluginKernel implementation

        public IHost Host
        {
            // The host is whatever the caller assigns; nothing in this class reads it or checks it
            // for null.
            get;
            set;
        }

        #endregion // IPluginKernel implementation
        // ----------------------------------------------------------------


        // ============================================================================

        #region Constructors/Destructors


        public KernelPlugin()
        {
        }

        #endregion // Constructors/Destructors

        // ============================================================================


        #region Methods

        public bool OnConnection(ConnectMode mode)
        {
            // Every connect mode is accepted.
            return true;
        }

        public bool OnDisconnection(DisconnectMode mode)
        {
            return true;
        }

        public object Invoke(string message, params object[] args)
        {
            // The message and arguments are ignored, so callers always get null.
            return null;
        }

        #endregion // Methods
    }
}
