using System;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.RELibA;
using System.Runtime.InteropServices;

namespace BelraNor.RE7DataObjects
{
    /// <summary>
    /// Wraps the session's field formatter COM object. Dispose it so that CloseDown runs and the
    /// COM reference is released.
    /// </summary>
    public class FieldFormatter : IDisposable
    {
        CFieldFormater _fieldFormatter;
        private bool disposed = false;
        /// <summary>
        /// create a field formatter object in the same apartment as the RE session context and initialize it
        /// </summary>
        /// <param name="sessionContext"></param>
        public FieldFormatter(IBBSessionContext sessionContext)
        {
            _fieldFormatter = (CFieldFormater)sessionContext.CreateObjectInSameApartment("RELibA7.CFieldFormater");
            // Init must run before any formatting call can be made.
            _fieldFormatter.Init(ref sessionContext);
        }


        public string FormatFuzzyDate(string fuzzyDate)
        {

            return _fieldFormatter.FormatSQLFuzzyDateForDisplay(fuzzyDate);
        }

        /// <summary>
        /// Call the CloseDown() method if implemented. Then release the COM object
        /// </summary>
        private void CloseDown()
        {
            if (_fieldFormatter != null)
            {
                _fieldFormatter.CloseDown();
                // CloseDown runs first, while the reference is still held, and only then is the
                // wrapper released.
                ComObject.Release(_fieldFormatter);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Later calls return here, so CloseDown and the release happen only once.
            if (disposed)
                return;

            CloseDown();

            disposed = true;
        }
        ~FieldFormatter()
        {
            Dispose(false);
        }
    }
}
