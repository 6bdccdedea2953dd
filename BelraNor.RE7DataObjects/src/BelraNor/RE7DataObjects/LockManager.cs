using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.RELibA;
using System;
using System.Runtime.InteropServices;

namespace BelraNor.RE7DataObjects
{
    /// <summary>
    /// Wraps the session's lock manager. Every copy of the add-on asks for the same named lock, so
    /// only one copy can hold it at a time.
    /// </summary>
    public class LockManager : IDisposable
    {
        CLockManager _lockManager;  // lock manager objecta
        /// <summary>
        /// Copies that use a different name never see each other's lock.
        /// </summary>
        const string LOCKNAME = "ConnectRELock";
        private bool disposed = false;

        /// <summary>
        /// create a lock manager object in the same apartment as the RE session context and initialize it
        /// </summary>
        /// <param name="sessionContext"></param>
        public LockManager(IBBSessionContext sessionContext)
        {
            _lockManager = (CLockManager)sessionContext.CreateObjectInSameApartment("RELibA7.CLockManager");
            _lockManager.Init(ref sessionContext);
        }
        /// <summary>
        /// creat  named lock for this application
        /// </summary>
        /// <returns>nonzero lock handle on success, 0 otherwise</returns>
        public int CreateLock()
        {

            // This stays 0 unless CreateNamedLock succeeds, so callers read 0 as "lock not
            // obtained".
            int lockHandle = 0;
            if (_lockManager.CreateNamedLock(LOCKNAME, true, ref lockHandle, ""))
            {
                return lockHandle;
            }
            return 0;
        }

        /// <summary>
        /// attmpt to get user information on the lock holderILockManager.GetNextNamedLockInfo(), see Eltelix documentation
        /// </summary>
        /// <returns>descriptive information re who holds the lock and who from on success, null otherwise</returns>
        public string GetLockUserInfo()
        {
            string initialAppPath = null, storagePath = null, sessionId = null;
            int connectionLicenseId = 0, userLicenseId = 0, appObjectInstanceId = 0, stackTraceId = 0;

            // A return above 0 means holder details were filled in. Only the two paths are used.
            if (_lockManager.GetNextNamedLockInfo(
                LOCKNAME, 0, ref initialAppPath, ref storagePath, ref connectionLicenseId,
                ref sessionId, ref appObjectInstanceId, ref userLicenseId, ref stackTraceId) > 0)
            {
                // A storagePath of "A" and an initialAppPath of "B" give "A on B".
                return string.Format("{0} on {1}", storagePath, initialAppPath);
            }
            return null;
        }
        /// <summary>
        /// This takes the handle that CreateLock returned.
        /// </summary>
        public void FreeLock(int lockHandle)
        {
            _lockManager.FreeNamedLock(lockHandle);
        }

        /// <summary>
        /// Release the COM object
        /// </summary>
        private void CloseDown()
        {
            if (_lockManager != null)
            {
                // This only releases the reference and makes no CloseDown call on the object.
                ComObject.Release(_lockManager);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            CloseDown();

            disposed = true;
        }
        ~LockManager()
        {
            Dispose(false);
        }

    }
}
