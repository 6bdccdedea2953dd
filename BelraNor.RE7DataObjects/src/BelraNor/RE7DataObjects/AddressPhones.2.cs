/*
 * Exposes the phones of an address as IPhone objects. Each indexer read, each Add and each
 * enumeration step creates a new AddressPhone wrapper around the underlying data object. Remove
 * and enumeration depend on the wrapped API object also being a data object and a UI collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;
using BelraNor.RE7DataObjects.Contracts;

namespace BelraNor.RE7DataObjects
{
	public class AddressPhones : IPhones
	{
		private IBBPhonesAPI _phones;

		internal AddressPhones(IBBPhonesAPI phones, IBBSessionContext sessionContext)
		{
			_phones = phones;
			SessionContext = sessionContext;
		}

		public IPhone Add()
		{
			// The new underlying phone is wrapped with the session context so that its Type setter
			// can reach the code table.
			return new AddressPhone((IBBDataObject)_phones.Add(), SessionContext);
		}

		public void Remove(IPhone phone)
		{
			// Phones that do not wrap a data object are ignored without an error.
			DataObjectBase phoneBase = phone as DataObjectBase;
			if (phoneBase != null)
				_phones.Remove(phoneBase.DataObject);
		}

		public void ForceRemove(IPhone phone)
		{
			throw new NotImplementedException();
		}

		public IPhone this[int index] {
			get {
				// Each read returns a new wrapper. Wrappers of the same record are still equal,
				// because DataObjectBase compares the wrapped objects by reference.
				return new AddressPhone((IBBDataObject)_phones.Item(index), SessionContext);
			}
		}

		private IBBSessionContext SessionContext { get; set; }


		#region IEnumerable Members
		public IEnumerator<IPhone> GetEnumerator() {
			return new AddressPhonesEnumerator((IBBUICollection)_phones, SessionContext);
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
		#endregion
	}
}
