/*
 * Presents the constituent code collection as IConstituentCode wrappers, each made from an
 * underlying data object and the session context. Add, the indexer and enumeration all build a new
 * ConstituentCode around the item, casting it to IBBDataObject, so repeated reads give distinct
 * wrapper objects. Remove passes the wrapped data object back to the underlying collection.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using Eltelix.PIA.RE7.ConstitData;
using System.Collections.Generic;

namespace BelraNor.RE7DataObjects
{
    public class ConstituentCodes : Contracts.IConstituentCodes
    {
        CConstituentCodes _constituentCodes;

        internal ConstituentCodes(CConstituentCodes constituentCodes,
            IBBSessionContext sessionContext)
        {
            _constituentCodes = constituentCodes;
            this.SessionContext = sessionContext;
        }

        public Contracts.IConstituentCode Add()
        {
            // The cast to IBBDataObject throws InvalidCastException if the added item does not
            // implement it.
            return new ConstituentCode((IBBDataObject)_constituentCodes.Add(), this.SessionContext);
        }

        public void Remove(Contracts.IConstituentCode constituentCode)
        {
            // Wrappers not derived from DataObjectBase have no data object to hand back, so they
            // are skipped silently.
            DataObjectBase dataObjectBase = constituentCode as DataObjectBase;

            if (dataObjectBase != null)
            {
                _constituentCodes.Remove(dataObjectBase.DataObject);
            }
        }

        public Contracts.IConstituentCode this[int index]
        {
            get
            {
                return new ConstituentCode((IBBDataObject)_constituentCodes.Item(index), this.SessionContext);
            }
        }

        IBBSessionContext SessionContext { get; set; }

        #region IEnumerable<IConstituentCode> Members

        public IEnumerator<Contracts.IConstituentCode> GetEnumerator()
        {
            // The collection must also implement IBBUICollection for this cast to succeed.
            return new ConstituentCodeEnumerator((IBBUICollection)_constituentCodes, this.SessionContext);
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }

    internal class ConstituentCodeEnumerator : UICollectionEnumerator<Contracts.IConstituentCode>
    {
        internal ConstituentCodeEnumerator(IBBUICollection uiCollection, IBBSessionContext sessionContext)
            : base(uiCollection, sessionContext)
        {
        }

        /// <summary>
        /// Hook the base enumerator uses to turn its data objects into ConstituentCode wrappers
        /// with the same session context.
        /// </summary>
        protected override Contracts.IConstituentCode CreateObjectWrapper(IBBDataObject dataObject)
        {
            return new ConstituentCode(dataObject, this.SessionContext);
        }
    }
}
