/*
 * Wraps the underlying constituent address collection so callers work with Address wrappers, each
 * built from a data object, the shared phones parent and the session context. Adding, indexing and
 * enumerating all create a fresh wrapper around the underlying item, while removal hands the
 * wrapped data object back to the collection. Historical marks and the TorbeRaAddresses dictionary
 * are held only in this instance, in containers created on first use, and nothing shown here
 * writes them to the underlying collection.
 */
using Eltelix.PIA.RE7.BBInterfaces;
using System.Collections.Generic;
using System.Linq;
namespace BelraNor.RE7DataObjects
{
    public class Addresses : Contracts.IAddresses
    {
        IBBConstitAddresses _addresses;
        Contracts.IPhonesParent _phonesParent;
        /// <summary>
        /// Created on first read of HistoricalAddresses; holds the wrappers passed to
        /// MarkHistorical.
        /// </summary>
        List<Contracts.IAddress> _historicalAddresses;

        Dictionary<int, ChangedAddressInfo> torbeRaAddresses;

        internal Addresses(IBBConstitAddresses addresses, Contracts.IPhonesParent phonesParent,
            IBBSessionContext sessionContext)
        {
            _addresses = addresses;
            _phonesParent = phonesParent;
            this.SessionContext = sessionContext;
        }

        /// <summary>
        /// Each call adds a new item to the underlying collection and returns a new wrapper around
        /// it.
        /// </summary>
        public Contracts.IAddress Add()
        {
            return new Address(_addresses.Add(), _phonesParent, this.SessionContext);
        }

        List<Contracts.IAddress> HistoricalAddresses
        {
            get
            {
                if (_historicalAddresses == null)
                {
                    _historicalAddresses = new List<Contracts.IAddress>();
                }

                return _historicalAddresses;
            }
        }

        public Contracts.IAddress AddHistoricalAddress()
        {
            Contracts.IAddress address = this.Add();
            // Marking right after Add means the new address starts with SendMail turned off.
            this.MarkHistorical(address);

            return address;
        }

        public bool IsHistorical(Contracts.IAddress address)
        {
            // Matches by Equals, so whether a separately created wrapper for the same item counts
            // depends on how Address defines equality.
            return this.HistoricalAddresses.Any(a => a.Equals(address));
        }

        public void MarkHistorical(Contracts.IAddress address)
        {
            // List.Add keeps duplicates, so marking the same address twice stores it twice; the
            // underlying collection is not told about the mark.
            this.HistoricalAddresses.Add(address);
            address.SendMail = false;
        }

        public void Remove(Contracts.IAddress address)
        {
            // Only wrappers derived from DataObjectBase carry a data object; any other
            // implementation is ignored without error.
            DataObjectBase dataObjectBase = address as DataObjectBase;

            if (dataObjectBase != null)
            {
                _addresses.Remove(dataObjectBase.DataObject, false, false);
            }
        }

        public Contracts.IAddress this[int index]
        {
            get
            {
                // Builds a new wrapper on every access, so two reads of the same index give
                // distinct objects.
                return new Address(_addresses.Item(index), _phonesParent, this.SessionContext);
            }
        }

        IBBSessionContext SessionContext { get; set; }

        #region IEnumerable<IAddress> and IEnumerable Members

        public Contracts.IAddress Primary
        {
            get
            {
                // Walks the whole enumeration and returns the first address flagged primary, or
                // null when none is.
                foreach (Contracts.IAddress address in this)
                {
                    if (address.IsPrimary)
                    {
                        return address;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Plain stored values; nothing in this class sets or reads them.
        /// </summary>
        public System.Int32 PreviousPrimaryAddressId { get; set; }

        public System.Int32 NewPrimaryAddressId { get; set; }

        public IEnumerator<Contracts.IAddress> GetEnumerator()
        {
            // The cast requires the address collection to also implement IBBUICollection,
            // otherwise it throws InvalidCastException.
            return new AddressesEnumerator((IBBUICollection)_addresses, _phonesParent, this.SessionContext);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        public Dictionary<int, ChangedAddressInfo> TorbeRaAddresses
        {
            get
            {
                if (torbeRaAddresses == null)
                {
                    torbeRaAddresses = new Dictionary<int, ChangedAddressInfo>();
                }

                return torbeRaAddresses;
            }
        }
    }

    /// <summary>
    /// Lets the shared base enumerator walk the collection while each data object it hands over
    /// becomes an Address carrying the phones parent.
    /// </summary>
    internal class AddressesEnumerator : UICollectionEnumerator<Contracts.IAddress>
    {
        Contracts.IPhonesParent _phonesParent;

        internal AddressesEnumerator(IBBUICollection uiCollection,
            Contracts.IPhonesParent phonesParent, IBBSessionContext sessionContext)
            : base(uiCollection, sessionContext)
        {
            _phonesParent = phonesParent;
        }

        protected override Contracts.IAddress CreateObjectWrapper(IBBDataObject dataObject)
        {
            return new Address(dataObject, _phonesParent, this.SessionContext);
        }
    }
}
