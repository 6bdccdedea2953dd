/*
 * Presents a CEducationMajors collection as IEducationMajorsMinors. Add, the indexer and the
 * enumerator each return a new EducationMajorMinor wrapper built with this collection's session
 * context, so repeated reads give distinct wrapper objects.
 */
#region

using System.Collections;
using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.ConstitData;
using BelraNor.RE7DataObjects.Contracts;

#endregion

namespace BelraNor.RE7DataObjects.Relations
{
    public class EducationMajors : IEducationMajorsMinors
    {
        private CEducationMajors _items;

        internal EducationMajors(CEducationMajors items, IBBSessionContext sessionContext)
        {
            _items = items;
            SessionContext = sessionContext;
        }

        public IEducationMajorMinor Add()
        {
            return new EducationMajorMinor((IBBDataObject)_items.Add(), SessionContext);
        }

        public void Remove(IEducationMajorMinor item)
        {
            // Only wrappers deriving from DataObjectBase carry a DataObject to remove; any other
            // implementation, or null, is ignored silently.
            var treeItem = item as DataObjectBase;
            if (treeItem != null)
            {
                _items.Remove(treeItem.DataObject);
            }
        }

        public IEducationMajorMinor this[int index]
        {
            // Index handling, including out-of-range values, is left to the underlying collection.
            get { return new EducationMajorMinor((IBBDataObject)_items.Item(index), SessionContext); }
        }

        public int Count()
        {
            return _items.Count();
        }

        private IBBSessionContext SessionContext
        {
            get; set;
        }

        public IEnumerator<IEducationMajorMinor> GetEnumerator()
        {
            // The underlying collection must also implement IBBUICollection, or this cast throws
            // InvalidCastException.
            return new EducationMajorsEnumerator((IBBUICollection)_items, SessionContext);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
