/*
 * Adapts an IBBPhonesAPI collection to IPhones by wrapping each underlying item in a new
 * AddressPhone that shares the session context given at construction. Add and the indexer both
 * build a fresh wrapper on each call, so two reads of the same index give distinct objects with
 * separate caches. Enumeration casts the phones object to IBBUICollection and hands it to
 * AddressPhonesEnumerator along with the session context.
 */
using System.Collections;
using System.Collections.Generic;

using Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor.RE7DataObjects
{
    public class AddressPhones : Contracts.IPhones
    {
        #region Private Members

        private IBBPhonesAPI _phones;

        #endregion

        #region Constructor

        internal AddressPhones(IBBPhonesAPI phones, IBBSessionContext sessionContext)
        {
            this._phones = phones;

            this.SessionContext = sessionContext;
        }

        #endregion

        #region Public Methods

        public Contracts.IPhone Add()
        {
            return new AddressPhone((IBBDataObject)this._phones.Add(), this.SessionContext);
        }

        public void Remove(Contracts.IPhone phone)
        {
            // Only phones built on DataObjectBase expose the underlying data object that Remove
            // needs. Any other IPhone implementation is ignored without error.
            DataObjectBase phoneBase = phone as DataObjectBase;

            if (phoneBase != null)
            {
                this._phones.Remove(phoneBase.DataObject);
            }
        }


        public void ForceRemove(Contracts.IPhone phone)
        {
        }
        #endregion

        #region Public Properties

        public Contracts.IPhone this[int index]
        {
            get 
            {
                return new AddressPhone((IBBDataObject)this._phones.Item(index), this.SessionContext);
            }
        }

        private IBBSessionContext SessionContext
        {
            get;
            set;
        }
        #endregion

        #region IEnumerable<IPhone> Members

        public IEnumerator<Contracts.IPhone> GetEnumerator()
        {
            return new AddressPhonesEnumerator((IBBUICollection)this._phones, this.SessionContext);
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// The non-generic enumerator delegates to the generic one, so both paths yield the same
        /// AddressPhone wrappers.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion
    }
}
