#region

using System;
using System.Runtime.InteropServices;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.RELibA;

#endregion

namespace BelraNor.RE7DataObjects
{
    /// <summary>
    /// This is mainly meant to be used for Fuzzy Dates
    /// </summary>
    public class FieldFormatter: IDisposable
    {
        private CFieldFormater _fieldFormatter;
        /// <summary>
        /// Keeps CloseDown and the release to a single run when Dispose is called more than once or
        /// the finalizer also runs.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Creates a COM formatter in the session's apartment. The caller must dispose it so that
        /// CloseDown and the release run.
        /// </summary>
        public FieldFormatter(IBBSessionContext sessionContext)
        {
            _fieldFormatter = (CFieldFormater)sessionContext.CreateObjectInSameApartment("RELibA7.CFieldFormater");
            _fieldFormatter.Init(ref sessionContext);
        }

        public string FormatFuzzyDate(string fuzzyDate)
        {
            return ((IBBFieldFormatter)_fieldFormatter).FormatSQLFuzzyDateForDisplay(fuzzyDate);
        }

        #region dispose

        /// <summary>
        /// CloseDown comes before the release, while the COM reference is still usable.
        /// </summary>
        private void CloseDown()
        {
            if (_fieldFormatter != null)
            {
                _fieldFormatter.CloseDown();
                Marshal.ReleaseComObject(_fieldFormatter);
            }
        }

        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            Dispose(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Dispose(bool disposing) executes in two distinct scenarios.
        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, the method has been called by the 
        // runtime from inside the finalizer and you should not reference 
        // other objects. Only unmanaged resources can be disposed.
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                CloseDown();

                // Note disposing has been done.
                disposed = true;
            }
        }

        /// <summary>
        /// Without Dispose the COM object is closed and released from the finalizer instead.
        /// </summary>
        ~FieldFormatter()
        {
            Dispose(false);
        }

        #endregion

    }
}
