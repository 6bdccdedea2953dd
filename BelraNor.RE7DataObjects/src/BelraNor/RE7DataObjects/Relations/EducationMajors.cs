using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.ConstitData;
using BelraNor.RE7DataObjects.Contracts;
using System.Collections;
using System.Collections.Generic;

namespace BelraNor.RE7DataObjects.Relations
{
    /// <summary>
    /// Typed view over a CEducationMajors collection. Each read wraps the item anew, so two reads
    /// of one index give two different wrapper objects.
    /// </summary>
    public class EducationMajors : IEducationMajorsMinors
    {
        #region constructors
        internal EducationMajors(CEducationMajors items, IBBSessionContext sessionContext)
        {
            _items = items;
            SessionContext = sessionContext;
        }
        #endregion

        // Functions
        //---------------------------------------------------------------------
        // Add             = Adds a Education Major to the EducationMajors Colleciton.
        //                   Returns the EducationMajor that was added.
        // Remove          = Removes the specified Education Major from the EducationMajors Collection.
        //                   If the Education Major is not found in the collection, nothing
        //                   is done.
        public IEducationMajorMinor Add()
        {
            // The returned wrapper edits the item just added to the collection and shares this
            // session context.
            return new EducationMajorMinor((IBBDataObject)_items.Add(), SessionContext);
        }

        public void Remove(IEducationMajorMinor item)
        {
            // Only wrappers derived from DataObjectBase carry the underlying data object. Null or
            // any other implementation is ignored without error.
            DataObjectBase relation = item as DataObjectBase;
            if (relation != null)
                _items.Remove(relation.DataObject);
        }

        // Properties
        //-------------------------------------------------------------------------
        // Item          = An EducationMajor having the specified index number in the
        //                 collection of Education Majors.  The first EducationMajor in the
        //                 collection has an index number of zero.
        public IEducationMajorMinor this[int index]
        {
            // A new wrapper is built on every call, so keep the result rather than indexing
            // repeatedly.
            get { return new EducationMajorMinor((IBBDataObject)_items.Item(index), SessionContext); }
        }

        // Public Procedures
        //-------------------------------------------------------------------------
        // Count           = The number of EducationMajors in the collection.
        public int Count()
        {
            return _items.Count();
        }

        // Collection Enumerator
        //----------------------------------------------------------------------
        // Supports For-Each enumeration of the collection by creating a
        // new object of type EducationMajorsEnumerator using the collection.
        public IEnumerator<IEducationMajorMinor> GetEnumerator()
        {
            // The cast needs the COM object to also expose IBBUICollection; if it does not, an
            // InvalidCastException is thrown here.
            return new EducationMajorsEnumerator((IBBUICollection)_items, SessionContext);
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // Private Members
        //-------------------------------------------------------------------------
        // _items         = The internal collection of Education Majors.
        private CEducationMajors _items;

        private IBBSessionContext SessionContext { get; set; }
    }
}
