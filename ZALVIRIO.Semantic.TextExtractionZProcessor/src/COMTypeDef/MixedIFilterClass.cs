using System;
using System.Runtime.InteropServices;
using System.IO;

namespace ZALVIRIO.Semantic.Text.Extraction.COMTypeDef
{
    /// <summary>
    /// This class is a multi-purpose type of IFilter.
    /// </summary>
    /// <remarks>
    /// This is a generalize version of defining an IFilter, whereby the source of the IFilter is one of
    /// Storage and Stream.
    /// </remarks>
    public class MixedIFilterClass : IFilterClass, IDisposable
    {
        /// <summary>
        ///  This variable is used to indicate the path used to create a temp file that is used by
        ///  the IFilter. The file is deleted when this instance is disposed.
        /// </summary>
        public override string TmpFilePath { get; set; }

        /// <summary>
        /// This is your CLR instance pointing to the COM interface instance.
        /// </summary>
        public override object InternalObj { get; set; }

        /// <summary>
        /// Destructor for our MixedIFilterClass.
        /// </summary>
        ~MixedIFilterClass()
        {
           // Passing false skips SuppressFinalize, since finalization is already under way.
           Dispose(false);
        }

        /// <summary>
        /// If you planning on inheriting from this class, than this dispose suite of methods
        /// should just work if there is no ambigious method for Dispose already existing in
        /// your current inheritance chain.
        /// </summary>
        /// <param name="disposing"></param>
        /// Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            //free the COM interface
            if(InternalObj != null)
            {
                Marshal.ReleaseComObject(InternalObj);
                // Nulling the reference makes repeated Dispose calls skip the release instead of
                // releasing the same wrapper twice.
                InternalObj = null;
            }
            // Get rid of the tmpFile.
            if (TmpFilePath != null)
            {
                // Delete errors are swallowed so that an exception never escapes the finalizer and
                // SuppressFinalize below still runs.
                try
                {
                    File.Delete(TmpFilePath);
                    // Cleared only after a successful delete, so a failed delete leaves the path
                    // set and a later Dispose or the finalizer tries again.
                    TmpFilePath = null;
                }
                catch
                {
                }
            }
            // Whether you are disposing from a using statement or the garbage collector, you will need to supress future finalizations because the GC
            // maintains the final say in clearing this implemented object.
            if ( disposing ) GC.SuppressFinalize(this); 
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.

        /// <summary>
        ///  This class can be inheritted from, and this Dispose() method can be used saftely without being in an ambigious state, at runtime, with the inherited class(ies) you use.
        ///  Use the general wrap you would use for handling dispose of an object when using a using block.
        /// </summary>
        public void Dispose()
        {
            // Passing true also suppresses the finalizer once cleanup has run.
            Dispose(true); 
        }
    }
}
