using System;
using System.Collections.Generic;

namespace BelraNor.RE7DataObjects.Contracts
{
    /// <summary>
    /// The indexer and Primary give positional and primary access.
    /// </summary>
    public interface IAddresses : IEnumerable<IAddress>
    {
        IAddress Add();
        IAddress AddHistoricalAddress();
        bool IsHistorical(IAddress address);
        void MarkHistorical(IAddress address);
        void Remove(IAddress address);
        IAddress this[int index] { get; }
        IAddress Primary { get; }

        // These are not part of the RE7 DataObject. These
        // are used to keep track of source addresses which 
        // have been converted to RE. Since the same address
        // for a constituent may be converted multiple times
        // (e.g. the Business/College address might be converted
        // also converted as a location) we need to keep track
        // of the state of the address.
        Dictionary<Int32, ChangedAddressInfo> TorbeRaAddresses { get; }

        // It turns out that we cannot use the primary address
        // added here. The RE7 DataObject Addresses.Add puts the
        // new address at the end of the addresses collection.
        // So all we need to do is keep track of the position of
        // this object, and use _Address object through
        // RE7DataObject.Record interface to set the primary address
        // at the end of our processing.
        Int32 PreviousPrimaryAddressId { get; set; }
        /// <summary>
        /// Used with PreviousPrimaryAddressId so the primary address can be switched once at the
        /// end of processing.
        /// </summary>
        Int32 NewPrimaryAddressId { get; set; }
    }
}
