#region

using System;
using System.Runtime.InteropServices;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.RELibA;

#endregion

namespace BelraNor.RE7DataObjects
{
    /// <summary>
    /// Every instance uses the same lock name, so CreateLock, GetLockUserInfo and FreeLock all act
    /// on one shared named lock.
    /// </summary>
    public class LockManager: IDisposable
    {
        /// <summary>
        /// Renaming this changes which lock is taken and looked up by every caller.
        /// </summary>
        private const string LOCKNAME = "ConnectRELock";
        private CLockManager _lockManager = null;
        private bool disposed;

        public LockManager(IBBSessionContext sessionContext)
        {
            _lockManager = (CLockManager)sessionContext.CreateObjectInSameApartment("RELibA7.CLockManager");
            _lockManager.Init(ref sessionContext);
        }

        public int CreateLock()
        {
            int newLockHandle = 0;
            // 0 is returned when CreateNamedLock reports failure. Callers must treat 0 as no lock
            // held and not free it.
            if (_lockManager.CreateNamedLock(LOCKNAME, true, ref newLockHandle, ""))
            {
                return newLockHandle;
            }
            return 0;
        }

        public string GetLockUserInfo()
        {
            string functionName = null;
            string loginId = null;
            int lockHandle = 0;
            string machineName = null;
            int hint = 0;
            int reserved1 = 0;
            int reserved2 = 0;
            // Only the first entry, index 0, is read. Anything other than a positive result
            // returns null. Of the out values, only loginId and functionName are used.
            if (_lockManager.GetNextNamedLockInfo(LOCKNAME, 0,
                                   ref functionName,
                                   ref loginId,
                                   ref lockHandle,
                                   ref machineName,
                                   ref hint,
                                   ref reserved1,
                                   ref reserved2) > 0)
            {
                return string.Format("{0} on {1}", loginId, functionName);
            }

            return null;
        }

        /// <summary>
        /// Expects a handle returned by CreateLock.
        /// </summary>
        public void FreeLock(int lockHandle)
        {
            _lockManager.FreeNamedLock(lockHandle);
        }

        #region dispose
        /// <summary>
        /// Dispose never calls FreeNamedLock. Callers must free their handles with FreeLock
        /// themselves; disposing only releases the COM reference.
        /// </summary>
        private void CloseDown()
        {
            if (_lockManager != null)
            {
                Marshal.ReleaseComObject(_lockManager);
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

        ~LockManager()
        {
            Dispose(false);
        }
        #endregion

    }
}
