/*
 * Enumerates a UI collection as typed wrappers. The base class keeps a one-based position and a
 * cached count, and each subclass decides how an element is wrapped. The phones enumerator wraps
 * each element as an AddressPhone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor.RE7DataObjects
{
	internal abstract class UICollectionEnumerator<T> : IEnumerator<T> {
		private IBBUICollection _uiCollection;
		/// <summary>
		/// Starts at 0, before the first element. MoveNext makes it one-based, so the elements
		/// visited are 1 through Count.
		/// </summary>
		private int _position;
		/// <summary>
		/// -1 means the count has not been read yet. Reset sets it back to -1.
		/// </summary>
		private int _count = -1;

		internal UICollectionEnumerator(IBBUICollection uiCollection, IBBSessionContext sessionContext) {
			_uiCollection = uiCollection;
			SessionContext = sessionContext;
		}

		public T Current {
			get {
				try {
					IBBDataObject dataObject = _uiCollection[_position];
					// A null element is returned as default(T) rather than being wrapped.
					if (dataObject == null)
						return default(T);

					return CreateObjectWrapper(_uiCollection[_position]);
				} catch (IndexOutOfRangeException) {
					// An index outside the collection is reported as InvalidOperationException,
					// the exception expected when Current is read before MoveNext or after the
					// end.
					throw new InvalidOperationException();
				}
			}
		}

		protected abstract T CreateObjectWrapper(IBBDataObject dataObject);

		protected IBBSessionContext SessionContext { get; set; }

		private int Count {
			get {
				// The count is read on the first MoveNext and then kept, so items added during
				// enumeration are not visited.
				if (_count < 0)
					_count = _uiCollection.Count;
				return _count;
			}
		}

		#region IEnumerator Members
		public bool MoveNext() {
			_position++;
			// For example, with a count of 2 the positions 1 and 2 return true, and 3 returns
			// false.
			return _position <= Count;
		}

		public void Reset() {
			_position = 0;
			_count = -1;
		}

		object IEnumerator.Current {
			get {
				return Current;
			}
		}

		public void Dispose() {
		}
		#endregion
	}

	// Implementation of phones iterator: iterate over a IBBPhonesAPI object. 
	internal class AddressPhonesEnumerator : UICollectionEnumerator<AddressPhone> {
		internal AddressPhonesEnumerator(IBBUICollection uiCollection, IBBSessionContext sessionContext) : base(uiCollection, sessionContext) {
		}

		protected override AddressPhone CreateObjectWrapper(IBBDataObject dataObject) {
			return new AddressPhone(dataObject, SessionContext);
		}
	}
}
